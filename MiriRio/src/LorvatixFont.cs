using System.Drawing;

namespace MiriRio
{
    /// <summary>
    /// A font together with the height of the control that shows it: labels, check boxes and
    /// buttons take Height as their own height.
    /// </summary>
    [ClassName("LorvatixFont")]
    public class LorvatixFont
    {
        #region Properties

        public Font Font { get; private set; }
        public int Height { get; private set; }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// The height is the font's line height plus the padding, so a control keeps the same
        /// margin above and below its text at every font size.
        /// </summary>
        public LorvatixFont(float size, FontStyle style, int padding)
        {
            Font = new Font(FontFamily.GenericSansSerif, size, style);
            Height = Font.Height + padding;
        }

        #endregion Constructors

        public override string ToString()
        {
            return string.Format("{0} {1}pt {2} ({3}px)", Font.Name, Font.SizeInPoints, Font.Style, Height);
        }
    }
}
