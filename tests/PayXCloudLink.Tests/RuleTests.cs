/*
 * Checks, as xUnit facts, how a terminal answer is judged complete, failed or unresponsive, how
 * enum descriptions are looked up both ways, and that an EftposAction survives an XML round trip.
 * Each test builds its own inputs, so they share no state and can run in any order.
 */
using System.IO;
using System.Xml.Serialization;
using WelraRix.Eftpos.Base;
using WelraRix.Eftpos.PayXCloudLink.Extensions;
using WelraRix.Eftpos.PayXCloudLink.Helpers;
using WelraRix.Eftpos.PayXCloudLink.Models.PayX;
using Xunit;
using eResponseStatus = WelraRix.Eftpos.PayXCloudLink.Models.PayX.TerminalDataResponse.eResponseStatus;

namespace WelraRix.Eftpos.PayXCloudLink.Tests
{
	/// <summary>
	/// The rules that the jobs rest on: when the terminal's answer counts as complete or as an
	/// error, and the public enum and XML helpers.
	/// </summary>
	public class RuleTests
	{
		/// <summary>
		/// Wraps the three values in the nested data and Response shape that the answer's
		/// properties read. With no message and a code of 0, the answer carries no error.
		/// </summary>
		private static TerminalDataResponse Answer(int status, string errMessage = null, int statusCode = 0) =>
			new TerminalDataResponse
			{
				data = new Data { Response = new Response { Status = status, ErrMessage = errMessage, StatusCode = statusCode } }
			};

		[Fact]
		public void Terminal_answer_is_complete_only_when_completed_or_processed()
		{
			Assert.True(Answer((int)eResponseStatus.TransactionCompleted).IsComplete);
			Assert.True(Answer((int)eResponseStatus.TransactionProcessed).IsComplete);
			Assert.False(Answer((int)eResponseStatus.TransactionProcessing).IsComplete);
			// A response with no data counts as not complete rather than failing.
			Assert.False(new TerminalDataResponse().IsComplete);
		}

		[Fact]
		public void Terminal_answer_is_an_error_when_it_carries_a_message_and_unresponsive_on_403()
		{
			Assert.False(Answer(1).HasError);
			Assert.False(new TerminalDataResponse().HasError);
			// Setting a message on a response with no data is enough to mark it as an error, and
			// it still is not complete.
			var failed = new TerminalDataResponse();
			failed.SetErrMessage("Connection refused");
			Assert.True(failed.HasError);
			Assert.False(failed.IsComplete);

			// Only a 403 marks the terminal as unresponsive. The same message with a 500 does not.
			Assert.True(Answer(0, "Terminal offline", 403).IsUnresponsiveStatusCode);
			Assert.False(Answer(0, "Terminal offline", 500).IsUnresponsiveStatusCode);
		}

		[Fact]
		public void Enum_descriptions_are_looked_up_both_ways()
		{
			Assert.Equal("Waiting for card", eResponseStatus.WaitingForCard.GetDescription());
			Assert.Equal("SUCCESS", EftposAction.eStatus.SUCCESS.GetDescription());
			Assert.Equal(eResponseStatus.WaitingForCard,
				EnumEx.GetValueFromDescription("Waiting for card", eResponseStatus.Unknown));
			Assert.Equal(EftposAction.eStatus.FAILED,
				EnumEx.GetValueFromDescription("FAILED", EftposAction.eStatus.NOT_STARTED));
			// The lookup matches the description text, not the member name, so "WaitingForCard"
			// falls back to the default given.
			Assert.Equal(eResponseStatus.Unknown,
				EnumEx.GetValueFromDescription("WaitingForCard", eResponseStatus.Unknown));
			// 6 maps to a member and returns its description. 99 matches no member, so its digits
			// come back as text.
			Assert.Equal("Processing transaction", 6._CastToEnumDescription<eResponseStatus>());
			Assert.Equal("99", 99._CastToEnumDescription<eResponseStatus>());
		}

		[Fact]
		public void An_action_is_written_as_XML_that_reads_back()
		{
			var action = new EftposAction
			{
				ActionToDo = EftposAction.eAction.REFUND,
				EftposStatus = EftposAction.eStatus.PROGRESS,
				InTransaction = true,
				IbisTxnRef = "T1",
				SaleID = 7,
				AmountPayment = -823.54m
			};

			var xml = GeneralHelper.SerializeToXML(action);

			// Reads the XML back with a plain XmlSerializer, so the helper's output must be XML
			// that the standard serializer accepts. The negative amount checks that both sign and
			// scale survive.
			var read = (EftposAction)new XmlSerializer(typeof(EftposAction)).Deserialize(new StringReader(xml));
			Assert.Equal(EftposAction.eAction.REFUND, read.ActionToDo);
			Assert.Equal(EftposAction.eStatus.PROGRESS, read.EftposStatus);
			Assert.True(read.InTransaction);
			Assert.Equal("T1", read.IbisTxnRef);
			Assert.Equal(7, read.SaleID);
			Assert.Equal(-823.54m, read.AmountPayment);
		}
	}
}
