namespace WelraRix.Eftpos.Base
{
	/// <summary>
	/// One action asked of the EFTPOS controller by the POS, and its outcome. Saved and read back
	/// as XML, so every property has a public get and set.
	/// </summary>
	public class EftposAction
	{
		public enum eAction
		{
			INITIALISE,
			LOGON,
			PURCHASE,
			WAIT_FOR_CARD_AND_PURCHASE,
			REFUND,
			SETTLE,
			REPRINT_RECEIPT,
			PRINT_STATUS,
			WAIT_FOR_CARD,
			WAITING_FOR_CARD,
			CASH_ONLY
		}

		public enum eStatus
		{
			NOT_STARTED,
			SUCCESS,
			FAILED,
			PROGRESS
		}

		public eAction ActionToDo { get; set; }
		public eStatus EftposStatus { get; set; }
		public string Message { get; set; }
		public bool InTransaction { get; set; }
		public string IbisTxnRef { get; set; }
		public int SaleID { get; set; }
		public decimal AmountPayment { get; set; }
		public decimal AmountCashout { get; set; }
		public decimal AmountSurcharge { get; set; }
		public string CardType { get; set; }
		public string ProviderTxnRef { get; set; }
		public bool IsSignedReceipt { get; set; }
	}
}
