/*
 * Lays out a titled grid of LorvatixInfoControl rows in a panel, filling each column top to bottom
 * before moving right. The constructor computes the rows per column from the control and column
 * counts, sizes the panel and hands placement to Locate. Redraw resizes every child and then
 * reuses Locate. Reset and Dispose pass through to every child.
 */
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
    [ClassName("LorvatixInfoControlGroup")]
    public class LorvatixInfoControlGroup : LorvatixPanel, IDisposable
    {
        #region Properties

        public LorvatixLabel Title { get; private set; }
        public List<LorvatixInfoControl> InfoControls { get; private set; }

        #endregion Properties

        #region Fields

        private int _columns = 1;
        private int _maxRows = 100;

        #endregion Fields

        #region Constructors

        public LorvatixInfoControlGroup(CustomToolTip toolTip, int x, int y, int widthName, int widthValue, TranslationKeys title, List<LorvatixInfoControl> infoControls, int columns = 1)
        {
            InfoControls = new List<LorvatixInfoControl>();
            InfoControls.AddRange(infoControls);
            _columns = columns;
            // Rows per column round up: 7 controls in 3 columns give ceil(7/3) = 3 rows, so the
            // last column holds one control.
            _maxRows = (int)Math.Ceiling((InfoControls.Count / (double)_columns));

            Location = new Point(x, y);
            // InfoControls[0] supplies the row height, so the list must not be empty. The height
            // is the title font height, plus a 10-pixel gap, plus rows times row height.
            Size = new Size(_columns * (widthName + widthValue), Fonts.Bold.Height + 10 + _maxRows * InfoControls[0].Height);

            Controls.Add(Title = new LorvatixLabel(toolTip, 0, 0, Width, Fonts.Bold, new TranslationObject(title)) { TextAlign = ContentAlignment.MiddleCenter });
            Locate(widthName, widthValue, true);
        }

        #endregion Constructors

        #region Private Methods

        private void Locate(int widthName, int widthValue, bool addControl)
        {
            var col = 0;
            for (var i = 0; i < InfoControls.Count; i++)
            {
                // The column advances once the row index within the current column reaches
                // _maxRows. With 3 rows, index 3 moves to column 1 at row 0, and index 6 moves to
                // column 2 at row 0.
                if (i - col * _maxRows >= _maxRows)
                    col++;

                // x is the column index times the width of one control, and y starts 10 pixels
                // below the title's bottom edge.
                InfoControls[i].Location = new Point(col * (widthName + widthValue), Title.Bottom + 10 + (i - col * _maxRows) * InfoControls[0].Height);
                // Redraw passes false here, since by then the controls are already children of the
                // panel.
                if (addControl)
                    Controls.Add(InfoControls[i]);
            }
        }

        #endregion Private Methods

        #region Public Methods

        public void Redraw(int widthName, int widthValue)
        {
            foreach (var infoControl in InfoControls)
            {
                infoControl.Redraw(widthName, widthValue);
            }

            // Mirrors the constructor's height, dropping the title band when Title is null.
            Size = new Size(_columns * (widthName + widthValue), (Title == null ? 0 : Fonts.Bold.Height + 10) + _maxRows * InfoControls[0].Height);

            if (Title != null)
            {
                Title.Location = new Point(0, 0);
                Title.Size = new Size(Width, Fonts.Bold.Height);
                Title.Font = Fonts.Bold.Font;
            }

            Locate(widthName, widthValue, false);
        }

        public void Reset()
        {
            foreach (var infoControl in InfoControls)
            {
                infoControl.Reset();
            }
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append($"{Title}:");
            foreach (var infoControl in InfoControls)
            {
                // sb always holds at least the title and colon here, so each control starts on its
                // own line, indented three spaces.
                if (sb.Length > 0)
                    sb.AppendLine();
                sb.Append($"   {infoControl}");
            }
            return sb.ToString();
        }

        #endregion Public Methods

        #region IDisposable

        /// <summary>
        /// Children are disposed one by one, then the list is emptied and nulled, and the panel
        /// goes last.
        /// </summary>
        public new void Dispose()
        {
            if (Title != null)
            {
                Title.Dispose();
                Title = null;
            }

            foreach (var infoControl in InfoControls)
            {
                if (infoControl != null)
                    infoControl.Dispose();
            }
            InfoControls.Clear();
            InfoControls = null;
            
            base.Dispose();
        }

        #endregion IDisposable
    }
}
