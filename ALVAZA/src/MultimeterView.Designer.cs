using System.ComponentModel;
using System.Windows.Forms;

namespace OBDEREN.Controls.Multimeter
{
    public partial class MultimeterView : UserControl
    {
        private IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            // Base disposal also disposes the multimeters added to Controls.
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            AutoScaleMode = AutoScaleMode.Inherit;
            AutoScroll = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Margin = new Padding(4);
            Name = "MultimeterView";
            Size = new System.Drawing.Size(22, 21);
            ResumeLayout(false);
        }
    }
}
