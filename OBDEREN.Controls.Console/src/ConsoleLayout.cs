/*
 * Designer-built layout for the console: a horizontal split container fills the top, with a
 * read-only, vertically scrolling history box in its lower panel. A single-line Courier New
 * command box sits under it, anchored to the bottom. The boxes and splitter are public fields so
 * ExpertConsole can wire them.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace OBDEREN.Controls.Console
{
    public class ConsoleLayout : UserControl
    {
        private IContainer components = null;
        private Panel PanelHistory;
        public TextBox TextBoxCommandHistory;
        public TextBox TextBoxCommand;
        public SplitContainer SplitContainerExpert;

        public ConsoleLayout()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SplitContainerExpert = new System.Windows.Forms.SplitContainer();
            this.PanelHistory = new System.Windows.Forms.Panel();
            this.TextBoxCommandHistory = new System.Windows.Forms.TextBox();
            this.TextBoxCommand = new System.Windows.Forms.TextBox();
            ((System.ComponentModel.ISupportInitialize)(this.SplitContainerExpert)).BeginInit();
            this.SplitContainerExpert.Panel2.SuspendLayout();
            this.SplitContainerExpert.SuspendLayout();
            this.PanelHistory.SuspendLayout();
            this.SuspendLayout();
            // 
            // SplitContainerExpert
            // 
            this.SplitContainerExpert.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.SplitContainerExpert.Location = new System.Drawing.Point(0, 0);
            this.SplitContainerExpert.Margin = new System.Windows.Forms.Padding(3, 3, 3, 0);
            this.SplitContainerExpert.Name = "SplitContainerExpert";
            this.SplitContainerExpert.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // SplitContainerExpert.Panel2
            // 
            this.SplitContainerExpert.Panel2.Controls.Add(this.PanelHistory);
            this.SplitContainerExpert.Size = new System.Drawing.Size(569, 323);
            this.SplitContainerExpert.SplitterDistance = 231;
            this.SplitContainerExpert.TabIndex = 0;
            // 
            // PanelHistory
            // 
            this.PanelHistory.Controls.Add(this.TextBoxCommandHistory);
            this.PanelHistory.Dock = System.Windows.Forms.DockStyle.Fill;
            this.PanelHistory.Location = new System.Drawing.Point(0, 0);
            this.PanelHistory.Name = "PanelHistory";
            this.PanelHistory.Size = new System.Drawing.Size(569, 88);
            this.PanelHistory.TabIndex = 2;
            // 
            // TextBoxCommandHistory
            // 
            this.TextBoxCommandHistory.Dock = System.Windows.Forms.DockStyle.Fill;
            this.TextBoxCommandHistory.Location = new System.Drawing.Point(0, 0);
            this.TextBoxCommandHistory.Multiline = true;
            this.TextBoxCommandHistory.Name = "TextBoxCommandHistory";
            this.TextBoxCommandHistory.ReadOnly = true;
            this.TextBoxCommandHistory.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.TextBoxCommandHistory.Size = new System.Drawing.Size(569, 88);
            this.TextBoxCommandHistory.TabIndex = 0;
            // 
            // TextBoxCommand
            // 
            this.TextBoxCommand.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.TextBoxCommand.AutoCompleteCustomSource.AddRange(new string[] {
            "device.updateall(compdefault:false);",
            "device.enablemcp=true;",
            "tb.defaultsermode=spi;",
            "board.setv2ireal(target: 0.0, corr: 1.0, offset: 0.0);",
            "board.setcurrsign(pos:false);"});
            this.TextBoxCommand.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            this.TextBoxCommand.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.CustomSource;
            this.TextBoxCommand.Font = new System.Drawing.Font("Courier New", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.TextBoxCommand.Location = new System.Drawing.Point(0, 326);
            this.TextBoxCommand.Name = "TextBoxCommand";
            this.TextBoxCommand.Size = new System.Drawing.Size(569, 26);
            this.TextBoxCommand.TabIndex = 1;
            this.TextBoxCommand.WordWrap = false;
            // 
            // ConsoleLayout
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.TextBoxCommand);
            this.Controls.Add(this.SplitContainerExpert);
            this.Name = "ConsoleLayout";
            this.Size = new System.Drawing.Size(569, 352);
            this.SplitContainerExpert.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.SplitContainerExpert)).EndInit();
            this.SplitContainerExpert.ResumeLayout(false);
            this.PanelHistory.ResumeLayout(false);
            this.PanelHistory.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
