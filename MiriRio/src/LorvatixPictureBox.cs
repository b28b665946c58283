#region Using Directives

using System;
using System.Drawing;
using System.Windows.Forms;

#endregion Using Directives

namespace MiriRio
{
    /// <summary>
    /// An image (its BackgroundImage, zoomed to fit) with the tool tip of a translation. When
    /// enabled it shows the hand cursor and a left click runs ClickAction; when active it is
    /// shown on the foreground colour.
    /// </summary>
    [ClassName("LorvatixPictureBox")]
    public class LorvatixPictureBox : PictureBox
    {
        #region Properties

        public Action ClickAction { get; set; }

        public TranslationObject Translation
        {
            get { return _translation; }
            set
            {
                _translation = value;
                SetToolTip();
            }
        }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                _isEnabled = value;
                Cursor = _isEnabled ? Cursors.Hand : Cursors.Default;
            }
        }

        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                _isActive = value;
                BackColor = _isActive ? LorvatixColors.DefaultForeColor : LorvatixColors.DefaultBackColor;
            }
        }

        #endregion Properties

        #region Fields

        private CustomToolTip _toolTip;
        private TranslationObject _translation;
        private bool _isEnabled;
        private bool _isActive;

        #endregion Fields

        #region Constructors

        public LorvatixPictureBox(CustomToolTip toolTip, string name, TranslationObject translation, int x, int y, int width, int height, bool isEnabled, bool isActive)
        {
            _toolTip = toolTip;

            Name = name;
            Location = new Point(x, y);
            Size = new Size(width, height);
            BackgroundImageLayout = ImageLayout.Zoom;
            TabStop = false;

            IsEnabled = isEnabled;
            IsActive = isActive;
            Translation = translation;

            EnvironmentHandler.LanguageChangedEvent += SetToolTip;
        }

        #endregion Constructors

        #region Events

        private void SetToolTip()
        {
            if (_toolTip != null && _translation != null)
                _toolTip.SetToolTip(this, _translation.ToolTip.Translate(_translation.ToolTipParameters), _translation.ForceToolTip);
        }

        protected override void OnClick(EventArgs e)
        {
            // As with the labels, a right-click or a click while not enabled does nothing.
            if (!IsEnabled || e.IsRightClick())
                return;

            if (ClickAction != null)
                ClickAction.Execute();
            else
                base.OnClick(e);
        }

        #endregion Events

        #region IDisposable

        /// <summary>
        /// Also runs when the parent disposes its children, so the language event never keeps a
        /// disposed picture box alive.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                EnvironmentHandler.LanguageChangedEvent -= SetToolTip;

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
