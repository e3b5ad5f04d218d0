namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
	class RefundRequest
	{
		// Example serialNumber = 12345678"
		// A unique identifier provided by the EFTPOS device
		public string serialNumber { get; set; }
		/// <summary>
		/// Set to the POS transaction reference, so a status query can find this refund again.
		/// </summary>
		public string transId { get; set; }
		// Example amount = 823.54 (recommend abs(amount) as POS sends '-823.54'
		public string amount { get; set; }
		// optional
		// Example merchant = 827
		public string merchant { get; set; }
		// Whether the receipt will be printed on the EFTPOS terminal
		public bool audio { get; set; }
		// Example paymentMedia = EFTPOS | QRCODE. Temporarily set required to EFTPOS
		public string paymentMedia { get; set; }
	}
}
