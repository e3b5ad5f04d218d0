namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
	// Field names are correct case
	internal class ErrorResponse
	{
		/// <summary>
		/// Lowercase name matches the JSON field name.
		/// </summary>
		public string error { get; set; }
	}
}
