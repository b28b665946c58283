using System.Drawing;

namespace MiriRio
{
    /// <summary>
    /// The one font set of the user interface. SetLarge, SetMedium, SetSmall and SetExtraSmall
    /// replace every font at once; controls made before a change keep their font until they are
    /// redrawn with the new one.
    /// </summary>
    [ClassName("Fonts")]
    public static class Fonts
    {
        #region Properties

        public static LorvatixFont Regular { get; private set; }
        public static LorvatixFont Bold { get; private set; }
        public static LorvatixFont RegularSmall { get; private set; }
        public static LorvatixFont BoldSmall { get; private set; }
        public static LorvatixFont RegularExtraSmall { get; private set; }
        public static LorvatixFont BoldExtraSmall { get; private set; }
        public static LorvatixFont ButtonRegular { get; private set; }
        public static LorvatixFont ButtonBold { get; private set; }
        /// <summary>
        /// A low button (tab buttons of nested tab controls) with the small regular font.
        /// </summary>
        public static LorvatixFont ButtonLowRegularSmall { get; private set; }

        /// <summary>
        /// The narrowest a sub form may be; it grows with the font size.
        /// </summary>
        public static int MinimumWidth { get; private set; }

        #endregion Properties

        #region Constructors

        static Fonts()
        {
            SetSmall();
        }

        #endregion Constructors

        #region Public Methods

        public static void SetLarge()
        {
            Set(12f, 450);
        }

        public static void SetMedium()
        {
            Set(11f, 400);
        }

        public static void SetSmall()
        {
            Set(10f, 350);
        }

        public static void SetExtraSmall()
        {
            Set(9f, 300);
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Small fonts are 2 points under the base size and extra small ones 3; labels get 6
        /// pixels of padding, buttons 20 and low buttons 10.
        /// </summary>
        private static void Set(float size, int minimumWidth)
        {
            Regular = new LorvatixFont(size, FontStyle.Regular, 6);
            Bold = new LorvatixFont(size, FontStyle.Bold, 6);
            RegularSmall = new LorvatixFont(size - 2, FontStyle.Regular, 6);
            BoldSmall = new LorvatixFont(size - 2, FontStyle.Bold, 6);
            RegularExtraSmall = new LorvatixFont(size - 3, FontStyle.Regular, 6);
            BoldExtraSmall = new LorvatixFont(size - 3, FontStyle.Bold, 6);
            ButtonRegular = new LorvatixFont(size, FontStyle.Regular, 20);
            ButtonBold = new LorvatixFont(size, FontStyle.Bold, 20);
            ButtonLowRegularSmall = new LorvatixFont(size - 2, FontStyle.Regular, 10);
            MinimumWidth = minimumWidth;
        }

        #endregion Private Methods
    }
}
