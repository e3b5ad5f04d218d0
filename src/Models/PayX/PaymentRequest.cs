namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
	internal class PaymentRequest
	{
		// Example serialNumber = 12345678
		// A unique identifier provided by the EFTPOS device
		public string serialNumber { get; set; }
		/// <summary>
		/// Set to the POS transaction reference, so a status query can find this payment again.
		/// </summary>
		public string transId { get; set; }
		// Example amount = 123.66
		public string amount { get; set; }
		// Example surcharge = 0
		public string surcharge { get; set; }
		// optional
		// Example merchant = 827
		public string merchant { get; set; }
		// Whether the reciept will be printed on the EFTPOS terminal
		public bool audio { get; set; }
		// Example paymentMedia = EFTPOS | QRCODE
		public string paymentMedia { get; set; }
	}
}
