// Field names are case sensitive, CamelCase
namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
	/// <summary>
	/// Lowercase property names match the JSON field names used on the wire.
	/// </summary>
	internal class LoginRequest
	{
		// Example serialNumber = 12345678"
		// A unique identifier provided by the EFTPOS device
		public string serialNumber { get; set; }
		// Example merchant = 12345678
		public string merchant { get; set; }
	}
}
