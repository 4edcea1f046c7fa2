using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;

namespace ALVAZA
{
	/// <summary>
	/// Dockable window around one control of the main form; its text is the control's Tag.
	/// Closing only hides it, so the View menu can show it again.
	/// </summary>
	public class ToolWindow : DockContent
	{
		public ToolWindow(Control control)
		{
			HostedControl = control;
			Text = control.Tag as string ?? control.Name;
			HideOnClose = true;
			AutoScroll = true;
			DockAreas = DockAreas.DockLeft | DockAreas.DockRight | DockAreas.DockTop | DockAreas.DockBottom | DockAreas.Document | DockAreas.Float;
			// Auto-sized controls keep their size (the window scrolls); the others fill the window.
			if (control.AutoSize)
				control.Location = new System.Drawing.Point(0, 0);
			else
				control.Dock = DockStyle.Fill;
			Controls.Add(control);
		}

		public Control HostedControl { get; }

		/// <summary>The layout XML names each window by its text.</summary>
		protected override string GetPersistString() => Text;

		/// <summary>
		/// The View menu item of the control's window: checked while the window is shown; a click
		/// shows or hides it.
		/// </summary>
		public static ToolStripItem[] CreateDropDownMenu(IEnumerable<ToolWindow> toolWindows, Control control)
		{
			ToolWindow win = toolWindows.First(w => w.HostedControl == control);
			var item = new ToolStripMenuItem(control.Tag as string ?? control.Name) { Checked = !win.IsHidden };
			win.DockStateChanged += (s, e) => item.Checked = !win.IsHidden;
			item.Click += (s, e) =>
			{
				if (win.IsHidden)
					win.Show();
				else
					win.Hide();
			};
			return new ToolStripItem[] { item };
		}
	}
}
