using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelraRix.Eftpos.Base
{
	/// <summary>
	/// Says which action is running and runs it through the controller once shown. The controller
	/// closes it by setting DialogResult.
	/// </summary>
	public class SimpleActionForm : Form
	{
		private readonly EftposControllerBase _Controller;

		public SimpleActionForm(EftposControllerBase controller, EftposAction action)
		{
			_Controller = controller;
			Text = "EFTPOS";
			ClientSize = new Size(360, 80);
			StartPosition = FormStartPosition.CenterScreen;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			ControlBox = false;
			Controls.Add(new Label
			{
				Text = $"EFTPOS {action.ActionToDo}: please wait...",
				Dock = DockStyle.Fill,
				TextAlign = ContentAlignment.MiddleCenter
			});
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			Refresh();
			_Controller.ExecuteSimpleAction();
		}
	}
}
