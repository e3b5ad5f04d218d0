// A stand-in for the payment cloud and the terminals it commands, so that the plug-in can run
// where the real cloud can't be had. It listens on 127.0.0.1 only, serves the calls that the
// plug-in makes (payment, refund, getTerminalData, print) and computes every answer from the
// requests it got. Started as: mono PayXCloudStub.exe PORT API_KEY
// An amount whose cents are 51 (e.g. 10.51) is declined; any other is approved.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WelraRix.Eftpos.PayXCloudLink.Extensions;
using WelraRix.Eftpos.PayXCloudLink.Models.PayX;
using eResponseStatus = WelraRix.Eftpos.PayXCloudLink.Models.PayX.TerminalDataResponse.eResponseStatus;

namespace WelraRix.Eftpos.PayXCloudStub
{
	public class PayXCloudStub : IDisposable
	{
		private class Terminal
		{
			public TerminalDataResponse Document;
			public int Stan;
		}

		private readonly HttpListener _Listener = new HttpListener();
		private readonly string _ApiKey;
		private readonly Dictionary<string, Terminal> _Terminals = new Dictionary<string, Terminal>();

		public PayXCloudStub(int port, string apiKey)
		{
			_ApiKey = apiKey;
			_Listener.Prefixes.Add($"http://127.0.0.1:{port}/");
			_Listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		static void Main(string[] args)
		{
			using (new PayXCloudStub(int.Parse(args[0]), args[1]))
			{
				Console.WriteLine($"Payment cloud stand-in listening on http://127.0.0.1:{args[0]}/");
				Thread.Sleep(Timeout.Infinite);
			}
		}

		/// <summary>
		/// The document that getTerminalData returns for the terminal, or null for one never used.
		/// </summary>
		public TerminalDataResponse TerminalData(string serialNumber)
		{
			lock (_Terminals)
				return _Terminals.TryGetValue(serialNumber, out var terminal) ? terminal.Document : null;
		}

		private void Serve()
		{
			while (_Listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = _Listener.GetContext();
				}
				catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
				{
					// Closed by Dispose.
					return;
				}
				try
				{
					Handle(context);
				}
				catch (Exception ex)
				{
					Reply(context, 400, new { error = ex.Message });
				}
			}
		}

		private void Handle(HttpListenerContext context)
		{
			var function = context.Request.Url.AbsolutePath;
			Console.WriteLine($"{DateTime.Now:HH:mm:ss} POST {function}");
			if (!IsApiKey(context.Request.Headers["x-api-key"]))
			{
				Reply(context, 401, new { error = "The x-api-key header does not hold a valid API key." });
				return;
			}
			JObject body;
			using (var reader = new StreamReader(context.Request.InputStream))
				body = JObject.Parse(reader.ReadToEnd());
			var serialNumber = (string)body["serialNumber"];

			lock (_Terminals)
			{
				_Terminals.TryGetValue(serialNumber, out var terminal);
				switch (function)
				{
					case "/payment":
					case "/refund":
						if (terminal == null)
							_Terminals[serialNumber] = terminal = new Terminal();
						terminal.Document = StartTransaction(function == "/payment" ? "PURCHASE" : "REFUND", body);
						Reply(context, 200, new { message = "Transaction started", transId = (string)body["transId"] });
						return;
					case "/getTerminalData":
						if (terminal == null)
						{
							Reply(context, 404, new { error = $"Terminal {serialNumber} has no transaction." });
							return;
						}
						Advance(terminal);
						Reply(context, 200, terminal.Document);
						return;
					case "/print":
						Console.WriteLine((string)body["printData"]);
						Reply(context, 200, new { message = "Printed" });
						return;
					default:
						Reply(context, 404, new { error = $"{function} is not served." });
						return;
				}
			}
		}

		/// <summary>
		/// The key is sent encrypted with AES-CBC, its key and IV taken from the UTC minute; the
		/// previous minute is tried too, for a request sent just before the minute turned.
		/// </summary>
		private bool IsApiKey(string header)
		{
			if (string.IsNullOrEmpty(header))
				return false;
			var now = DateTime.UtcNow;
			return new[] { now, now.AddMinutes(-1) }.Any(minute => Decrypt(header, minute) == _ApiKey);
		}

		private static string Decrypt(string header, DateTime minute)
		{
			var timeStamp = $"{minute:yyyy-MM-dd}-{minute.Hour:D2}-{minute.Minute:D2}";
			try
			{
				using (var aes = Aes.Create())
				{
					aes.Key = Encoding.UTF8.GetBytes(timeStamp.PadRight(32, '0'));
					aes.IV = Encoding.UTF8.GetBytes(timeStamp.PadRight(16, '0'));
					var bytes = Convert.FromBase64String(header);
					return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(bytes, 0, bytes.Length));
				}
			}
			catch (Exception ex) when (ex is CryptographicException || ex is FormatException)
			{
				return null;
			}
		}

		private static TerminalDataResponse StartTransaction(string txnType, JObject body)
		{
			var response = new Response
			{
				Transaction = new Transaction
				{
					TxnType = txnType,
					lAmount = int.Parse((string)body["amount"]),
					lSurChargeTax = int.Parse((string)body["surcharge"] ?? "0"),
					Merchant = (string)body["merchant"]
				}
			};
			SetStatus(response, eResponseStatus.Initialize);
			return new TerminalDataResponse
			{
				status = "online",
				data = new Data { SessionId = (string)body["transId"], StatusCode = 200, Response = response }
			};
		}

		/// <summary>
		/// Each poll moves a transaction in progress one step; a completed one stays as it is.
		/// </summary>
		private static void Advance(Terminal terminal)
		{
			var response = terminal.Document.data.Response;
			switch ((eResponseStatus)response.Status)
			{
				case eResponseStatus.Initialize:
					SetStatus(response, eResponseStatus.WaitingForCard);
					break;
				case eResponseStatus.WaitingForCard:
					SetStatus(response, eResponseStatus.TransactionProcessing);
					break;
				case eResponseStatus.TransactionProcessing:
					Complete(response.Transaction, ++terminal.Stan);
					SetStatus(response, eResponseStatus.TransactionCompleted);
					break;
			}
		}

		private static void SetStatus(Response response, eResponseStatus status)
		{
			response.Status = (int)status;
			response.StatusText = status.GetDescription();
		}

		private static void Complete(Transaction transaction, int stan)
		{
			var approved = transaction.lAmount % 100 != 51;
			transaction.Success = approved ? "1" : "0";
			transaction.ResponseText = approved ? "APPROVED" : "DECLINED";
			transaction.lszSTAN = stan.ToString("D6");
			transaction.lszCardLogo = "VISA";
			transaction.ReceiptData = "<html><body><table>" +
				ReceiptRow("TYPE", transaction.TxnType) +
				ReceiptRow("AMOUNT", Money(transaction.lAmount)) +
				ReceiptRow("SURCHARGE", Money(transaction.lSurChargeTax)) +
				ReceiptRow("CARD", transaction.lszCardLogo) +
				ReceiptRow("STAN", transaction.lszSTAN) +
				ReceiptRow("RESULT", transaction.ResponseText) +
				"</table></body></html>";
		}

		private static string ReceiptRow(string label, string value) =>
			$"<tr><td><div>{WebUtility.HtmlEncode(label)}</div></td><td><div>{WebUtility.HtmlEncode(value)}</div></td></tr>";

		private static string Money(int cents) => "$" + (cents / 100m).ToString("0.00", CultureInfo.InvariantCulture);

		private static void Reply(HttpListenerContext context, int statusCode, object body)
		{
			var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
			context.Response.StatusCode = statusCode;
			context.Response.ContentType = "application/json";
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}

		public void Dispose()
		{
			_Listener.Close();
		}
	}
}
