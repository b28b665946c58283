#region Using Directives

using System.Windows.Forms;

#endregion Using Directives

namespace MiriRio
{
    /// <summary>
    /// The base panel of the user interface: double buffered, so children do not flicker while
    /// it is redrawn, and in the default colours.
    /// </summary>
    [ClassName("LorvatixPanel")]
    public class LorvatixPanel : Panel
    {
        #region Constructors

        public LorvatixPanel()
        {
            DoubleBuffered = true;
            BackColor = LorvatixColors.DefaultBackColor;
            ForeColor = LorvatixColors.DefaultForeColor;
            TabStop = false;
        }

        #endregion Constructors
    }
}
