using System.Drawing;
using System.Windows.Forms;

namespace OBDEREN.Common.Forms
{
	/// <summary>
	/// Text box dialog: the About text (ShowDialog()) or any text (ShowDialog(title, text, owner)).
	/// The text is selectable; the selection at closing is <see cref="HiddenSelection"/>.
	/// OK returns DialogResult.OK, "Disable expert" returns DialogResult.Yes.
	/// </summary>
	public class InfoBox : Form
	{
		private readonly TextBox _text = new TextBox();
		private readonly Button _ok = new Button();
		private readonly Button _disableExpert = new Button();
		private readonly string _aboutTitle;
		private readonly string _aboutText;

		public InfoBox(string aboutTitle, string aboutText)
		{
			_aboutTitle = aboutTitle;
			_aboutText = aboutText;
			_text.Multiline = true;
			_text.ReadOnly = true;
			_text.ScrollBars = ScrollBars.Both;
			_text.WordWrap = false;
			_text.HideSelection = false;
			_text.Dock = DockStyle.Fill;
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
			_ok.Text = "OK";
			_ok.DialogResult = DialogResult.OK;
			_disableExpert.Text = "Disable expert";
			_disableExpert.AutoSize = true;
			_disableExpert.DialogResult = DialogResult.Yes;
			buttons.Controls.Add(_ok);
			buttons.Controls.Add(_disableExpert);
			Controls.Add(_text);
			Controls.Add(buttons);
			AcceptButton = _ok;
			ClientSize = new Size(640, 420);
			StartPosition = FormStartPosition.CenterParent;
			ShowInTaskbar = false;
			MinimizeBox = false;
		}

		public bool ExpertDisableBtnVisible { set => _disableExpert.Visible = value; }

		public bool FixedWidthFont { set => _text.Font = value ? new Font(FontFamily.GenericMonospace, 9f) : DefaultFont; }

		/// <summary>The text selected in the text box when the dialog closed.</summary>
		public string HiddenSelection => _text.SelectedText;

		/// <summary>Shows the About text.</summary>
		public new DialogResult ShowDialog()
		{
			return ShowDialog(_aboutTitle, _aboutText, null);
		}

		public DialogResult ShowDialog(string title, string text, IWin32Window owner)
		{
			Text = title;
			_text.Text = text;
			_text.Select(0, 0);
			return owner == null ? base.ShowDialog() : base.ShowDialog(owner);
		}
	}
}
