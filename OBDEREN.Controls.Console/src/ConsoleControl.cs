using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace OBDEREN.Controls.Console
{
    /// <summary>
    /// Console output: a read-only rich text box that takes coloured lines from any thread and
    /// keeps at most MaxTextLength characters (the oldest lines are dropped). Lines are appended
    /// in batches on the UI thread, since each append to a rich text box is slow.
    /// </summary>
    public class ConsoleControl : UserControl
    {
        private const int MaxTextLength = 100000;

        private readonly List<KeyValuePair<string, Color>> _pending = new List<KeyValuePair<string, Color>>();
        private bool _flushPosted;

        public RichTextBox InternalRichTextBox { get; }

        public ConsoleControl()
        {
            InternalRichTextBox = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BackColor = Color.Black,
                ForeColor = Color.White,
                Font = new Font(FontFamily.GenericMonospace, 9F),
                WordWrap = false,
                HideSelection = false
            };
            Controls.Add(InternalRichTextBox);
        }

        /// <summary>Queues text and a line break in the given colour; shown on the UI thread.</summary>
        public void WriteLine(string text, Color color)
        {
            lock (_pending)
            {
                _pending.Add(new KeyValuePair<string, Color>(text, color));
                if (_flushPosted) return;
                _flushPosted = IsHandleCreated;
            }
            if (_flushPosted)
                BeginInvoke(new Action(Flush));
            else
                Flush();
        }

        private void Flush()
        {
            List<KeyValuePair<string, Color>> lines;
            lock (_pending)
            {
                lines = _pending.ToList();
                _pending.Clear();
                _flushPosted = false;
            }
            if (lines.Count == 0) return;

            var rtb = InternalRichTextBox;
            rtb.ReadOnly = false;
            var newLength = lines.Sum(l => l.Key.Length + 1);
            if (rtb.TextLength + newLength > MaxTextLength)
            {
                // Drops whole lines from the top until half of the limit is free.
                var from = rtb.TextLength - MaxTextLength / 2 + newLength;
                var cut = from >= rtb.TextLength ? -1 : rtb.Text.IndexOf('\n', from);
                rtb.Select(0, cut < 0 ? rtb.TextLength : cut + 1);
                rtb.SelectedText = "";
            }
            // One append per run of lines of the same colour.
            for (var i = 0; i < lines.Count;)
            {
                var j = i;
                while (j < lines.Count && lines[j].Value == lines[i].Value) j++;
                rtb.Select(rtb.TextLength, 0);
                rtb.SelectionColor = lines[i].Value;
                rtb.AppendText(string.Concat(lines.Skip(i).Take(j - i).Select(l => l.Key + "\n")));
                i = j;
            }
            rtb.ReadOnly = true;
            rtb.Select(rtb.TextLength, 0);
            rtb.ScrollToCaret();
        }

        public void ClearOutput()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(ClearOutput));
                return;
            }
            lock (_pending) _pending.Clear();
            InternalRichTextBox.Clear();
        }
    }
}
