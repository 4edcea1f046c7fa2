// Stand-in for a DockPanelSuite theme package (ThemeVS2015 and the like are not served here).
// DockPanelSuite 3.1.1 refuses to show content without a theme; this plain ThemeBase gives it
// the minimal factories: pane captions and tabs that show the window text, plain splitters,
// an empty auto-hide strip and docking indicators without art. Compiled into ALVAZA.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;

namespace ALVAZA
{
	/// <summary>
	/// Registers one nested factory object for every extender slot, so each caption, tab strip,
	/// splitter, drag outline and docking indicator that DockPanelSuite builds comes from the plain
	/// nested classes below.
	/// </summary>
	public class DockTheme : ThemeBase
	{
		public DockTheme()
		{
			Extender.AutoHideStripFactory = new Factory();
			Extender.AutoHideWindowFactory = new Factory();
			Extender.DockIndicatorFactory = new Factory();
			Extender.DockOutlineFactory = new Factory();
			Extender.DockPaneCaptionFactory = new Factory();
			Extender.DockPaneSplitterControlFactory = new Factory();
			Extender.DockPaneStripFactory = new Factory();
			Extender.DockWindowFactory = new Factory();
			Extender.PaneIndicatorFactory = new Factory();
			Extender.PanelIndicatorFactory = new Factory();
			Extender.WindowSplitterControlFactory = new Factory();
		}

		private class Factory : DockPanelExtender.IAutoHideStripFactory, DockPanelExtender.IAutoHideWindowFactory,
			DockPanelExtender.IDockIndicatorFactory, DockPanelExtender.IDockOutlineFactory,
			DockPanelExtender.IDockPaneCaptionFactory, DockPanelExtender.IDockPaneSplitterControlFactory,
			DockPanelExtender.IDockPaneStripFactory, DockPanelExtender.IDockWindowFactory,
			DockPanelExtender.IPaneIndicatorFactory, DockPanelExtender.IPanelIndicatorFactory,
			DockPanelExtender.IWindowSplitterControlFactory
		{
			public AutoHideStripBase CreateAutoHideStrip(DockPanel panel) => new AutoHideStrip(panel);
			public DockPanel.AutoHideWindowControl CreateAutoHideWindow(DockPanel panel) => new DockPanel.AutoHideWindowControl(panel);
			public DockPanel.DockDragHandler.DockIndicator CreateDockIndicator(DockPanel.DockDragHandler handler) => new DockPanel.DockDragHandler.DockIndicator(handler);
			public DockOutlineBase CreateDockOutline() => new Outline();
			public DockPaneCaptionBase CreateDockPaneCaption(DockPane pane) => new Caption(pane);
			public DockPane.SplitterControlBase CreateSplitterControl(DockPane pane) => new DockPane.SplitterControlBase(pane);
			public DockPaneStripBase CreateDockPaneStrip(DockPane pane) => new Strip(pane);
			public DockWindow CreateDockWindow(DockPanel dockPanel, DockState dockState) => new Window(dockPanel, dockState);
			public DockPanel.IPaneIndicator CreatePaneIndicator(ThemeBase theme) => new Indicator();
			public DockPanel.IPanelIndicator CreatePanelIndicator(DockStyle style, ThemeBase theme) => new Indicator();
			public SplitterBase CreateSplitterControl(ISplitterHost host) => new SplitterBase();
		}

		private class AutoHideStrip : AutoHideStripBase
		{
			public AutoHideStrip(DockPanel panel) : base(panel) { }
			protected override void OnParentChanged(System.EventArgs e)
			{
				base.OnParentChanged(e);
				SendToBack();
			}
			protected override Rectangle GetTabBounds(Tab tab) => Rectangle.Empty;
			protected override IDockContent HitTest(Point point) => null;
			/// <summary>
			/// Unlike the themes shipped with DockPanelSuite, whose auto-hide strip shows a tab for
			/// each auto-hidden window, this strip has zero height, no tab bounds and no hit
			/// target, so it offers no tab to click.
			/// </summary>
			protected override int MeasureHeight() => 0;
		}

		private class Window : DockWindow
		{
			public Window(DockPanel dockPanel, DockState dockState) : base(dockPanel, dockState) { }
			// The auto-hide strip spans the whole panel: a shown dock window stays in front of it.
			protected override void OnVisibleChanged(System.EventArgs e)
			{
				base.OnVisibleChanged(e);
				if (Visible) BringToFront();
			}
		}

		private class Outline : DockOutlineBase
		{
			/// <summary>
			/// The drag outline draws nothing on show or close, whereas shipped themes display a
			/// preview of where the dragged window will dock.
			/// </summary>
			protected override void OnShow() { }
			protected override void OnClose() { }
		}

		/// <summary>Caption bar: the pane's caption text (the window text of its active content).</summary>
		private class Caption : DockPaneCaptionBase
		{
			public Caption(DockPane pane) : base(pane) { SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true); }
			protected override int MeasureHeight() => Font.Height + 6;
			protected override void OnPaint(PaintEventArgs e)
			{
				bool active = DockPane.IsActivated;
				e.Graphics.Clear(active ? SystemColors.ActiveCaption : SystemColors.InactiveCaption);
				TextRenderer.DrawText(e.Graphics, DockPane.CaptionText, Font, new Rectangle(4, 0, Width - 8, Height),
					active ? SystemColors.ActiveCaptionText : SystemColors.InactiveCaptionText,
					TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
			}
			protected override void OnRefreshChanges() => Invalidate();
		}

		/// <summary>Tab strip: one tab per content with its window text; hidden for a lone tool window.</summary>
		private class Strip : DockPaneStripBase
		{
			public Strip(DockPane pane) : base(pane) { SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true); }
			private bool Hidden => Appearance == DockPane.AppearanceStyle.ToolWindow && Tabs.Count <= 1;
			protected override int MeasureHeight() => Hidden ? 0 : Font.Height + 8;
			/// <summary>
			/// Does nothing here, while shipped tab strips scroll a tab into view; tabs laid out
			/// past the strip's width stay clipped.
			/// </summary>
			protected override void EnsureTabVisible(IDockContent content) { }
			protected override Rectangle GetTabBounds(Tab tab)
			{
				int x = 0;
				for (int i = 0; i < Tabs.Count; i++)
				{
					int w = TextRenderer.MeasureText(Tabs[i].Content.DockHandler.TabText ?? "", Font).Width + 12;
					if (Tabs[i] == tab) return new Rectangle(x, 0, w, Height);
					x += w;
				}
				return Rectangle.Empty;
			}
			protected override int HitTest(Point point)
			{
				for (int i = 0; i < Tabs.Count; i++)
					if (GetTabBounds(Tabs[i]).Contains(point)) return i;
				return -1;
			}
			public override GraphicsPath GetOutline(int index)
			{
				var path = new GraphicsPath();
				Rectangle r = index >= 0 && index < Tabs.Count ? GetTabBounds(Tabs[index]) : ClientRectangle;
				path.AddRectangle(RectangleToScreen(r));
				path.AddRectangle(DockPane.RectangleToScreen(DockPane.ClientRectangle));
				return path;
			}
			protected override void OnPaint(PaintEventArgs e)
			{
				e.Graphics.Clear(SystemColors.Control);
				foreach (Tab tab in Tabs)
				{
					Rectangle r = GetTabBounds(tab);
					bool active = tab.Content == DockPane.ActiveContent;
					using (var b = new SolidBrush(active ? SystemColors.Window : SystemColors.ControlDark))
						e.Graphics.FillRectangle(b, r);
					e.Graphics.DrawRectangle(SystemPens.ControlDarkDark, r.X, r.Y, r.Width - 1, r.Height - 1);
					TextRenderer.DrawText(e.Graphics, tab.Content.DockHandler.TabText, Font, r, SystemColors.ControlText,
						TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine);
				}
			}
			protected override void OnRefreshChanges() => Invalidate();
		}

		/// <summary>Docking target shown while a window is dragged: a plain panel without art.</summary>
		private class Indicator : Panel, DockPanel.IPaneIndicator, DockPanel.IPanelIndicator
		{
			public Indicator() { Size = new Size(24, 24); BackColor = SystemColors.Highlight; }
			public GraphicsPath DisplayingGraphicsPath { get { var p = new GraphicsPath(); p.AddRectangle(ClientRectangle); return p; } }
			public DockStyle Status { get; set; }
			public DockStyle HitTest(Point pt) => Visible && RectangleToScreen(ClientRectangle).Contains(pt) ? DockStyle.Fill : DockStyle.None;
		}
	}
}
