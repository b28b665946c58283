#region Using Directives

using System.Drawing;
using System.Windows.Forms;

#endregion Using Directives

namespace MiriRio
{
    /// <summary>
    /// A multi-line text box with a vertical scroll bar, in the small regular font. Unless it is
    /// editable it is read-only; its text can still be selected and copied.
    /// </summary>
    [ClassName("LorvatixTextBox")]
    public class LorvatixTextBox : TextBox
    {
        #region Constructors

        /// <summary>
        /// A title other than Empty is the first line of the text.
        /// </summary>
        public LorvatixTextBox(int x, int y, int width, int height, TranslationKeys title, bool editable)
        {
            Multiline = true;
            WordWrap = true;
            ScrollBars = ScrollBars.Vertical;
            ReadOnly = !editable;
            BorderStyle = BorderStyle.FixedSingle;
            Font = Fonts.RegularSmall.Font;
            ForeColor = LorvatixColors.DefaultForeColor;
            BackColor = LorvatixColors.DefaultBackColor;

            if (title.IsNotNullOrEmpty())
                Text = title.Translate() + "\r\n";

            Redraw(x, y, new Size(width, height));
        }

        #endregion Constructors

        #region Public Methods

        public void Redraw(int x, int y, Size size)
        {
            Location = new Point(x, y);
            Size = size;
        }

        #endregion Public Methods
    }
}
