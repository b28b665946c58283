/*
 * A bordered, scrollable, non-selectable panel that lists copies of caller-supplied labels under
 * an optional centred title. UpdateText disposes the previous copies, clones the new labels and
 * stacks them in rows sized by the small font. Redraw repeats that layout for a new size. The
 * caller keeps its own labels, since only the clones become children.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MiriRio
{
    [ClassName("LorvatixLabelTextBox")]
    public class LorvatixLabelTextBox : LorvatixScrollPanel, IDisposable
    {
        #region Fields

        private LorvatixLabel _labelTitle;
        private List<LorvatixLabel> _labels;

        #endregion Fields

        #region Constructors

        public LorvatixLabelTextBox(CustomToolTip toolTip, int x, int y, int width, int height, TranslationKeys title)
        {
            // Clears the Selectable style so the panel is not picked as a target when focus moves
            // by selection.
            SetStyle(ControlStyles.Selectable, false);
            BorderStyle = BorderStyle.FixedSingle;

            Location = new Point(x, y);
            Size = new Size(width, height);

            _labels = new List<LorvatixLabel>();

            // The title is inset 20 pixels on each side, giving Width - 40. An Empty key leaves
            // the title out, and rows then start at y = 1.
            if (title.IsNotNullOrEmpty())
                Controls.Add(_labelTitle = new LorvatixLabel(toolTip, 20, 1, Width - 40, Fonts.Bold, new TranslationObject(title)) { TextAlign = ContentAlignment.MiddleCenter });
        }

        #endregion Constructors

        #region Public Methods

        public void UpdateText(params LorvatixLabel[] labels)
        {
            foreach (var oldLabel in _labels)
            {
                // Old clones are disposed before the list is cleared, and disposing a control also
                // removes it from the panel.
                oldLabel.Dispose();
            }

            _labels.Clear();
            foreach (var label in labels)
            {
                _labels.Add(label.Clone());
            }

            var y = _labelTitle != null ? _labelTitle.Bottom + 1 : 1;
            for (var i = 0; i < _labels.Count; i++)
            {
                // Each row starts 20 pixels in and is at least Width - 40 wide, widening to the
                // text width plus 20 when that is longer. Rows step by the small font height plus
                // 1, so a 16-pixel font gives 17.
                var width = TextRenderer.MeasureText(_labels[i].Text, Fonts.RegularSmall.Font).Width;
                _labels[i].Location = new Point(20, y + i * (Fonts.RegularSmall.Height + 1));
                _labels[i].Size = new Size(Math.Max(Width - 40, width + 20), Fonts.RegularSmall.Height);
                Controls.Add(_labels[i]);
            }
        }

        public void Redraw(int x, int y, int width, int height)
        {
            Location = new Point(x, y);
            Size = new Size(width, height);

            var currentHeight = 1;
            if (_labelTitle != null)
            {
                // The title goes at y = 0 here, against y = 1 in the constructor, and rows start
                // one pixel below it.
                _labelTitle.Redraw(20, 0, Width - 40, Fonts.Bold);
                currentHeight += Fonts.Bold.Height + 1;
            }

            // Only position and size are updated; the clones keep their fonts and text.
            for (var i = 0; i < _labels.Count; i++)
            {
                var labelWidth = TextRenderer.MeasureText(_labels[i].Text, Fonts.RegularSmall.Font).Width;
                _labels[i].Location = new Point(20, currentHeight + i * (Fonts.RegularSmall.Height + 1));
                _labels[i].Size = new Size(Math.Max(Width - 40, labelWidth + 20), Fonts.RegularSmall.Height);
            }
        }

        public override string ToString()
        {
            return "LorvatixLabelTextBox";
        }

        #endregion Public Methods

        #region IDisposable

        public new void Dispose()
        {
            if (_labelTitle != null)
            {
                _labelTitle.Dispose();
                _labelTitle = null;
            }

            foreach (var label in _labels)
            {
                if (label != null)
                    label.Dispose();
            }
            _labels.Clear();
            _labels = null;

            PerformLayout();
            base.Dispose();
        }

        #endregion IDisposable
    }
}
