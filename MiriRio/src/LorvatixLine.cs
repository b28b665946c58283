#region Using Directives

using System.Drawing;
using System.Windows.Forms;

#endregion Using Directives

namespace MiriRio
{
    /// <summary>
    /// A filled rectangle in the foreground colour, used as a separator line; a height (or width)
    /// of 1 gives a one-pixel line.
    /// </summary>
    [ClassName("LorvatixLine")]
    public class LorvatixLine : Control
    {
        #region Constructors

        public LorvatixLine(int x, int y, int width, int height)
        {
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            BackColor = LorvatixColors.DefaultForeColor;
            Redraw(x, y, width, height);
        }

        #endregion Constructors

        #region Public Methods

        public void Redraw(int x, int y, int width, int height)
        {
            Location = new Point(x, y);
            Size = new Size(width, height);
        }

        #endregion Public Methods
    }
}
