using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using WelraRix.Eftpos.Base;
using WelraRix.Eftpos.PayXCloudLink.Models;

namespace WelraRix.Eftpos.PayXCloudLink
{
	/// <summary>
	/// Drives one EFTPOS action at a time through the Pay X cloud link, waiting for the result on a
	/// background worker while a modal form stays open.
	/// </summary>
	public class PayXCloudLinkController : EftposControllerBase, IDisposable
	{
		private PayXCloudLinkApi PayXCloudLinkApi { get; set; }
		private string LastPurchaseRefundFeedback { get; set; }
		private BackgroundWorker BackgroundWorker { get; set; } = new BackgroundWorker();

		public PayXCloudLinkController(
		  SettingsObj settings, string baseUrl) : base(settings)
		{
			PayXCloudLinkApi = new PayXCloudLinkApi(baseUrl, settings);
			// Unsubscribing before subscribing keeps each handler attached exactly once.
			PayXCloudLinkApi.LogEvent -= PayXCloudLinkApi_LogEvent;
			PayXCloudLinkApi.LogEvent += PayXCloudLinkApi_LogEvent;
			PayXCloudLinkApi.PrintReceiptEvent -= PayXCloudLinkApi_PrintReceiptEvent;
			PayXCloudLinkApi.PrintReceiptEvent += PayXCloudLinkApi_PrintReceiptEvent;
			PayXCloudLinkApi.StatusUpdateEvent -= PayXCloudLinkApi_StatusUpdateEvent;
			PayXCloudLinkApi.StatusUpdateEvent += PayXCloudLinkApi_StatusUpdateEvent;

			// Cancellation is needed so ExecuteRecovery can stop a purchase/refund wait before
			// starting the recovery wait on this same worker.
			BackgroundWorker.WorkerSupportsCancellation = true;
			BackgroundWorker.DoWork += new DoWorkEventHandler(BackgroundWorker_DoWork);
			BackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWorker_RunWorkerCompleted);
			BackgroundWorker.ProgressChanged += new ProgressChangedEventHandler(BackgroundWorker_ProgressChanged);
		}
		
		#region Event Handling

		void PayXCloudLinkApi_PrintReceiptEvent(object sender, PrintReceiptEventArgs e)
		{
			// A print failure is reported on the purchase/refund form even when the receipt
			// belongs to a recovery.
			if (!PrintReceiptNow(e.ReceiptText, e.PrintOnTerminal, e.IsRecovery, out var err))
			{
				_PurchaseRefundForm.FeedbackText = "An unexpected error occurred trying to print a receipt :" + err;
			}
		}

		void BackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			// No-op
			// Status updates are done via the event "PayXCloudLinkApi_StatusUpdateEvent"
		}

		/// <summary>
		/// Runs when the wait on the worker ends. A cancelled wait leaves the transaction saved as
		/// in progress, so it can be recovered later.
		/// </summary>
		void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// It was cancelled
			if (e.Cancelled)
			{
				_EftposAction.EftposStatus = EftposAction.eStatus.PROGRESS;
				_EftposAction.InTransaction = true;
				SaveTransaction();
				_PurchaseRefundForm.DialogResult = DialogResult.OK;
				return;
			}

			// Result is only read when not cancelled, because DoWork sets both the result and the
			// cancel flag.
			var ibisResp = (IbisResponse)e.Result;
			// Prints the receipt and sets the status to SUCCESS, FAILED or PROGRESS before the
			// switches below read it.
			CheckPurchaseRefundResponse(ibisResp);

			// A recovery was not completed
			if (ibisResp.IsRecovery)
			{
				switch (_EftposAction.EftposStatus)
				{
					case EftposAction.eStatus.SUCCESS:
						_EftposAction.Message = LastPurchaseRefundFeedback;
						// BeginInvoke marshals the form update onto the UI thread, because this
						// handler may run on another thread.
						_RecoverTransactionForm.BeginInvoke(
							new BasicDelegate(UpdateRecoverTransactionForm));
						break;
					case EftposAction.eStatus.PROGRESS:
						_EftposAction.Message = ibisResp.ErrorMsg ?? ibisResp.TransactionResponse;
						_RecoverTransactionForm.BeginInvoke(
							new BasicDelegate(UpdateRecoverTransactionForm));
						break;
					case EftposAction.eStatus.FAILED:
						_EftposAction.Message = LastPurchaseRefundFeedback;
						_RecoverTransactionForm.BeginInvoke(
							new BasicDelegate(UpdateRecoverTransactionForm));
						break;
					default:
						string msg = $"There were problems communicating with the EFTPOS hardware" +
							$"{Environment.NewLine}" +
							$"See the Ibis eftpos log '{LogFileName}' for more details." +
							$"{Environment.NewLine}" +
							$"Check all your EFTPOS connections and try again.";
						_EftposAction.Message = msg;
						_RecoverTransactionForm.BeginInvoke(
							new BasicDelegate(UpdateRecoverTransactionForm));
						break;
				}
			}

			// A transaction was not completed
			else
			{
				switch (_EftposAction.EftposStatus)
				{
					// Update the first form (PurchaseRefund etc) and close it
					case EftposAction.eStatus.SUCCESS:
						_PurchaseRefundForm.DialogResult = DialogResult.OK;

						break;
					// Update the first form (PurchaseRefund etc) and close it
					case EftposAction.eStatus.PROGRESS:
						// Closing the form with PROGRESS lets DoTransaction start the recovery
						// after the dialog returns.
						_PurchaseRefundForm.DialogResult = DialogResult.OK;
						break;
					// Update the first form (Do Purchase/Refund etc) and leave it open
					case EftposAction.eStatus.FAILED:
						_PurchaseRefundForm.BeginInvoke(
							new BasicDelegate(UpdatePurchaseRefundForm));
						// Clearing InTransaction before saving means a failed transaction is not
						// offered for recovery.
						_EftposAction.InTransaction = false;
						break;
				}
			}
			SaveTransaction();
		}

		void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			// Wait for the transaction to complete
			var argument = (CheckStatusArgs)e.Argument;
			// Blocks the worker thread until the terminal reports completion or the worker is
			// cancelled.
			var ibisResp = PayXCloudLinkApi.WaitForStatusComplete((BackgroundWorker)sender, argument);
			e.Result = ibisResp;
			// The cancel flag comes from the API response, so RunWorkerCompleted sees Cancelled
			// only when the wait reported it.
			e.Cancel = ibisResp.Cancelled;
		}

		/// <summary>
		/// A status update during the transaction
		/// </summary>
		void PayXCloudLinkApi_StatusUpdateEvent(object sender, TextEventArgs e)
		{
			// Recovery updates go to the recover form and all other updates to the purchase/refund
			// form. Either form may be null once it has closed.
			if (!e.IsRecovery)
			{
				if (_PurchaseRefundForm != null)
					_PurchaseRefundForm.SetExtraFeedbackText(e.IbisText + Environment.NewLine + e.PayXText);
			}
			if (e.IsRecovery)
			{
				if (_RecoverTransactionForm != null)
					_RecoverTransactionForm.SetFeedbackText(e.IbisText + Environment.NewLine + e.PayXText);
			}
		}

		void PayXCloudLinkApi_LogEvent(object sender, TextEventArgs e)
		{
			LogAdd(e.IbisText, true);
		}
		#endregion

		#region Cloud Link Functions (public)

		public override string VersionInfo { get
			{
				return PayXCloudLinkApi.VersionInfo;
			} 
		}

		/// <summary>
		/// Shows the form for the requested action, then copies the results back into the caller's
		/// eftposAction.
		/// </summary>
		public override void DoTransaction(EftposAction eftposAction)
		{
			base.DoTransaction(eftposAction);

			_Message = "";
			switch (_EftposAction.ActionToDo)
			{
				case EftposAction.eAction.INITIALISE:
					using (_SimpleActionForm = new SimpleActionForm(
						this, _EftposAction))
						_SimpleActionForm.ShowDialog();
					if (_EftposAction.EftposStatus != EftposAction.eStatus.SUCCESS)
					{
						MessageBox.Show("The EFTPOS Action could not be completed because of the following errors:" +
							Environment.NewLine +
							Environment.NewLine +
							base.LastMessage,
							"EFTPOS error",
							MessageBoxButtons.OK,
							MessageBoxIcon.Error);
					}
					return;
				case EftposAction.eAction.REPRINT_RECEIPT:
				case EftposAction.eAction.PRINT_STATUS:
				case EftposAction.eAction.WAIT_FOR_CARD:
				case EftposAction.eAction.WAITING_FOR_CARD:
				// These actions are reported as successful so the POS flow carries on, even though
				// nothing is sent to the terminal.
				case EftposAction.eAction.CASH_ONLY:
					{
						base.LogAdd(
							$"Skipped {_EftposAction.ActionToDo.ToString()} - not implemented for PayX");
						_EftposAction.EftposStatus = EftposAction.eStatus.SUCCESS;
						return;
					}
				case EftposAction.eAction.LOGON:
					_EftposAction.EftposStatus = EftposAction.eStatus.SUCCESS;
					base.HasLoggedOn = true;
					return;
				// SETTLE goes through ExecuteSimpleAction, which reprints the last completed
				// receipt.
				case EftposAction.eAction.SETTLE:
					using (_SimpleActionForm = new SimpleActionForm(
						this, _EftposAction))
						_SimpleActionForm.ShowDialog();
					if (_EftposAction.EftposStatus != EftposAction.eStatus.SUCCESS)
					{
						MessageBox.Show("The EFTPOS Action could not be completed because of the following errors:\r\n\r\n" +
							base.LastMessage, "EFTPOS error", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					break;
				case EftposAction.eAction.PURCHASE:
				case EftposAction.eAction.WAIT_FOR_CARD_AND_PURCHASE:
				case EftposAction.eAction.REFUND:
					{
						using (var f = _PurchaseRefundForm = new PurchaseRefundForm(
							this,
							_EftposAction))
						{
							System.Windows.Forms.Cursor.Current = Cursors.Default;
							f.ShowDialog();
						}
						// Set to null so a recovery started below does not reach the disposed form.
						_PurchaseRefundForm = null;
						base.LogAdd("DoTransaction: form exited");

						// Recover any Incomplete Transactions - uses a different form
						if (_EftposAction.EftposStatus == EftposAction.eStatus.PROGRESS)
						{
							base.LogAdd(
								"DoTransaction: entering recover transaction after eftpos screen shown");
							RecoverTransaction();
						}
						break;
					}
				default:
					throw new ArgumentException(
						$"ActionToDo: {this._EftposAction.ActionToDo} not implemented or incorrect value passed");
			}

			// This runs after recovery so the caller gets the final status. INITIALISE and the
			// skipped actions return early and never copy back.
			base.CopyPropertiesFrom(eftposAction, _EftposAction);

			// For testing - emulate closing the app after everything done, but
			// just before committing to POS database
			if (base.DebugAction == 3003)
			{
				base.LogAdd("EFTPOS debug action 3003 - 'ExitBeforeCommit'");
				MessageBox.Show("EFTPOS debug action 3003 - 'ExitBeforeCommit'");
				Environment.Exit(0);
			}

			base.LogAdd($"DoTransaction: exiting succesful={_EftposAction.EftposStatus.ToString()}");
		}
		

		/// <summary>
		/// Called by the SimpleActionForm. Each path sets DialogResult to close that form, except
		/// LOGON.
		/// </summary>
		public override void ExecuteSimpleAction()
		{
			
			switch (_EftposAction.ActionToDo)
			{
				case EftposAction.eAction.INITIALISE:
					if (PayXCloudLinkApi.Initialise(out string err))
					{
						_EftposAction.EftposStatus = EftposAction.eStatus.SUCCESS;
						_SimpleActionForm.DialogResult = DialogResult.OK;
						return;
					}
					else
					{
						_EftposAction.EftposStatus = EftposAction.eStatus.FAILED;
						_EftposAction.Message = err;
						_SimpleActionForm.DialogResult = DialogResult.OK;
						base.LogAdd(err, true);
						return;
					}
				case EftposAction.eAction.SETTLE:
					// Replaces _EftposAction with the last completed transaction, so its reference
					// is the one whose receipt is fetched.
					base.LoadLastCompletedTransaction();
					if (_EftposAction == null)
					{
						_EftposAction = new EftposAction { ActionToDo = EftposAction.eAction.SETTLE };
						_EftposAction.EftposStatus = EftposAction.eStatus.FAILED;
						_EftposAction.Message = "The details for the last Eftpos receipt could not be found.";
						_SimpleActionForm.DialogResult = DialogResult.OK;
						return;
					}
					var argument = new CheckStatusArgs
					{
						IbisTxnRef = _EftposAction.IbisTxnRef,
						IsRecovery = false
					};
					// A null worker means this wait runs synchronously on the calling thread.
					var ibisResp = PayXCloudLinkApi.WaitForStatusComplete(null, argument);
					if (string.IsNullOrWhiteSpace(ibisResp.ReceiptText))
					{
						_EftposAction.EftposStatus = EftposAction.eStatus.FAILED;
						_EftposAction.Message = "There was a problem retrieving the Eftpos receipt :" + ibisResp.ErrorMsg;
					}
					else
					{
						if ( PrintReceiptNow(ibisResp.ReceiptText, ibisResp.PrintOnTerminal, 
							argument.IsRecovery, out var err2))
						{
							_EftposAction.EftposStatus = EftposAction.eStatus.SUCCESS;
						}
						else
						{
							_EftposAction.EftposStatus = EftposAction.eStatus.FAILED;
							_EftposAction.Message = err2;
						}
					}
					_SimpleActionForm.DialogResult = DialogResult.OK;
					break;
				case EftposAction.eAction.LOGON:
					base.HasLoggedOn = true;
					base.LogAdd("No initial logon required", true);
					_EftposAction.EftposStatus = EftposAction.eStatus.SUCCESS;
					return;
				case EftposAction.eAction.WAIT_FOR_CARD:
				case EftposAction.eAction.REPRINT_RECEIPT:
				case EftposAction.eAction.PRINT_STATUS:
				case EftposAction.eAction.CASH_ONLY:
				default:
					_EftposAction.Message = "This function is not available for Pay X";
					_EftposAction.EftposStatus = EftposAction.eStatus.FAILED;
					_SimpleActionForm.DialogResult = DialogResult.OK;
					break;

			}
		}

		/// <summary>
		/// Execute a purchase and/or refund.
		/// InTransactions = true whilst the transaction is being processed
		/// </summary>
		public override void ExecutePurchaseRefund()
		{
			// Amounts are sent as absolute values. For example, a refund passed in as -823.54 is
			// sent as 823.54.
			decimal cashout = Math.Abs(_EftposAction.AmountCashout);
			decimal payment = Math.Abs(_EftposAction.AmountPayment);
			decimal surcharge = Math.Abs(_EftposAction.AmountSurcharge);

			// Cashout alone is enough to allow a transaction, and surcharge is not counted.
			// Returning here leaves the status unchanged.
			if (payment + cashout == 0.0M)
			{
				base.LogAdd(new Exception("A transaction cannot be performed for $0"));
				return;
			}

			_PurchaseRefundForm.SetFeedbackText("Processing. Please Wait....");

			// Saved before the request is sent, so a crash mid-request still leaves something to
			// recover.
			_EftposAction.EftposStatus = EftposAction.eStatus.PROGRESS;
			_EftposAction.InTransaction = true;
			SaveTransaction();

			IbisResponse ibisResp;

			// Perform the Purchase or Refund
			switch (_EftposAction.ActionToDo)
			{
				case EftposAction.eAction.PURCHASE:
				case EftposAction.eAction.WAIT_FOR_CARD_AND_PURCHASE:
					ibisResp = PayXCloudLinkApi.Purchase(
							payment,
							cashout,
							surcharge,
							_EftposAction.IbisTxnRef,
							_EftposAction.SaleID);
					break;
				case EftposAction.eAction.REFUND:
					ibisResp = PayXCloudLinkApi.Refund(
							payment,
							_EftposAction.IbisTxnRef,
							_EftposAction.SaleID);
					break;
				default:
					throw new Exception(
						$"{this._EftposAction.ActionToDo} is not a valid action type for method DoPurchaseRefund");
			}

			// This is cleared before any error text is set, so stale feedback from an earlier
			// transaction is not shown.
			LastPurchaseRefundFeedback = "";

			// Stop if an unexpected error was returned
			if (ibisResp.HasError)
			{
				_EftposAction.EftposStatus = EftposAction.eStatus.FAILED;
				LastPurchaseRefundFeedback =
					$"The transaction FAILED." +
					$"An unexpected error was received :{ibisResp.ErrorMsg}";
				base.LogAdd($"Initial Response:{LastPurchaseRefundFeedback}");
				UpdatePurchaseRefundForm();
				return;
			}


			// No timeout here: the wait lasts until the terminal finishes or the user cancels.
			// Recovery uses a timeout instead.
			var argument = new CheckStatusArgs
			{
				IbisTxnRef = _EftposAction.IbisTxnRef,
				IbisSaleId = _EftposAction.SaleID,
				UseTimeout = false
			};
			// Save this transaction now we have something to recover
			SaveTransaction();

			// Wait for the transaction to complete
			BackgroundWorker.RunWorkerAsync(argument);
		}

		#endregion

		/// <summary>
		/// Prints the receipt, once or twice, then maps the response onto the EFTPOS status and the
		/// feedback text.
		/// </summary>
		private void CheckPurchaseRefundResponse(IbisResponse response)
		{
			// Debug hook: exits after the terminal has finished but before the POS records the
			// result.
			if (base.DebugAction == 2002)
			{
				base.LogAdd("EFTPOS debug action 2002 - 'ExitBeforeReturn'");
				MessageBox.Show("EFTPOS debug action 2002 - 'ExitBeforeReturn'");
				Environment.Exit(0);
			}

			// Print now
			bool isPrintReceiptOK =
				PrintReceiptNow(response.ReceiptText, response.PrintOnTerminal, response.IsRecovery, out var errMsg);
			// Print twice if selected
			if (isPrintReceiptOK && base.Settings.PrintDuplicateEftposReceipt)
			{
				isPrintReceiptOK =
					PrintReceiptNow(response.ReceiptText, response.PrintOnTerminal, response.IsRecovery, out var errMsg2);
			}

			// Reset after printing. Any print failure is appended at the end, after the outcome
			// text is set.
			LastPurchaseRefundFeedback = "";

			// Success - go ahead !
			if (response.IsTransactionComplete)
			{
				if (response.IsTransactionSuccessful)
					ResolveOKResponse(response);

				// An error was received
				else
				{
					_EftposAction.EftposStatus = EftposAction.eStatus.FAILED;
					LastPurchaseRefundFeedback =
						$"The Transaction FAILED. " +
						$"{response.ErrorMsg}";
					if (response.IsRecovery)
						UpdateRecoverTransactionForm();
					else
						UpdatePurchaseRefundForm();
				}
			}
			else
			{
				// An incomplete response keeps the transaction in progress so it is recovered
				// later.
				_EftposAction.EftposStatus = EftposAction.eStatus.PROGRESS;
			}

			// Add a feedback error message if print was not ok
			if (!isPrintReceiptOK)
			{
				LastPurchaseRefundFeedback +=
					$" PRINT ERROR.See log.";
			}
		}


		private void ResolveOKResponse(IbisResponse response)
		{
			// Success - go ahead !
			_EftposAction.EftposStatus = EftposAction.eStatus.SUCCESS;
			// Fill in the extra details for a completed transaction
			switch (_EftposAction.ActionToDo)
			{
				case EftposAction.eAction.PURCHASE:
				case EftposAction.eAction.WAIT_FOR_CARD_AND_PURCHASE:
				case EftposAction.eAction.REFUND:
					_EftposAction.CardType = response.CardName;
					// Stores both references joined by '|'. For example, "A1|B2".
					_EftposAction.ProviderTxnRef = $"{response.IbisTxnRef}|{response.ProviderTxnRef}";
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Make sure the Form is in the correct state when we finish the transaction
		/// </summary>
		private void UpdateRecoverTransactionForm()
		{
			_RecoverTransactionForm.UpdateDisplay(_EftposAction);
		}

		/// <summary>
		/// Make sure the Form is in the correct state when we finish the transaction
		/// </summary>
		private void UpdatePurchaseRefundForm()
		{
			_PurchaseRefundForm.ConfigureResetTimer();
			_PurchaseRefundForm.FeedbackText = LastPurchaseRefundFeedback;
			_PurchaseRefundForm.ControlsEnabled = true;
		}

		/// <summary>
		/// Print a receipt now if we have anything to print
		/// </summary>
		/// <param name="receiptText"></param>
		/// <param name="printOnTerminal"></param>
		/// <param name="isRecovery"></param>
		/// <param name="err"></param>
		/// <returns></returns>
		private bool PrintReceiptNow(string receiptText, bool printOnTerminal, bool isRecovery, out string err)
		{
			// An empty or blank receipt counts as printed, so callers can pass responses that
			// carry no receipt.
			err = "";
			// Only print if we have something to print
			if (string.IsNullOrWhiteSpace(receiptText))
				return true;

			try
			{
				// Send the receipt text to the EFTPOS terminal to print
				if (printOnTerminal)
				{
					var response = PayXCloudLinkApi.Print(receiptText, isRecovery);

					if (response.HasError)
					{
						err = response.ErrorMsg;
						return false;
					}
				}

				// Some EFTPOS terminals cannot print receipts so just send them to the POS to print
				else
				{
					receiptText += Environment.NewLine;
					// Checked after the newline is appended. Only POS-printed receipts set the
					// signed flag; terminal printing leaves it as it was.
					_EftposAction.IsSignedReceipt = receiptText.Contains("WITH SIG");
					// Base method prints on the receipt printer
					PrintReceipt(receiptText);
				}

				return true;
			}
			catch (Exception ex)
			{
				err = $"An unexpected error occured when printing a receipt." +
						$"{Environment.NewLine}" +
						$"See the Ibis eftpos log '{LogFileName}' for more details.";
				// Log it but allow the EFTPOS process to complete
				base.LogAdd(
					$"Error printing from PrintReceiptNow : '{Settings.ReceiptPrinterName}'" +
					$"{Environment.NewLine}" +
					ex.GetBaseException().Message, true);
				// Returning false instead of throwing lets the transaction finish, with a
				// print-error note added to the feedback.
				return false;
			}
		}
		

		/// <summary>
		/// Allow the user to cancel the purchase/refund with the Pay X terminal
		/// </summary>
		public override void CancelPurchaseRefund()
		{
			base.LogAdd("CancelPurchaseRefund: Reset clicked by user", true);
			// Mark as 'to be recovered' - override the status if it was marked as successful
			_EftposAction.EftposStatus = EftposAction.eStatus.PROGRESS;
			RecoverTransaction();
		}

		public override void RecoverTransaction()
		{
			// Mark as 'to be recovered'
			_EftposAction.EftposStatus = EftposAction.eStatus.PROGRESS;
			using (_RecoverTransactionForm = new RecoverTransactionForm(this, _EftposAction))
				_RecoverTransactionForm.ShowDialog();
			// Set to null so status events after the dialog closes do not reach a disposed form.
			_RecoverTransactionForm = null;

			// Close the 'Do Purchase/Refund etc' form if it is still showing
			if (_PurchaseRefundForm != null)
				_PurchaseRefundForm.DialogResult = DialogResult.OK;
		}

		// Display status whilst recovering as we will wait for a response
		public override void ExecuteRecovery(bool runInitialiseNow = false)
		{
			base.LogAdd("Beginning ExecuteRecovery");
			// Reloads the saved transaction, so recovery also works after a restart.
			base.LoadLastTransaction();

			// Stop if there is nothing to recover (no transaction ref)
			if (string.IsNullOrWhiteSpace(_EftposAction.IbisTxnRef))
			{
				_EftposAction.EftposStatus = EftposAction.eStatus.FAILED;
				var str = "The Eftpos transaction reference could not be retrieved, so the outcome could not be determined.";
				// The update is queued with BeginInvoke, so the feedback set on the next line is
				// shown before the display is refreshed.
				_RecoverTransactionForm.BeginInvoke(
					new BasicDelegate(UpdateRecoverTransactionForm));
				_RecoverTransactionForm.SetFeedbackText(str);
				return;
			}
			var argument = new CheckStatusArgs
			{
				IbisTxnRef = _EftposAction.IbisTxnRef,
				IbisSaleId = _EftposAction.SaleID,
				UseTimeout = true,
				IsRecovery = true
			};
			// Update with the refreshed transaction reference
			SaveTransaction();

			// Stop the existing worker if it's running - i.e. when transaction was cancelled
			// We have to wait for the API time-out for this to be detected as cancelled
			if (BackgroundWorker.IsBusy)
			{
				var sw = new Stopwatch();
				sw.Start();
				BackgroundWorker.CancelAsync();
				while (BackgroundWorker.IsBusy)
				{
					System.Threading.Thread.Sleep(500);
					System.Windows.Forms.Application.DoEvents();
					base.LogAdd("Waiting in loop for Background worker to cancel");
					if (sw.Elapsed.TotalSeconds > 60) { break; }
				}
				sw.Stop();
			}

			// Wait for the transaction to complete
			try
			{
				// If the old wait is still busy after 60 seconds, this throws and the user sees
				// the error below.
				BackgroundWorker.RunWorkerAsync(argument);
			}
			catch (Exception ex)
			{
				string s = "An unexpected error occurred when trying to run the recovery !";
				base.LogAdd(s + " " + ex.GetBaseException().Message, true);
				MessageBox.Show(s, "Unexpected error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Raised by the API when a receipt should be printed during a wait.
		/// </summary>
		public class PrintReceiptEventArgs : EventArgs
		{
			public string ReceiptText { get; private set; }
			public bool PrintOnTerminal { get; private set; }
			public bool IsRecovery { get; private set; }

			public PrintReceiptEventArgs(string receiptText, bool printOnTerminal, bool isRecovery)
			{
				ReceiptText = receiptText;
				PrintOnTerminal = printOnTerminal;
				IsRecovery = isRecovery;
			}
		}

		/// <summary>
		/// Carries the status text in two forms, a local one and one from the terminal, plus
		/// whether it belongs to a recovery.
		/// </summary>
		public class TextEventArgs : EventArgs
		{
			public string IbisText { get; private set; }
			public string PayXText { get; private set; }
			public bool IsRecovery { get; private set; }

			public TextEventArgs(string ibisText, string payXText, bool isRecovery)
			{
				IbisText = ibisText;
				IsRecovery = isRecovery;
				PayXText = payXText;
			}
		}

	}
}
