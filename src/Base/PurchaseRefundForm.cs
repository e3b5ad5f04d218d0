using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelraRix.Eftpos.Base
{
	/// <summary>
	/// Shows a purchase or refund while the controller waits for the terminal. Its text members
	/// are also called from the controller's worker thread.
	/// </summary>
	public class PurchaseRefundForm : Form
	{
		private readonly EftposControllerBase _Controller;
		private readonly EftposAction _Action;
		private readonly Label _FeedbackLabel = new Label { Dock = DockStyle.Top, Height = 60 };
		private readonly TextBox _ExtraFeedbackBox = new TextBox
		{
			Dock = DockStyle.Fill, Multiline = true, ReadOnly = true
		};
		private readonly Button _CloseButton = new Button { Text = "Close", Dock = DockStyle.Right };
		private readonly Button _ResetButton = new Button { Text = "Reset", Dock = DockStyle.Left, Enabled = false };
		// Reset is offered only once the wait has gone on for a few seconds.
		private readonly Timer _ResetTimer = new Timer { Interval = 3000 };

		public PurchaseRefundForm(EftposControllerBase controller, EftposAction action)
		{
			_Controller = controller;
			_Action = action;
			Text = $"EFTPOS {action.ActionToDo}";
			ClientSize = new Size(420, 260);
			StartPosition = FormStartPosition.CenterScreen;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			ControlBox = false;

			var buttons = new Panel { Dock = DockStyle.Bottom, Height = 30 };
			buttons.Controls.Add(_CloseButton);
			buttons.Controls.Add(_ResetButton);
			Controls.Add(_ExtraFeedbackBox);
			Controls.Add(_FeedbackLabel);
			Controls.Add(new Label
			{
				Dock = DockStyle.Top,
				Height = 40,
				Text = $"{action.ActionToDo}  Amount: {action.AmountPayment:0.00}  " +
					$"Cash out: {action.AmountCashout:0.00}  Surcharge: {action.AmountSurcharge:0.00}"
			});
			Controls.Add(buttons);

			_CloseButton.Click += (sender, e) => DialogResult = DialogResult.Cancel;
			_ResetButton.Click += (sender, e) => _Controller.CancelPurchaseRefund();
			_ResetTimer.Tick += (sender, e) =>
			{
				_ResetTimer.Stop();
				_ResetButton.Enabled = true;
			};
		}

		public string FeedbackText
		{
			get => _FeedbackLabel.Text;
			set => RunOnUiThread(() => _FeedbackLabel.Text = value);
		}

		public void SetFeedbackText(string text) => FeedbackText = text;

		public void SetExtraFeedbackText(string text) => RunOnUiThread(() => _ExtraFeedbackBox.Text = text);

		public bool ControlsEnabled
		{
			get => _CloseButton.Enabled;
			set => _CloseButton.Enabled = value;
		}

		/// <summary>
		/// Called once the transaction has ended: Reset is no longer offered.
		/// </summary>
		public void ConfigureResetTimer()
		{
			_ResetTimer.Stop();
			_ResetButton.Enabled = false;
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			ControlsEnabled = false;
			_Controller.ExecutePurchaseRefund();
			// No wait was started, e.g. for a $0 amount.
			if (_Action.EftposStatus != EftposAction.eStatus.PROGRESS)
				ControlsEnabled = true;
			else
				_ResetTimer.Start();
		}

		private void RunOnUiThread(Action action)
		{
			if (InvokeRequired)
				BeginInvoke(action);
			else
				action();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				_ResetTimer.Dispose();
			base.Dispose(disposing);
		}
	}
}
