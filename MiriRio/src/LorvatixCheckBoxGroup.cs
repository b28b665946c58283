/*
 * Lays out a titled panel of LorvatixCheckBox controls in several vertical stacks under the title
 * label. UpdateCheckBoxes disposes the previous boxes, adopts the new list and places each box. In
 * single-select mode it also gives each box a PreCheckedAction that silently unchecks the others.
 * The panel and title are then resized to fit, with optional horizontal centering. AnyChecked
 * reads the state back, and Dispose tears down the title and every box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MiriRio
{
    [ClassName("LorvatixCheckBoxGroup")]
    public class LorvatixCheckBoxGroup : LorvatixPanel, IDisposable
    {
        private LorvatixLabel _labelTitle;
        private List<LorvatixCheckBox> _checkBoxes = new List<LorvatixCheckBox>();

        public LorvatixCheckBoxGroup(CustomToolTip toolTip, int x, int y, TranslationKeys title, LorvatixFont fontTitle, List<LorvatixCheckBox> checkBoxes, bool multiSelect = false, bool canUncheck = false, bool centerContent = false, int space = 20)
        {
            Location = new System.Drawing.Point(x, y);
            Controls.Add(_labelTitle = new LorvatixLabel(toolTip, 0, 0, 0, fontTitle, new TranslationObject(title)));

            // The panel starts sized to the title alone, so an empty list leaves a panel that
            // holds only the title.
            Size = new Size(_labelTitle.Width, _labelTitle.Height);
            UpdateCheckBoxes(checkBoxes, multiSelect, canUncheck, centerContent, space);
        }

        public void UpdateCheckBoxes(List<LorvatixCheckBox> checkBoxes, bool multiSelect = false, bool canUncheck = false, bool centerContent = false, int space = 20)
        {
            // Old boxes are disposed and removed from Controls before the new list is copied in.
            foreach (var checkBox in _checkBoxes)
            {
                if (checkBox != null)
                {
                    checkBox.Dispose();
                    Controls.Remove(checkBox);
                }
            }
            _checkBoxes.Clear();

            _checkBoxes.AddRange(checkBoxes);
            if(_checkBoxes.IsNullOrEmpty())
            {
                return;
            }

            // columnCount is the number of boxes per vertical stack and rises with the total:
            // under 40 gives 10, under 60 gives 15, under 100 gives 20, otherwise 25.
            int columnCount = checkBoxes.Count < 40 ? 10 : checkBoxes.Count < 60 ? 15 : checkBoxes.Count < 100 ? 20 : 25;
            int rowCount = (int)Math.Ceiling(_checkBoxes.Count / (double)columnCount);

            // Trims the per-stack count so the stacks come out even: 23 boxes gives 10 per stack
            // and 3 stacks, then 10 - (30 - 23) / 3 = 8, so the stacks hold 8, 8 and 7.
            columnCount = columnCount - (((rowCount * columnCount) - _checkBoxes.Count) / rowCount);

            int x = 5, y, right = 0, bottom = _labelTitle.Bottom;
            // Each outer pass fills one vertical stack from below the title, then moves x 5 pixels
            // past the rightmost edge seen so far.
            for (int iRow = 0; iRow < rowCount; iRow++)
            {
                y = _labelTitle.Bottom + space;
                for (int iColumn = 0; iColumn < columnCount; iColumn++)
                {
                    Action a = null;
                    var index = iColumn + (iRow * columnCount);
                    // The last stack may be short, so filling stops once the list runs out.
                    if (index >= _checkBoxes.Count)
                        break;

                    _checkBoxes[index].Index = index;
                    _checkBoxes[index].CanUncheck = canUncheck;
                    _checkBoxes[index].Location = new Point(x, y);
                    if (!multiSelect)
                    {
                        // Each box gets its own closure over its index, so checking it first
                        // silently unchecks every other box; that fires their UncheckedAction but
                        // not their CheckedChangedAction.
                        _checkBoxes[index].PreCheckedAction = a ?? (a = () =>
                        {
                            foreach (var cb in _checkBoxes.Where(cb => cb.Index != index)) cb.SilentUncheck();
                        });
                    }

                    Controls.Add(_checkBoxes[index]);
                    y = _checkBoxes[index].Bottom + 5;

                    right = Math.Max(right, _checkBoxes[index].Right);
                    bottom = Math.Max(bottom, _checkBoxes[index].Bottom);
                }

                x = right + 5;
            }

            // Width covers the wider of the stacks and the title; height reaches the lowest box
            // plus the same space margin.
            Size = new Size(Math.Max(right, _labelTitle.Width), bottom + space);

            if (centerContent)
            {
                _labelTitle.TextAlign = ContentAlignment.MiddleCenter;

                // Boxes are shifted only when they are narrower than the title, by half the gap;
                // for example, a title of 200 and right of 120 moves each box 40 pixels right.
                if (right < _labelTitle.Width)
                {
                    int differenceW = (_labelTitle.Width - right) / 2;
                    foreach (var cb in _checkBoxes)
                    {
                        cb.Location = new Point(cb.Location.X + differenceW, cb.Location.Y);
                    }
                }
            }

            // The title is stretched to the full panel width so that its centered text lines up
            // with the panel.
            _labelTitle.Size = new Size(Width, _labelTitle.Height);
        }

        public override string ToString()
        {
            return string.Format("{0} ({1})", _labelTitle.Text, _checkBoxes.Count);
        }

        public bool AnyChecked
        {
            get
            {
                // False for an empty group; true as soon as one box is checked.
                return _checkBoxes.Any(cb => cb.Checked);
            }
        }

        /// <summary>
        /// Hides the base Dispose; it disposes the title and each box, then drops the list before
        /// disposing the panel.
        /// </summary>
        public new void Dispose()
        {
            if (_labelTitle != null)
            {
                _labelTitle.Dispose();
                _labelTitle = null;
            }

            foreach (var checkBox in _checkBoxes)
            {
                if (checkBox != null)
                    checkBox.Dispose();
            }
            _checkBoxes.Clear();
            _checkBoxes = null;

            base.Dispose();
        }
    }
}
