/*
 * Dialog shown while an interrupted transaction is recovered. Once shown, it asks the controller
 * to run ExecuteRecovery. The controller reports progress through SetFeedbackText, from any
 * thread, and the outcome through UpdateDisplay, which replaces the waiting text and lets the user
 * close the window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelraRix.Eftpos.Base
{
	/// <summary>
	/// Shown while the controller recovers the outcome of an interrupted transaction; it closes
	/// itself once the outcome is a success.
	/// </summary>
	public class RecoverTransactionForm : Form
	{
		private readonly EftposControllerBase _Controller;
		private readonly Label _StatusLabel = new Label { Dock = DockStyle.Top, Height = 60 };
		private readonly TextBox _FeedbackBox = new TextBox
		{
			Dock = DockStyle.Fill, Multiline = true, ReadOnly = true
		};
		/// <summary>
		/// Close stays disabled until UpdateDisplay reports an outcome.
		/// </summary>
		private readonly Button _CloseButton = new Button { Text = "Close", Dock = DockStyle.Bottom, Enabled = false };

		public RecoverTransactionForm(EftposControllerBase controller, EftposAction action)
		{
			_Controller = controller;
			Text = "EFTPOS recovery";
			ClientSize = new Size(420, 240);
			StartPosition = FormStartPosition.CenterScreen;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			ControlBox = false;
			_StatusLabel.Text = $"Recovering the outcome of the last EFTPOS transaction {action.IbisTxnRef}...";
			Controls.Add(_FeedbackBox);
			Controls.Add(_StatusLabel);
			Controls.Add(_CloseButton);
			_CloseButton.Click += (sender, e) => DialogResult = DialogResult.Cancel;
		}

		/// <summary>
		/// From a worker thread the text is posted to the UI thread with BeginInvoke, so the call
		/// returns before the box changes.
		/// </summary>
		public void SetFeedbackText(string text)
		{
			if (InvokeRequired)
				BeginInvoke(new Action(() => _FeedbackBox.Text = text));
			else
				_FeedbackBox.Text = text;
		}

		/// <summary>
		/// UpdateDisplay sets controls directly, so it must run on the UI thread. Setting
		/// DialogResult to OK on success closes the form when it is shown with ShowDialog.
		/// </summary>
		public void UpdateDisplay(EftposAction action)
		{
			_StatusLabel.Text = $"{action.EftposStatus}{Environment.NewLine}{action.Message}";
			_CloseButton.Enabled = true;
			if (action.EftposStatus == EftposAction.eStatus.SUCCESS)
				DialogResult = DialogResult.OK;
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			_Controller.ExecuteRecovery();
		}
	}
}
