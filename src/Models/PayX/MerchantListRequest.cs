namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
	/// <summary>
	/// Lowercase property names match the JSON field names used on the wire.
	/// </summary>
	internal class MerchantListRequest
	{
		// Example serialNumber = 12345678
		// A unique identifier provided by the EFTPOS device
		public string serialNumber { get; set; }
		// Example paymentMedia = EFTPOS
		public string paymentMedia { get; set; }
	}
}
