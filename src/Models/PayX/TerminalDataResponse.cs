/*
 * Models a terminal data reply whose lower-case property names match the JSON fields. The nested
 * data.Response carries a numeric Status compared against eResponseStatus, an error message and a
 * status code. The computed properties turn these into completion, error and unresponsive checks,
 * and SetErrMessage builds a minimal reply that holds only an error.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

// These properties are returned from AwaitingUserInteraction
// Field names are correct case
namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
	public class TerminalDataResponse
	{
		/// <summary>
		/// The numeric values are what Response.Status is compared with, and each Description gives
		/// a readable label for that stage.
		/// </summary>
		public enum eResponseStatus
		{
			[Description("No response")]
			Unknown = 0,
			[Description("Transaction completed")]
			TransactionCompleted = 1,
			[Description("Initializing transaction")]
			Initialize = 2,
			[Description("Awaiting user interaction")]
			AwaitingUserInteraction = 3,
			[Description("Waiting for card")]
			WaitingForCard = 4,
			[Description("Processing card")]
			CardProcessing = 5,
			[Description("Processing transaction")]
			TransactionProcessing = 6,
			[Description("Processed transaction")]
			TransactionProcessed = 7,
			[Description("Waiting for card remove")]
			WaitingForCardRemove = 8,
			[Description("Waiting for merchant card")]
			WaitingForMerchantCard = 9,
			[Description("Waiting for signature confirmation")]
			WaitingForSignatureConfirmation = 10,
			[Description("Waiting for signature confirmation from client")]
			WaitingForSignatureConfirmationFromClient = 11,
			[Description("Getting signature from customer")]
			GettingSignatureFromCustomer = 12,
			[Description("Dynamic currency conversion selecting")]
			DCCSelecting = 13
		}

		public CreatedAt createdAt { get; set; }
		public Data data { get; set; }
		public string hbVersion { get; set; }
		public LastSeen lastSeen { get; set; }
		public List<MerchantList> merchantList { get; set; }
		public string paymentAPP { get; set; }
		public string status { get; set; }
		/// <summary>
		/// TransactionCompleted (1) and TransactionProcessed (7) both count as finished, while a
		/// null data, Response or Status gives false.
		/// </summary>
		public bool IsComplete => data?.Response?.Status != null 
				&& (data.Response.Status == (int)eResponseStatus.TransactionCompleted
					|| data.Response.Status == (int)eResponseStatus.TransactionProcessed);
		public bool HasError => !string.IsNullOrEmpty(data?.Response?.ErrMessage);
		/// <summary>
		/// True only when Response.StatusCode equals 403 (Forbidden), and false when Response is
		/// missing.
		/// </summary>
		public bool IsUnresponsiveStatusCode => data?.Response?.StatusCode != null && data?.Response?.StatusCode == (int)System.Net.HttpStatusCode.Forbidden;
		/// <summary>
		/// Replaces any existing data, losing SessionId and earlier response fields, so the object
		/// then reports only this error through HasError when it is non-empty.
		/// </summary>
		public void SetErrMessage(string errMessage) 
		{ 
			data = new Data(); 
			data.Response = new Response();
			data.Response.ErrMessage = errMessage;
		}
	}

	/// <summary>
	/// Holds the seconds and nanoseconds parts of a timestamp, named as in the JSON.
	/// </summary>
	public class CreatedAt
	{
		public int _seconds { get; set; }
		public int _nanoseconds { get; set; }
	}

	public class Data
	{
		public Response Response { get; set; }
		public string SessionId { get; set; }
		public int StatusCode { get; set; }
		public string ResponseType { get; set; }
	}

	public class LastSeen
	{
		public int _seconds { get; set; }
		public int _nanoseconds { get; set; }
	}

	public class MerchantList
	{
		public string Mode { get; set; }
		public string Id { get; set; }
		public string Name { get; set; }
	}

}
