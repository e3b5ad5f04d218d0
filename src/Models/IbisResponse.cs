/*
 * Result object the controller reads after a purchase, refund, print or status wait, holding
 * completion and success flags, error text, receipt details and card references.
 */
using System.Net;

namespace WelraRix.Eftpos.PayXCloudLink.Models
{
	// These properties are returned up the chain by the PayX Link API
	internal class IbisResponse
	{
		public bool IsTransactionSuccessful { get; set; }
		public bool IsTransactionComplete { get; set; }
		public string ErrorMsg { get; set; }
		/// <summary>
		/// Any non-empty ErrorMsg counts as an error, whatever the other flags say.
		/// </summary>
		public bool HasError => !string.IsNullOrEmpty(ErrorMsg);
		public bool IsRecovery { get; set; }
		public string RawJsonResponse { get; set; }
		public string ReceiptText { get; set; }
		public bool PrintOnTerminal { get; set; }
		public string CardName { get; set; }
		public string IbisTxnRef { get; set; }
		public string ProviderTxnRef { get; set; }
		public string TransactionResponse { get; set; }
		public HttpStatusCode StatusCode { get; set; }
		public bool Cancelled { get; set; }


	}
}
