/*
 * Drives PayXCloudLinkController end to end against PayXCloudStub. Each test builds settings and
 * an action, then runs DoTransaction or RecoverTransaction on one shared STA UI thread through
 * OnUiThread, where a timer closes forms as a user would. It then checks the action's outcome,
 * LastMessage, the log file, the terminal record the stub kept, the receipts the stub echoed to
 * the captured console and the PDFs written by the Receipt queue. xUnit builds a new instance per
 * test, so each test gets a fresh stub on a new port and starts with no saved transactions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using WelraRix.Eftpos.Base;
using WelraRix.Eftpos.PayXCloudLink;
using WelraRix.Eftpos.PayXCloudStub;
using Xunit;

// The forms and the saved transactions are shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelraRix.Eftpos.PayXCloudLink.Tests
{
	/// <summary>
	/// Each job run as the host runs it: through PayXCloudLinkController, with the real forms, the
	/// payment-cloud stand-in on a free loopback port and the Receipt printer queue.
	/// </summary>
	public class JobTests : IDisposable
	{
		/// <summary>
		/// The stub is started with this key and Settings sends the same one, so requests are
		/// accepted unless a test changes it.
		/// </summary>
		private const string ApiKey = "test-api-key";
		/// <summary>
		/// Used as the TerminalId in Settings, and as the serial number whose stub record the tests
		/// read to see what was sent.
		/// </summary>
		private const string Terminal = "87654321";
		private static readonly string AppFolder = AppDomain.CurrentDomain.BaseDirectory;
		/// <summary>
		/// Receipts printed on the Receipt queue are looked for as PDFs in this folder.
		/// </summary>
		private static readonly string PdfFolder =
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");

		private readonly PayXCloudStub.PayXCloudStub Cloud;
		private readonly string BaseUrl;
		/// <summary>
		/// Captures console output for the whole test, since the stub writes each print call's data
		/// there. Dispose restores the original writer.
		/// </summary>
		private readonly StringWriter ConsoleOut = new StringWriter();
		private readonly TextWriter OriginalConsoleOut = Console.Out;

		public JobTests()
		{
			// Port 0 lets the system choose a free loopback port. The listener is stopped straight
			// away so the stub can bind that port.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			Cloud = new PayXCloudStub.PayXCloudStub(port, ApiKey);
			BaseUrl = $"http://127.0.0.1:{port}/";
			// Deleting both saved files means each test starts with no last transaction and no
			// last completed one, which the recovery and settle failure tests rely on. File.Delete
			// does nothing when a file is absent.
			foreach (var saved in new[] { "EftposLastTransaction.xml", "EftposLastCompletedTransaction.xml" })
				File.Delete(Path.Combine(AppFolder, saved));
			// The terminal's print call shows on the stand-in's standard output.
			Console.SetOut(ConsoleOut);
		}

		public void Dispose()
		{
			Console.SetOut(OriginalConsoleOut);
			Cloud.Dispose();
		}

		/// <summary>
		/// The stub completes a transaction on the third getTerminalData poll, well inside 10
		/// seconds at 200 ms per poll. PrintDuplicateEftposReceipt stays false unless a test sets
		/// it.
		/// </summary>
		private static EftposControllerBase.SettingsObj Settings(bool printOnTerminal = false) =>
			new EftposControllerBase.SettingsObj
			{
				TillName = "Till 1",
				ApiKey = ApiKey,
				TerminalId = Terminal,
				PaymentMedia = "EFTPOS",
				MerchantId = "827",
				MaxWaitPollSeconds = 10,
				PollIntervalMs = 200,
				PrintOnTerminal = printOnTerminal,
				ReceiptPrinterName = "Receipt"
			};

		/// <summary>
		/// A fresh GUID reference for each action lets a test find its own lines in the shared log
		/// file. Cash-out is left at 0.
		/// </summary>
		private static EftposAction Action(EftposAction.eAction toDo, decimal payment = 0, decimal surcharge = 0) =>
			new EftposAction
			{
				ActionToDo = toDo,
				AmountPayment = payment,
				AmountSurcharge = surcharge,
				IbisTxnRef = Guid.NewGuid().ToString("N"),
				SaleID = 42
			};

		/// <summary>
		/// The UI thread, as the host has one: Mono's WinForms reports a worker's end to the first
		/// thread that ran forms, so every test runs its forms on this one.
		/// </summary>
		private static readonly Control UiThread = StartUiThread();

		/// <summary>
		/// Starts a background STA thread that creates a control, which ties the control's handle
		/// to that thread. The thread then signals ready and runs a message loop with no main form.
		/// BeginInvoke on the returned control runs code on that thread.
		/// </summary>
		private static Control StartUiThread()
		{
			Control control = null;
			var ready = new ManualResetEventSlim();
			var thread = new Thread(() =>
			{
				control = new Control();
				control.CreateControl();
				ready.Set();
				Application.Run();
			}) { IsBackground = true };
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			ready.Wait();
			return control;
		}

		/// <summary>
		/// Runs the body on the UI thread. Every 100 ms each open form is offered to closeWhen; the
		/// text of each form that it accepts is kept, and the form closed, as a user would.
		/// </summary>
		private static List<string> OnUiThread(Action body, Func<Form, bool> closeWhen = null)
		{
			// closed, error and done are written on the UI thread; this thread reads closed and
			// error only after done is set.
			var closed = new List<string>();
			Exception error = null;
			var done = new ManualResetEventSlim();
			UiThread.BeginInvoke(new Action(() =>
			{
				// A WinForms timer ticks on the UI thread, and only while that thread pumps
				// messages, as it does while body shows a form. It is started before body so the
				// forms the controller opens get polled.
				using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
				{
					timer.Tick += (sender, e) =>
					{
						// OpenForms is copied to a list first, because closing a form changes the
						// collection during the loop.
						foreach (var form in Application.OpenForms.Cast<Form>().ToList())
							if (closeWhen?.Invoke(form) == true)
							{
								// The text is read before Close, while the form's controls still
								// hold it.
								closed.Add(AllText(form));
								form.Close();
							}
					};
					timer.Start();
					try
					{
						body();
					}
					catch (Exception ex)
					{
						// The exception is kept and rethrown on the test thread below, since one
						// thrown on the UI thread would not fail the test.
						error = ex;
					}
					// done is set even when body threw, so the wait below returns.
					done.Set();
				}
			}));
			// A job that does not end within 60 seconds fails the test instead of blocking it.
			Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "The job did not end within a minute.");
			if (error != null)
				ExceptionDispatchInfo.Capture(error).Throw();
			return closed;
		}

		/// <summary>
		/// Collects the control's text and then, depth first, the text of every child control, one
		/// per line, so assertions can search a whole dialog.
		/// </summary>
		private static string AllText(Control control) =>
			control.Text + Environment.NewLine +
			string.Join(Environment.NewLine, control.Controls.Cast<Control>().Select(AllText));

		private static bool IsErrorBox(Form form) => form.Text == "EFTPOS error";

		/// <summary>
		/// A purchase or refund form counts as ended once its Close button is enabled again.
		/// OnShown does this at once when no wait was started.
		/// </summary>
		private static bool IsEnded(Form form) => (form as PurchaseRefundForm)?.ControlsEnabled == true;

		/// <summary>
		/// The recovery form's status label loses its Recovering text once UpdateDisplay has
		/// reported an outcome.
		/// </summary>
		private static bool IsRecoveryEnded(Form form) =>
			form is RecoverTransactionForm && !AllText(form).Contains("Recovering the outcome");

		/// <summary>
		/// The receipts that the terminal printed: the stand-in writes each on a line of its own.
		/// </summary>
		private string[] TerminalReceipts() =>
			ConsoleOut.ToString().Split('\n').Where(line => line.StartsWith("<html>")).ToArray();

		/// <summary>
		/// A missing folder counts as no PDFs, so the before list works on a machine that has not
		/// printed yet.
		/// </summary>
		private static string[] PrintedPdfs() =>
			Directory.Exists(PdfFolder) ? Directory.GetFiles(PdfFolder, "*.pdf") : new string[0];

		/// <summary>
		/// The text of the next receipt that the Receipt queue writes as a PDF.
		/// </summary>
		private static string NextPrintedReceipt(string[] before)
		{
			// Polls for up to 30 seconds for a PDF that is not in before. pdftotext writes the
			// text to standard output, and -layout keeps the label and value columns on one line.
			// A file that gives an error or empty text is tried again on the next pass. An empty
			// string means no receipt appeared.
			var watch = Stopwatch.StartNew();
			while (watch.Elapsed < TimeSpan.FromSeconds(30))
			{
				foreach (var pdf in PrintedPdfs().Except(before))
				{
					var pdftotext = Process.Start(new ProcessStartInfo("pdftotext", $"-layout \"{pdf}\" -")
					{
						UseShellExecute = false,
						RedirectStandardOutput = true
					});
					var text = pdftotext.StandardOutput.ReadToEnd();
					pdftotext.WaitForExit();
					if (pdftotext.ExitCode == 0 && text.Trim().Length > 0)
						return text;
				}
				Thread.Sleep(250);
			}
			return "";
		}

		[Fact]
		public void Initialise_with_complete_settings_succeeds()
		{
			var action = Action(EftposAction.eAction.INITIALISE);
			// IsErrorBox closes any error box so the job can finish; an empty list means none was
			// shown.
			var boxes = OnUiThread(() => new PayXCloudLinkController(Settings(), BaseUrl).DoTransaction(action), IsErrorBox);

			Assert.Equal(EftposAction.eStatus.SUCCESS, action.EftposStatus);
			Assert.Empty(boxes);
		}

		[Fact]
		public void Initialise_fails_with_an_error_box_that_lists_each_missing_setting()
		{
			// Empty settings and a base URL that is not a URL give a single error box. LastMessage
			// then has to name every problem.
			var controller = new PayXCloudLinkController(new EftposControllerBase.SettingsObj(), "not a url");
			var action = Action(EftposAction.eAction.INITIALISE);
			var boxes = OnUiThread(() => controller.DoTransaction(action), IsErrorBox);

			Assert.Equal(EftposAction.eStatus.FAILED, action.EftposStatus);
			Assert.Single(boxes);
			foreach (var problem in new[] { "(not a url) appears to be invalid", "key", "serial number",
				"payment media code", "Merchant Id", "maximum number of seconds", "milliseconds between each poll" })
				Assert.Contains(problem, controller.LastMessage);
		}

		[Fact]
		public void Logon_succeeds_without_sending_anything()
		{
			var controller = new PayXCloudLinkController(Settings(), BaseUrl);
			var action = Action(EftposAction.eAction.LOGON);
			OnUiThread(() => controller.DoTransaction(action));

			Assert.Equal(EftposAction.eStatus.SUCCESS, action.EftposStatus);
			Assert.True(controller.HasLoggedOn);
			// The stub creates a terminal record only on payment or refund, so null shows that no
			// transaction was sent.
			Assert.Null(Cloud.TerminalData(Terminal));
		}

		[Fact]
		public void Actions_the_terminal_lacks_succeed_and_are_logged_as_skipped()
		{
			var controller = new PayXCloudLinkController(Settings(), BaseUrl);
			foreach (var toDo in new[] { EftposAction.eAction.REPRINT_RECEIPT, EftposAction.eAction.PRINT_STATUS,
				EftposAction.eAction.WAIT_FOR_CARD, EftposAction.eAction.WAITING_FOR_CARD, EftposAction.eAction.CASH_ONLY })
			{
				var action = Action(toDo);
				OnUiThread(() => controller.DoTransaction(action));

				Assert.Equal(EftposAction.eStatus.SUCCESS, action.EftposStatus);
				// One controller runs every action against the shared log file, so each pass
				// checks for its own Skipped line.
				Assert.Contains($"Skipped {toDo} - not implemented for PayX", File.ReadAllText(controller.LogFileName));
			}
			Assert.Null(Cloud.TerminalData(Terminal));
		}

		[Fact]
		public void Approved_purchase_sends_cents_and_prints_the_receipt_text_on_the_POS_printer()
		{
			var before = PrintedPdfs();
			// 12.34 with a 1.00 surcharge reaches the stub as 1234 and 100 cents. The stub's first
			// completed transaction on a terminal gets STAN 000001, which ProviderTxnRef shows
			// after the reference.
			var action = Action(EftposAction.eAction.PURCHASE, 12.34m, 1.00m);
			OnUiThread(() => new PayXCloudLinkController(Settings(), BaseUrl).DoTransaction(action));

			Assert.Equal(EftposAction.eStatus.SUCCESS, action.EftposStatus);
			Assert.Equal("VISA", action.CardType);
			Assert.Equal($"{action.IbisTxnRef}|TRAN 000001", action.ProviderTxnRef);
			var sent = Cloud.TerminalData(Terminal).data.Response.Transaction;
			Assert.Equal("PURCHASE", sent.TxnType);
			Assert.Equal(1234, sent.lAmount);
			Assert.Equal(100, sent.lSurChargeTax);
			// With PrintOnTerminal false the receipt goes to the Receipt queue. The absence of "<"
			// shows that the stub's HTML receipt was printed as text, not as markup.
			var receipt = NextPrintedReceipt(before);
			Assert.Matches(@"AMOUNT\s+\$12\.34", receipt);
			Assert.Matches(@"RESULT\s+APPROVED", receipt);
			Assert.DoesNotContain("<", receipt);
		}

		[Fact]
		public void Approved_purchase_prints_on_the_terminal_twice_when_asked_for_a_duplicate()
		{
			var settings = Settings(printOnTerminal: true);
			settings.PrintDuplicateEftposReceipt = true;
			var action = Action(EftposAction.eAction.WAIT_FOR_CARD_AND_PURCHASE, 20m);
			OnUiThread(() => new PayXCloudLinkController(settings, BaseUrl).DoTransaction(action));

			Assert.Equal(EftposAction.eStatus.SUCCESS, action.EftposStatus);
			var receipts = TerminalReceipts();
			// The duplicate setting makes the terminal print twice, and the stub echoes each print
			// as one console line starting with <html>.
			Assert.Equal(2, receipts.Length);
			Assert.Contains("$20.00", receipts[0]);
		}

		[Fact]
		public void Declined_purchase_fails_with_the_reason_and_leaves_the_form_open()
		{
			// The stub declines amounts whose cents are 51, so 10.51 fails. IsEnded closes the
			// form once its buttons are enabled again and returns its text, which holds the
			// reason.
			var action = Action(EftposAction.eAction.PURCHASE, 10.51m);
			var forms = OnUiThread(() => new PayXCloudLinkController(Settings(), BaseUrl).DoTransaction(action), IsEnded);

			Assert.Equal(EftposAction.eStatus.FAILED, action.EftposStatus);
			Assert.False(action.InTransaction);
			Assert.Contains("The Transaction FAILED", Assert.Single(forms));
			Assert.Contains("DECLINED", forms[0]);
		}

		[Fact]
		public void Purchase_with_a_wrong_api_key_fails_with_the_clouds_error()
		{
			var settings = Settings();
			// The key the stub decrypts from the header no longer matches, so it replies 401 with
			// its error and makes no terminal record.
			settings.ApiKey = "wrong-key";
			var action = Action(EftposAction.eAction.PURCHASE, 5m);
			var forms = OnUiThread(() => new PayXCloudLinkController(settings, BaseUrl).DoTransaction(action), IsEnded);

			Assert.Equal(EftposAction.eStatus.FAILED, action.EftposStatus);
			Assert.Contains("valid API key", Assert.Single(forms));
			Assert.Contains("Unauthorized", forms[0]);
			Assert.Null(Cloud.TerminalData(Terminal));
		}

		[Fact]
		public void Purchase_of_nothing_sends_nothing()
		{
			var controller = new PayXCloudLinkController(Settings(), BaseUrl);
			// An amount of 0 leaves the status at NOT_STARTED and ends the form without a wait,
			// and no request reaches the stub.
			var action = Action(EftposAction.eAction.PURCHASE);
			var forms = OnUiThread(() => controller.DoTransaction(action), IsEnded);

			Assert.Single(forms);
			Assert.Equal(EftposAction.eStatus.NOT_STARTED, action.EftposStatus);
			Assert.Equal("A transaction cannot be performed for $0", controller.LastMessage);
			Assert.Null(Cloud.TerminalData(Terminal));
		}

		[Fact]
		public void Refund_sends_the_absolute_amount_through_the_refund_call()
		{
			// A refund of -5.00 reaches the stub as 500 cents through the refund call.
			var action = Action(EftposAction.eAction.REFUND, -5.00m);
			OnUiThread(() => new PayXCloudLinkController(Settings(), BaseUrl).DoTransaction(action));

			Assert.Equal(EftposAction.eStatus.SUCCESS, action.EftposStatus);
			Assert.Equal($"{action.IbisTxnRef}|TRAN 000001", action.ProviderTxnRef);
			var sent = Cloud.TerminalData(Terminal).data.Response.Transaction;
			Assert.Equal("REFUND", sent.TxnType);
			Assert.Equal(500, sent.lAmount);
		}

		[Fact]
		public void Reset_during_the_wait_recovers_and_saves_the_outcome()
		{
			var controller = new PayXCloudLinkController(Settings(printOnTerminal: true), BaseUrl);
			var action = Action(EftposAction.eAction.PURCHASE, 7.50m);
			var reset = false;
			// The callback presses Reset once, on the first tick that finds the purchase form, and
			// never closes a form itself. The purchase must still succeed through recovery.
			OnUiThread(() => controller.DoTransaction(action), form =>
			{
				if (form is PurchaseRefundForm && !reset)
				{
					reset = true;
					controller.CancelPurchaseRefund();
				}
				return false;
			});

			Assert.True(reset);
			Assert.Equal(EftposAction.eStatus.SUCCESS, action.EftposStatus);
			Assert.Equal($"{action.IbisTxnRef}|TRAN 000001", action.ProviderTxnRef);
			Assert.Contains("Beginning ExecuteRecovery", File.ReadAllText(controller.LogFileName));
			// Exactly one terminal receipt means the recovered purchase printed once.
			Assert.Single(TerminalReceipts());
			// The recovered outcome is saved as the last completed transaction: SETTLE reprints it.
			var settle = Action(EftposAction.eAction.SETTLE);
			OnUiThread(() => controller.DoTransaction(settle), IsErrorBox);
			Assert.Equal(EftposAction.eStatus.SUCCESS, settle.EftposStatus);
			Assert.Equal(2, TerminalReceipts().Length);
		}

		[Fact]
		public void Recovery_after_a_restart_fetches_the_saved_transactions_outcome()
		{
			var action = Action(EftposAction.eAction.PURCHASE, 3.21m);
			// The first controller completes and saves the purchase. A second controller, as after
			// a restart, recovers it and prints its receipt again, which gives two receipts, the
			// second for $3.21. An empty list means the recovery form closed itself on success
			// before IsRecoveryEnded saw it.
			OnUiThread(() => new PayXCloudLinkController(Settings(printOnTerminal: true), BaseUrl).DoTransaction(action));

			var restarted = new PayXCloudLinkController(Settings(printOnTerminal: true), BaseUrl);
			var forms = OnUiThread(restarted.RecoverTransaction, IsRecoveryEnded);

			Assert.Empty(forms);
			Assert.Equal(2, TerminalReceipts().Length);
			Assert.Contains("$3.21", TerminalReceipts()[1]);
		}

		[Fact]
		public void Recovery_with_nothing_saved_fails_with_a_message()
		{
			var controller = new PayXCloudLinkController(Settings(), BaseUrl);
			// The constructor deleted the saved files, so recovery finds no reference and reports
			// FAILED on its form.
			var forms = OnUiThread(controller.RecoverTransaction, IsRecoveryEnded);

			Assert.Contains("FAILED", Assert.Single(forms));
			Assert.Contains("The Eftpos transaction reference could not be retrieved", forms[0]);
		}

		[Fact]
		public void Settle_reprints_the_last_completed_receipt()
		{
			var purchase = Action(EftposAction.eAction.PURCHASE, 8.88m);
			var controller = new PayXCloudLinkController(Settings(printOnTerminal: true), BaseUrl);
			// SETTLE reprints the last completed receipt on the terminal, so both receipt lines
			// must be identical.
			OnUiThread(() => controller.DoTransaction(purchase));
			var settle = Action(EftposAction.eAction.SETTLE);
			var boxes = OnUiThread(() => controller.DoTransaction(settle), IsErrorBox);

			Assert.Empty(boxes);
			Assert.Equal(EftposAction.eStatus.SUCCESS, settle.EftposStatus);
			var receipts = TerminalReceipts();
			Assert.Equal(2, receipts.Length);
			Assert.Equal(receipts[0], receipts[1]);
		}

		[Fact]
		public void Settle_with_no_completed_transaction_fails_with_its_message()
		{
			var controller = new PayXCloudLinkController(Settings(), BaseUrl);
			var settle = Action(EftposAction.eAction.SETTLE);
			// With no completed transaction saved, SETTLE fails with exactly one error box.
			var boxes = OnUiThread(() => controller.DoTransaction(settle), IsErrorBox);

			Assert.Single(boxes);
			Assert.Equal(EftposAction.eStatus.FAILED, settle.EftposStatus);
			Assert.Equal("The details for the last Eftpos receipt could not be found.", controller.LastMessage);
		}

		[Fact]
		public void Version_names_the_assembly_version()
		{
			var version = typeof(PayXCloudLinkController).Assembly.GetName().Version;
			// VersionInfo is IBIS-PAYX- followed by the controller assembly's version.
			Assert.Equal($"IBIS-PAYX-{version}", new PayXCloudLinkController(Settings(), BaseUrl).VersionInfo);
		}

		[Fact]
		public void Each_step_of_a_purchase_is_logged()
		{
			var controller = new PayXCloudLinkController(Settings(printOnTerminal: true), BaseUrl);
			var action = Action(EftposAction.eAction.PURCHASE, 1m);
			OnUiThread(() => controller.DoTransaction(action));

			var log = File.ReadAllText(controller.LogFileName);
			// The log file persists across tests, so the search starts at this purchase's own
			// DoTransaction line. The step texts are matched exactly as the controller writes
			// them.
			log = log.Substring(log.IndexOf($"DoTransaction: PURCHASE ref '{action.IbisTxnRef}'"));
			foreach (var step in new[] { "Executing Request:payment", "Executing Request:getTerminalData",
				"Response is Complete", "Executing Request:print", "DoTransaction: exiting succesful=SUCCESS" })
				Assert.Contains(step, log);
		}
	}
}
