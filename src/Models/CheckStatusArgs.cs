namespace WelraRix.Eftpos.PayXCloudLink.Models
{
	// Arguments used when waiting for the status of a transaction
	public class CheckStatusArgs
	{
		public string IbisTxnRef { get; set; }
		public int IbisSaleId { get; set; }
		/// <summary>
		/// When false, the wait runs until the terminal completes or the wait is cancelled.
		/// </summary>
		public bool UseTimeout { get; set; }
		public string PayXText { get; set; }
		public string IbisText { get; set; }
		public bool IsRecovery { get; set; }
	}
}
