#region Using Directives

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

#endregion Using Directives

namespace MiriRio
{
    /// <summary>
    /// A flat button whose text comes from a TranslationObject and is retranslated when the
    /// language changes. The button stays Enabled for Windows, so its tool tip still shows;
    /// IsEnabled decides whether a click runs ClickAction and greys the text. An active button
    /// is drawn in inverted colours.
    /// </summary>
    [ClassName("LorvatixButton")]
    public class LorvatixButton : Button
    {
        #region Properties

        public override string Text
        {
            get { return base.Text; }
            // As on LorvatixLabel, text given directly is wrapped into a translation object.
            set { Translation = new TranslationObject(value); }
        }

        public TranslationObject Translation
        {
            get { return _translation; }
            set
            {
                _translation = value;
                EnvironmentHandlerOnLanguageChangedEvent();
            }
        }

        /// <summary>
        /// Gets the dropped files from LorvatixDragDropButton; a click passes an empty list.
        /// </summary>
        public Action<List<string>> ClickAction { get; set; }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                _isEnabled = value;
                Cursor = _isEnabled ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }

        public virtual bool IsActive
        {
            get { return _isActive; }
            set
            {
                _isActive = value;
                Invalidate();
            }
        }

        /// <summary>
        /// The text drawn on the button; Text itself is always the whole translation.
        /// </summary>
        protected virtual string DisplayedText
        {
            get { return Text; }
        }

        /// <summary>
        /// How the text is laid out in the button: centred, wrapped onto more lines if needed.
        /// </summary>
        protected virtual TextFormatFlags TextFormat
        {
            get { return TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix; }
        }

        #endregion Properties

        #region Fields

        private CustomToolTip _toolTip;
        private TranslationObject _translation;
        private bool _isEnabled;
        private bool _isActive;

        #endregion Fields

        #region Constructors

        public LorvatixButton(CustomToolTip toolTip, int x, int y, int width, LorvatixFont font, TranslationObject translation, Action<List<string>> clickAction = null, bool isEnabled = true, bool isActive = false)
        {
            _toolTip = toolTip;

            FlatStyle = FlatStyle.Flat;
            Font = font.Font;
            ForeColor = LorvatixColors.DefaultForeColor;
            BackColor = LorvatixColors.DefaultBackColor;
            TabStop = false;

            // A width of 0 means size to the translated text, plus 20 pixels of padding.
            if (width == 0)
                width = TextRenderer.MeasureText(translation.Text.Translate(translation.TextParameters), font.Font).Width + 20;

            Location = new Point(x, y);
            Size = new Size(width, font.Height);

            ClickAction = clickAction;
            IsEnabled = isEnabled;
            IsActive = isActive;
            Translation = translation;

            EnvironmentHandler.LanguageChangedEvent += EnvironmentHandlerOnLanguageChangedEvent;
        }

        #endregion Constructors

        #region Events

        private void EnvironmentHandlerOnLanguageChangedEvent()
        {
            base.Text = Translation.Text.Translate(Translation.TextParameters);

            if (_toolTip != null)
                _toolTip.SetToolTip(this, Translation.ToolTip.Translate(Translation.ToolTipParameters), Translation.ForceToolTip);

            Invalidate();
        }

        protected override void OnClick(EventArgs e)
        {
            if (!IsEnabled || e.IsRightClick())
                return;

            if (ClickAction != null)
                ClickAction.Execute(new List<string>());
            else
                base.OnClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var backColor = IsActive ? LorvatixColors.DefaultForeColor : BackColor;
            var foreColor = !IsEnabled ? LorvatixColors.Grey : IsActive ? LorvatixColors.DefaultBackColor : ForeColor;

            e.Graphics.Clear(backColor);
            using (var pen = new Pen(LorvatixColors.DefaultForeColor))
            {
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
            TextRenderer.DrawText(e.Graphics, DisplayedText, Font, new Rectangle(2, 0, Width - 4, Height), foreColor, TextFormat);
        }

        #endregion Events

        #region Public Methods

        public void Redraw(int x, int width)
        {
            Location = new Point(x, Location.Y);
            Size = new Size(width, Height);
        }

        public void Redraw(int width, LorvatixFont font)
        {
            Font = font.Font;
            Size = new Size(width, font.Height);
        }

        public override string ToString()
        {
            return Translation.Text.Translate(Cultures.en, Translation.TextParameters);
        }

        #endregion Public Methods

        #region IDisposable

        /// <summary>
        /// Also runs when the parent disposes its children, so the language event never keeps a
        /// disposed button alive.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                EnvironmentHandler.LanguageChangedEvent -= EnvironmentHandlerOnLanguageChangedEvent;

                if (_toolTip != null)
                {
                    _toolTip.SetToolTip(this, String.Empty, false);
                    _toolTip = null;
                }

                ClickAction = null;
            }
            base.Dispose(disposing);
        }

        #endregion IDisposable
    }
}
