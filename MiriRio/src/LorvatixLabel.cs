/*
 * A Windows Forms label whose text comes from a TranslationObject rather than a plain string.
 * Setting Text or Translation retranslates the text and trims it to the label width, and the
 * global language-change event repeats that. An enabled, underlineable label switches to an
 * underlined copy of its font when the UnderlineIfClickable setting allows it. The tooltip is
 * attached on the first mouse entry and refreshed on later language changes. The Redraw overloads
 * move, resize and refont the label and then retrim its text.
 */
#region Using Directives

using MiriRio.Services.Environment;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

#endregion Using Directives

namespace MiriRio
{
    [ClassName("LorvatixLabel")]
    public class LorvatixLabel : Label, IDisposable
    {
        #region Properties

        /// <summary>
        /// Setting Text wraps the string in a new TranslationObject, so it goes through translation
        /// and trimming. The getter returns the trimmed, translated text held by the base label.
        /// </summary>
        public override string Text
        {
            get { return base.Text; }
            set { Translation = new TranslationObject(value); }
        }

        public TranslationObject Translation
        {
            get { return _translation; }
            // Each assignment redraws the text and tooltip at once by calling the language-change
            // handler directly.
            set
            {
                _translation = value;
                EnvironmentHandlerOnLanguageChangedEvent();
            }
        }

        public Action ClickAction { get; set; }
        public bool Underlineable { get; set; }
        public bool IsEnabled
        {
            get { return _isEnabled; }
            // Enabling shows a hand cursor. The underlined font is used only when the setting,
            // IsEnabled and Underlineable are all true; otherwise the regular font is used.
            set
            {
                _isEnabled = value;
                Cursor = IsEnabled ? Cursors.Hand : Cursors.Default;
                Font = EnvironmentHandler.UserInterfaceSettings.UnderlineIfClickable && IsEnabled && Underlineable ? _underlinedFont : _regularFont;
            }
        }

        #endregion Properties

        #region Fields

        /// <summary>
        /// Set on the first mouse entry; until then, language changes leave the tooltip alone.
        /// </summary>
        private bool _mouseEntered;
        private CustomToolTip _toolTip;
        private LorvatixFont _font;
        private Font _regularFont;
        private Font _underlinedFont;
        private bool _isEnabled;
        private TranslationObject _translation;

        #endregion Fields

        #region Constructors

        public LorvatixLabel(CustomToolTip toolTip, int x, int y, int width, LorvatixFont font, TranslationObject translation, Action action = null)
        {
            _toolTip = toolTip;
            _font = font;

            // A width of 0 means size to content: the measured width of the translated text plus
            // 10 pixels of margin.
            if (width == 0)
                width = TextRenderer.MeasureText(translation.Text.Translate(translation.TextParameters), font.Font).Width + 10;

            Location = new Point(x, y);
            Size = new Size(width, font.Height);

            _regularFont = font.Font;
            // Both fonts are prepared here so that the IsEnabled setter can switch between them.
            _underlinedFont = new Font(font.Font, FontStyle.Underline);
            Font = _regularFont;

            DoubleBuffered = true;
            TextAlign = ContentAlignment.MiddleLeft;
            Padding = new Padding(0, 0, 0, 0);
            BorderStyle = BorderStyle.None;
            ForeColor = LorvatixColors.DefaultForeColor;
            BackColor = LorvatixColors.DefaultBackColor;
            TabStop = false;

            // Assigned after Size and Font because the setter trims the text against the current
            // Font and Width.
            Translation = translation;
            EnvironmentHandler.LanguageChangedEvent += EnvironmentHandlerOnLanguageChangedEvent;
            MouseEnter += LorvatixLabel_MouseEnter;

            // Only a non-null action enables the label; otherwise IsEnabled stays false and
            // OnClick ignores clicks.
            if (action != null)
            {
                IsEnabled = true;
                ClickAction = action;
            }
        }

        #endregion Constructors

        #region Events

        private void LorvatixLabel_MouseEnter(object sender, EventArgs e)
        {
            // The handler removes itself, so the tooltip is set only on the first entry. Later
            // updates come from the language-change handler.
            MouseEnter -= LorvatixLabel_MouseEnter;

            _mouseEntered = true;

            if (_toolTip != null)
                _toolTip.SetToolTip(this, Translation.ToolTip.Translate(Translation.ToolTipParameters),
                    Translation.ForceToolTip);
        }

        private void EnvironmentHandlerOnLanguageChangedEvent()
        {
            // The result goes to base.Text because the overridden Text setter would replace the
            // translation instead.
            base.Text = GeneralMethods.Trim(Translation.Text.Translate(Translation.TextParameters), Font, Width, 5);

            if (_toolTip != null && _mouseEntered)
                _toolTip.SetToolTip(this, Translation.ToolTip.Translate(Translation.ToolTipParameters),
                    Translation.ForceToolTip);
        }

        protected override void OnClick(EventArgs e)
        {
            // Disabled labels and right clicks do nothing. A set ClickAction replaces the normal
            // Click event rather than adding to it.
            if (!IsEnabled || e.IsRightClick())
                return;

            if (ClickAction != null)
                ClickAction.Execute();
            else
                base.OnClick(e);
        }

        #endregion Events

        #region Public Methods

        /// <summary>
        /// The copy is built from this label's tooltip, position, width, font, translation and
        /// action. Underlineable and the colours are not carried over, and IsEnabled follows only
        /// from whether an action is set.
        /// </summary>
        public LorvatixLabel Clone()
        {
            return new LorvatixLabel(_toolTip, Location.X, Location.Y, Width, _font, Translation, ClickAction);
        }

        /// <summary>
        /// Returns the label to an empty, disabled state with default colours, while ClickAction is
        /// kept.
        /// </summary>
        public void Reset()
        {
            Translation = new TranslationObject();
            IsEnabled = false;
            ForeColor = LorvatixColors.DefaultForeColor;
            BackColor = LorvatixColors.DefaultBackColor;
        }

        /// <summary>
        /// Keeps Y and the height, moves X, sets the new width, reapplies the font choice and
        /// retrims the text to that width.
        /// </summary>
        public void Redraw(int x, int width)
        {
            Location = new Point(x, Location.Y);
            Size = new Size(width, Height);
            Font = EnvironmentHandler.UserInterfaceSettings.UnderlineIfClickable && IsEnabled && Underlineable ? _underlinedFont : _regularFont;
            base.Text = GeneralMethods.Trim(Translation.Text.Translate(Translation.TextParameters), Font, Width, 5);
        }

        public void Redraw(int x, int y, int width, LorvatixFont font)
        {
            Redraw(x, y, width, font.Height, font.Font);
        }

        public void Redraw(int x, int y, int width, int height, Font font)
        {
            // A width of 0 measures the current displayed Text, which is already trimmed, plus 10
            // pixels.
            if (width == 0)
                width = TextRenderer.MeasureText(Text, font).Width + 10;

            Location = new Point(x, y);
            Size = new Size(width, height);
            _regularFont = font;
            // A new underlined font is made from the given font on each call.
            _underlinedFont = new Font(font, FontStyle.Underline);
            Font = EnvironmentHandler.UserInterfaceSettings.UnderlineIfClickable && IsEnabled && Underlineable ? _underlinedFont : _regularFont;
            base.Text = GeneralMethods.Trim(Translation.Text.Translate(Translation.TextParameters), Font, Width, 5);
        }

        public void Redraw(int width, LorvatixFont font)
        {
            if (width == 0)
                width = TextRenderer.MeasureText(Text, font.Font).Width + 10;

            Size = new Size(width, font.Height);
            _regularFont = font.Font;
            _underlinedFont = new Font(font.Font, FontStyle.Underline);
            Font = EnvironmentHandler.UserInterfaceSettings.UnderlineIfClickable && IsEnabled && Underlineable ? _underlinedFont : _regularFont;
            base.Text = GeneralMethods.Trim(Translation.Text.Translate(Translation.TextParameters), Font, Width, 5);
        }

        /// <summary>
        /// Translates into Cultures.en whatever the current language is.
        /// </summary>
        public override string ToString()
        {
            return Translation.Text.Translate(Cultures.en, Translation.TextParameters);
        }

        #endregion Public Methods

        #region IDisposable

        /// <summary>
        /// Clears this control's tooltip text before dropping the reference. The language-change
        /// unsubscribe happens in Dispose(bool), which base.Dispose reaches.
        /// </summary>
        public new void Dispose()
        {
            MouseEnter -= LorvatixLabel_MouseEnter;

            _translation = null;

            if (_toolTip != null)
            {
                _toolTip.SetToolTip(this, String.Empty, false);
                _toolTip = null;
            }

            ClickAction = null;

            PerformLayout();
            base.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            // The static LanguageChangedEvent is unsubscribed only on explicit disposal; while
            // subscribed, the event keeps this label reachable.
            if (disposing)
                EnvironmentHandler.LanguageChangedEvent -= EnvironmentHandlerOnLanguageChangedEvent;

            base.Dispose(disposing);
        }

        #endregion IDisposable
    }
}
