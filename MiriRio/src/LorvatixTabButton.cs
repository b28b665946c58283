#region Using Directives

using System.Windows.Forms;

#endregion Using Directives

namespace MiriRio
{
    /// <summary>
    /// One tab of a LorvatixTabControl: the button and the panel it shows. Activating a tab
    /// shows its panel and deactivates the other tabs of the same control; a click activates it
    /// when it is enabled.
    /// </summary>
    [ClassName("LorvatixTabButton")]
    public class LorvatixTabButton : LorvatixButton
    {
        #region Properties

        public Panel Panel { get; private set; }

        /// <summary>
        /// Cuts text that does not fit to end in "..."; Text keeps the whole translation.
        /// </summary>
        public bool TrimText
        {
            get { return _trimText; }
            set
            {
                _trimText = value;
                Invalidate();
            }
        }

        public override bool IsActive
        {
            get { return base.IsActive; }
            set
            {
                base.IsActive = value;

                // The base constructor sets IsActive before the panel is known.
                if (Panel != null)
                {
                    Panel.Visible = value;
                    if (value)
                        Panel.BringToFront();
                }

                if (value && TabControl != null)
                    TabControl.DeactivateOthers(this);
            }
        }

        /// <summary>
        /// The control the tab was added to; null until then.
        /// </summary>
        internal LorvatixTabControl TabControl { get; set; }

        /// <summary>
        /// Trimmed with the library's Trim, leaving a margin of 10 pixels.
        /// </summary>
        protected override string DisplayedText
        {
            get { return TrimText ? GeneralMethods.Trim(Text, Font, Width, 10) : Text; }
        }

        protected override TextFormatFlags TextFormat
        {
            get
            {
                return TrimText
                    ? TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix
                    : base.TextFormat;
            }
        }

        #endregion Properties

        #region Fields

        private bool _trimText;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Position and width are set by the tab control the tab is added to.
        /// </summary>
        public LorvatixTabButton(CustomToolTip toolTip, Panel panel, LorvatixFont font, TranslationObject translation, bool isEnabled = false, bool isActive = false)
            : base(toolTip, 0, 0, 0, font, translation, null, isEnabled, isActive)
        {
            Panel = panel;
            Panel.Visible = isActive;

            ClickAction = args => IsActive = true;
        }

        #endregion Constructors
    }
}
