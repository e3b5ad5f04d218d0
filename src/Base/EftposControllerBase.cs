using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Xml.Serialization;
using WelraRix.Eftpos.PayXCloudLink.Helpers;

namespace WelraRix.Eftpos.Base
{
	public delegate void BasicDelegate();

	/// <summary>
	/// What every EFTPOS controller shares: its settings, the action in hand, the log, the saved
	/// transactions and the receipt printer. A controller derives from it and runs the actions.
	/// </summary>
	public abstract class EftposControllerBase
	{
		public class SettingsObj
		{
			public string TillName { get; set; }
			public string ApiKey { get; set; }
			public string TerminalId { get; set; }
			public string PaymentMedia { get; set; }
			public string MerchantId { get; set; }
			public int MaxWaitPollSeconds { get; set; }
			public int PollIntervalMs { get; set; }
			public bool PrintOnTerminal { get; set; }
			public bool PrintDuplicateEftposReceipt { get; set; }
			public string ReceiptPrinterName { get; set; }
		}

		// The log and the saved transactions sit in the application's folder.
		private static readonly string AppFolder = AppDomain.CurrentDomain.BaseDirectory;
		private static readonly string LastTransactionFile = Path.Combine(AppFolder, "EftposLastTransaction.xml");
		private static readonly string LastCompletedTransactionFile = Path.Combine(AppFolder, "EftposLastCompletedTransaction.xml");
		private static readonly object LogLock = new object();

		protected EftposAction _EftposAction;
		protected SimpleActionForm _SimpleActionForm;
		protected PurchaseRefundForm _PurchaseRefundForm;
		protected RecoverTransactionForm _RecoverTransactionForm;
		protected string _Message = "";

		protected EftposControllerBase(SettingsObj settings)
		{
			Settings = settings;
			// An empty action lets the host call RecoverTransaction straight after start.
			_EftposAction = new EftposAction();
		}

		protected SettingsObj Settings { get; }
		public int DebugAction { get; set; }
		public bool HasLoggedOn { get; protected set; }
		public string LogFileName { get; } = Path.Combine(AppFolder, "EftposLog.txt");

		/// <summary>
		/// The text of the last failure: the action's message, else the last exception logged.
		/// </summary>
		public string LastMessage =>
			string.IsNullOrEmpty(_EftposAction?.Message) ? _Message : _EftposAction.Message;

		public abstract string VersionInfo { get; }
		public abstract void ExecuteSimpleAction();
		public abstract void ExecutePurchaseRefund();
		public abstract void CancelPurchaseRefund();
		public abstract void RecoverTransaction();
		public abstract void ExecuteRecovery(bool runInitialiseNow = false);

		/// <summary>
		/// Takes the host's action as the one in hand; a controller runs it and copies the outcome
		/// back, since a recovery replaces the action in hand with the saved one.
		/// </summary>
		public virtual void DoTransaction(EftposAction action)
		{
			LogAdd($"DoTransaction: {action.ActionToDo} ref '{action.IbisTxnRef}' sale {action.SaleID} " +
				$"payment {action.AmountPayment} cashout {action.AmountCashout} surcharge {action.AmountSurcharge}");
			_EftposAction = action;
		}

		protected void LogAdd(string text, bool echo = false)
		{
			var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {text}";
			// The worker thread logs too.
			lock (LogLock)
				File.AppendAllText(LogFileName, line + Environment.NewLine);
			if (echo)
				Console.WriteLine(line);
		}

		protected void LogAdd(Exception ex)
		{
			_Message = ex.Message;
			LogAdd("Error: " + ex);
		}

		protected void CopyPropertiesFrom(EftposAction target, EftposAction source)
		{
			foreach (var property in typeof(EftposAction).GetProperties())
				if (property.CanRead && property.CanWrite)
					property.SetValue(target, property.GetValue(source));
		}

		protected void SaveTransaction()
		{
			var xml = GeneralHelper.SerializeToXML(_EftposAction);
			File.WriteAllText(LastTransactionFile, xml);
			if (_EftposAction.EftposStatus == EftposAction.eStatus.SUCCESS)
				File.WriteAllText(LastCompletedTransactionFile, xml);
		}

		protected void LoadLastTransaction()
		{
			_EftposAction = ReadTransaction(LastTransactionFile) ?? _EftposAction;
		}

		protected void LoadLastCompletedTransaction()
		{
			_EftposAction = ReadTransaction(LastCompletedTransactionFile);
		}

		private static EftposAction ReadTransaction(string fileName)
		{
			if (!File.Exists(fileName))
				return null;
			using (var reader = new StreamReader(fileName))
				return (EftposAction)new XmlSerializer(typeof(EftposAction)).Deserialize(reader);
		}

		/// <summary>
		/// Prints the text on the POS receipt printer in a fixed-width font.
		/// </summary>
		protected void PrintReceipt(string text)
		{
			LogAdd($"PrintReceipt: printing on '{Settings.ReceiptPrinterName}'{Environment.NewLine}{text}");
			using (var document = new PrintDocument())
			using (var font = new Font(FontFamily.GenericMonospace, 9))
			using (var format = new StringFormat())
			{
				format.SetTabStops(0, new[] { 150f });
				document.PrinterSettings.PrinterName = Settings.ReceiptPrinterName;
				document.PrintPage += (sender, e) => e.Graphics.DrawString(
					text, font, Brushes.Black, e.MarginBounds, format);
				document.Print();
			}
		}

		public void Dispose()
		{
			_SimpleActionForm?.Dispose();
			_PurchaseRefundForm?.Dispose();
			_RecoverTransactionForm?.Dispose();
		}
	}
}
