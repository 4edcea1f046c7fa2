/*
 * Builds a context menu whose items act on whichever text box it was opened on, so one instance
 * can serve several boxes. The items are made once in the constructor, and OnPopup sets which are
 * enabled each time the menu opens.
 */
using System;
using System.Windows.Forms;

namespace OBDEREN.Controls.Console
{
    /// <summary>
    /// Context menu for text boxes: the given extra items first, then Undo, Cut, Copy, Paste,
    /// Delete and Select All acting on the text box (or rich text box) it is shown on.
    /// </summary>
    public class StandardTextBoxContextMenu : ContextMenu
    {
        private readonly MenuItem _undo, _cut, _copy, _paste, _delete, _selectAll;

        public StandardTextBoxContextMenu() : this(new MenuItem[0])
        {
        }

        public StandardTextBoxContextMenu(MenuItem[] additionalItems)
        {
            // Extra items are added first, so they sit above Undo.
            MenuItems.AddRange(additionalItems);
            _undo = Add("&Undo", tb => tb.Undo());
            MenuItems.Add("-");
            _cut = Add("Cu&t", tb => tb.Cut());
            _copy = Add("&Copy", tb => tb.Copy());
            _paste = Add("&Paste", tb => tb.Paste());
            _delete = Add("&Delete", tb => tb.SelectedText = "");
            MenuItems.Add("-");
            _selectAll = Add("Select &All", tb => tb.SelectAll());
            Popup += OnPopup;
        }

        /// <summary>
        /// Null when the menu opens on a control that is not a text box; clicks then do nothing and
        /// OnPopup leaves the enabled states unchanged.
        /// </summary>
        private TextBoxBase Box => SourceControl as TextBoxBase;

        private MenuItem Add(string text, Action<TextBoxBase> action)
        {
            var mi = new MenuItem(text);
            // Box is read at click time, so the action targets the control the menu was last
            // opened on.
            mi.Click += (s, e) => { if (Box != null) action(Box); };
            MenuItems.Add(mi);
            return mi;
        }

        private void OnPopup(object sender, EventArgs e)
        {
            var tb = Box;
            if (tb == null) return;
            var sel = tb.SelectionLength > 0;
            _undo.Enabled = !tb.ReadOnly && tb.CanUndo;
            _cut.Enabled = !tb.ReadOnly && sel;
            // Copy stays enabled on read-only boxes; only a selection is needed.
            _copy.Enabled = sel;
            _paste.Enabled = !tb.ReadOnly && Clipboard.ContainsText();
            _delete.Enabled = !tb.ReadOnly && sel;
            _selectAll.Enabled = tb.TextLength > 0;
        }
    }
}
