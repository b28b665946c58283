using System.Drawing;

namespace MiriRio
{
    /// <summary>
    /// The colours of the user interface. Green, Red, Yellow, Orange and LightGreen are status
    /// backgrounds behind dark text, so they are kept light enough to read on.
    /// </summary>
    [ClassName("LorvatixColors")]
    public static class LorvatixColors
    {
        public static readonly Color DefaultBackColor = Color.White;
        public static readonly Color DefaultForeColor = Color.FromArgb(54, 69, 79);
        public static readonly Color Green = Color.FromArgb(110, 200, 110);
        public static readonly Color LightGreen = Color.FromArgb(190, 235, 190);
        public static readonly Color Red = Color.FromArgb(240, 100, 100);
        public static readonly Color Yellow = Color.FromArgb(255, 220, 90);
        public static readonly Color Orange = Color.FromArgb(255, 170, 70);
        /// <summary>
        /// Text of a control that is not enabled, and the grid lines between table cells.
        /// </summary>
        public static readonly Color Grey = Color.FromArgb(160, 160, 160);
    }

    /// <summary>
    /// Brushes for drawing by hand (the switchbox picture); the status colours match
    /// LorvatixColors.
    /// </summary>
    [ClassName("LorvatixBrushes")]
    public static class LorvatixBrushes
    {
        public static readonly Brush Black = new SolidBrush(Color.Black);
        public static readonly Brush DarkBlue = new SolidBrush(Color.DarkBlue);
        public static readonly Brush DarkGrey = new SolidBrush(Color.DimGray);
        public static readonly Brush Green = new SolidBrush(LorvatixColors.Green);
        public static readonly Brush Red = new SolidBrush(LorvatixColors.Red);
        public static readonly Brush White = new SolidBrush(Color.White);
        public static readonly Brush Yellow = new SolidBrush(LorvatixColors.Yellow);
    }

    [ClassName("LorvatixPens")]
    public static class LorvatixPens
    {
        public static readonly Pen Black = new Pen(Color.Black);
    }
}
