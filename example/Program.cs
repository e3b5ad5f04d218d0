/*
 * Runs one EFTPOS action from the command line through the PayX cloud-link controller. It builds
 * the controller's settings from the App.config appSettings, then does one of two things: it
 * recovers the last transaction, or it turns the arguments into an EftposAction, runs it with
 * DoTransaction and prints the outcome fields the controller filled in. The exit code is 2 when no
 * arguments are given and 0 when a run ends normally.
 */
using System;
using System.Configuration;
using System.Globalization;
using WelraRix.Eftpos.Base;
using WelraRix.Eftpos.PayXCloudLink;

namespace WelraRix.Eftpos.Example
{
	/// <summary>
	/// Plays the point-of-sale program's part: reads the settings from App.config, creates the
	/// controller and hands it one action.
	/// Example.exe ACTION [AMOUNT [CASHOUT [SURCHARGE]]], or Example.exe RECOVER.
	/// </summary>
	static class Program
	{
		[STAThread]
		static int Main(string[] args)
		{
			// With no arguments it prints the usage and the action names. Enum.Parse below matches
			// those names case-insensitively.
			if (args.Length == 0)
			{
				Console.WriteLine("Usage: Example.exe ACTION [AMOUNT [CASHOUT [SURCHARGE]]] | RECOVER");
				Console.WriteLine("ACTION: " + string.Join(", ", Enum.GetNames(typeof(EftposAction.eAction))));
				return 2;
			}
			var config = ConfigurationManager.AppSettings;
			var settings = new EftposControllerBase.SettingsObj
			{
				TillName = config["TillName"],
				ApiKey = config["ApiKey"],
				TerminalId = config["TerminalId"],
				PaymentMedia = config["PaymentMedia"],
				MerchantId = config["MerchantId"],
				MaxWaitPollSeconds = Number(config["MaxWaitPollSeconds"]),
				PollIntervalMs = Number(config["PollIntervalMs"]),
				PrintOnTerminal = config["PrintOnTerminal"] == "true",
				PrintDuplicateEftposReceipt = config["PrintDuplicateEftposReceipt"] == "true",
				ReceiptPrinterName = config["ReceiptPrinterName"]
			};
			using (var controller = new PayXCloudLinkController(settings, config["BaseUrl"]))
			{
				controller.DebugAction = Number(config["DebugAction"]);
				Console.WriteLine(controller.VersionInfo);
				// RECOVER is checked before the enum parse, so it works even though it is not an
				// action name. A recovery's result is read through LastMessage, because no action
				// of the host's own is filled in.
				if (args[0].Equals("RECOVER", StringComparison.OrdinalIgnoreCase))
				{
					controller.RecoverTransaction();
					Console.WriteLine($"LastMessage: {controller.LastMessage}");
					return 0;
				}

				// The reference is the local time as 17 digits, from the year down to
				// milliseconds. The sale id is the whole seconds since midnight, from 0 to 86399.
				var action = new EftposAction
				{
					ActionToDo = (EftposAction.eAction)Enum.Parse(typeof(EftposAction.eAction), args[0], true),
					AmountPayment = Amount(args, 1),
					AmountCashout = Amount(args, 2),
					AmountSurcharge = Amount(args, 3),
					IbisTxnRef = DateTime.Now.ToString("yyyyMMddHHmmssfff"),
					SaleID = (int)(DateTime.Now.TimeOfDay.TotalSeconds)
				};
				controller.DoTransaction(action);
				Console.WriteLine($"EftposStatus: {action.EftposStatus}");
				Console.WriteLine($"Message: {action.Message}");
				Console.WriteLine($"CardType: {action.CardType}");
				Console.WriteLine($"ProviderTxnRef: {action.ProviderTxnRef}");
				Console.WriteLine($"IsSignedReceipt: {action.IsSignedReceipt}");
				return 0;
			}
		}

		/// <summary>
		/// A setting that is missing or is not an integer reads as 0.
		/// </summary>
		private static int Number(string setting) => int.TryParse(setting, out var number) ? number : 0;

		/// <summary>
		/// An absent amount argument gives 0. A present one is parsed with the invariant culture,
		/// so the decimal separator is a point, and a malformed one throws FormatException.
		/// </summary>
		private static decimal Amount(string[] args, int index) =>
			args.Length > index ? decimal.Parse(args[index], CultureInfo.InvariantCulture) : 0m;
	}
}
