#region Using Directives

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

#endregion Using Directives

namespace MiriRio
{
    /// <summary>
    /// A grid of labels under a centred title. Row 0 holds the header labels given to the
    /// constructor and rows 1 to the row count hold empty labels for the values; this[col, row]
    /// is the label shown in that cell. Cells are 1 pixel apart, and the gaps show the grid
    /// lines, so the width is the sum of the column widths plus 1 per column, less 1.
    /// </summary>
    [ClassName("LorvatixTable")]
    public class LorvatixTable : LorvatixPanel, IDisposable
    {
        #region Properties

        public LorvatixLabel Title { get; private set; }

        public LorvatixLabel this[int column, int row]
        {
            get { return _cells[row][column]; }
        }

        public int Columns
        {
            get { return _cells[0].Count; }
        }

        /// <summary>
        /// The rows of values; the header row is not counted.
        /// </summary>
        public int Rows
        {
            get { return _cells.Count - 1; }
        }

        #endregion Properties

        #region Fields

        private List<List<LorvatixLabel>> _cells = new List<List<LorvatixLabel>>();

        #endregion Fields

        #region Constructors

        /// <summary>
        /// The title is written in the header font; each value column takes the width of its
        /// header label.
        /// </summary>
        public LorvatixTable(CustomToolTip toolTip, int x, int y, TranslationKeys title, LorvatixFont headerFont, LorvatixFont rowFont, int rows, List<LorvatixLabel> headerLabels)
        {
            Location = new Point(x, y);
            BackColor = LorvatixColors.Grey;

            Controls.Add(Title = new LorvatixLabel(toolTip, 0, 0, 1, headerFont, new TranslationObject(title)) { TextAlign = ContentAlignment.MiddleCenter });

            _cells.Add(new List<LorvatixLabel>(headerLabels));
            foreach (var label in headerLabels)
            {
                Controls.Add(label);
            }

            for (var row = 1; row <= rows; row++)
            {
                var cells = headerLabels.Select(header => new LorvatixLabel(toolTip, 0, 0, header.Width, rowFont, new TranslationObject())).ToList();
                _cells.Add(cells);
                Controls.AddRange(cells.ToArray());
            }

            Locate(headerLabels.Select(label => label.Width).ToList(), headerFont, headerFont, rowFont, false);
        }

        #endregion Constructors

        #region Public Methods

        public void Redraw(LorvatixFont titleFont, LorvatixFont headerFont, LorvatixFont rowFont, List<int> columnWidths)
        {
            Locate(columnWidths, titleFont, headerFont, rowFont, true);
        }

        /// <summary>
        /// Clears every value cell; the header row stays.
        /// </summary>
        public void Reset()
        {
            for (var row = 1; row < _cells.Count; row++)
            {
                ResetRow(row);
            }
        }

        public void ResetRow(int row)
        {
            foreach (var cell in _cells[row])
            {
                cell.Reset();
            }
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append($"{Title}:");
            foreach (var cells in _cells)
            {
                sb.AppendLine();
                sb.Append("   " + string.Join(" | ", cells.Select(cell => cell.ToString())));
            }
            return sb.ToString();
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// The title spans the whole width, 1 pixel above the header row; each row is 1 pixel
        /// below the one before and as high as its highest label. Without new fonts only the
        /// positions change, and the header labels keep the font they were made with.
        /// </summary>
        private void Locate(List<int> columnWidths, LorvatixFont titleFont, LorvatixFont headerFont, LorvatixFont rowFont, bool changeFonts)
        {
            var width = columnWidths.Sum(w => w + 1) - 1;

            if (changeFonts)
                Title.Redraw(0, 0, width, titleFont);
            else
                Title.Redraw(0, width);

            var y = Title.Bottom + 1;
            for (var row = 0; row < _cells.Count; row++)
            {
                var font = row == 0 ? headerFont : rowFont;
                var x = 0;
                var height = 0;
                for (var column = 0; column < _cells[row].Count; column++)
                {
                    if (changeFonts)
                        _cells[row][column].Redraw(x, y, columnWidths[column], font);
                    else
                        _cells[row][column].Location = new Point(x, y);
                    x += columnWidths[column] + 1;
                    height = Math.Max(height, _cells[row][column].Height);
                }
                y += height + 1;
            }

            Size = new Size(width, y - 1);
        }

        #endregion Private Methods

        #region IDisposable

        public new void Dispose()
        {
            if (Title != null)
            {
                Title.Dispose();
                Title = null;
            }

            foreach (var cell in _cells.SelectMany(cells => cells))
            {
                cell.Dispose();
            }
            _cells.Clear();

            base.Dispose();
        }

        #endregion IDisposable
    }
}
