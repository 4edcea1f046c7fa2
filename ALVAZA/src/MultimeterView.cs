/*
 * Stacks Multimeter controls vertically in a scrolling user control and finds them by position or
 * label. The list keeps insertion order, so the index AddMultimeter returns works with
 * GetMultimeter(int).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using OBDEREN.Controls.Multimeter;

namespace OBDEREN.Controls.Multimeter
{
    public partial class MultimeterView : UserControl
    {
        private readonly List<Multimeter> _multimeters = new List<Multimeter>();

        public MultimeterView()
        {
            InitializeComponent();
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            AutoSize = false;
            AutoScroll = true;
        }

        /// <summary>
        /// Add a multimeter with the given label below the existing ones.
        /// </summary>
        /// <returns>The index of the newly created multimeter.</returns>
        public int AddMultimeter(string name, bool hasMinMax)
        {
            // This is null on the first add, which places that meter at y=3; a first meter 40
            // pixels high puts the second at y=43.
            var lastMm = _multimeters.LastOrDefault();
            var mm = new Multimeter
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                HideMinMax = !hasMinMax,
                HidePositiveSign = false,
                Location = new Point(3, lastMm == null ? 3 : lastMm.Bottom),
                TabIndex = _multimeters.Count,
                ValLable = name
            };
            SuspendLayout();
            Controls.Add(mm);
            _multimeters.Add(mm);
            ResumeLayout();
            // The third meter added returns 2.
            return _multimeters.Count - 1;
        }

        public Multimeter GetMultimeter(int index)
        {
            // An index outside the list throws.
            return _multimeters[index];
        }

        public Multimeter GetMultimeter(string name)
        {
            // Returns null when no label matches; with duplicate labels, the earliest added wins.
            return _multimeters.FirstOrDefault(mm => mm.ValLable == name);
        }
    }
}
