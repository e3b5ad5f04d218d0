namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
	internal class TerminalDataRequest
	{
		// Example serialNumber = 12345678"
		// A unique identifier provided by the EFTPOS device
		public string serialNumber { get; set; }
		/// <summary>
		/// The reference of the transaction whose status is queried.
		/// </summary>
		public string transId { get; set; }
	}
}
