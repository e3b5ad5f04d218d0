namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
	// Request to print the receipt on the PayX device itself
	internal class PrintRequest
	{
		// Example serialNumber = 12345678"
		// A unique identifier provided by the EFTPOS device
		public string serialNumber { get; set; }
		// complete receipt text to print (including header and footer)
		public string printData { get; set; }
	}
}
