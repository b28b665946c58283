/*
 * Shows one name/value pair as a panel: a bold name label, a regular value label to its right and
 * a one-pixel line under both. The value starts with an empty translation and is filled later by
 * callers through LabelValue. Reset clears it again, and Redraw re-lays all three children for new
 * column widths. Passing an action sets it as the value's click action and allows underlining.
 */
#region Using Directives

using System;
using System.Drawing;
using System.Windows.Forms;

#endregion Using Directives

namespace MiriRio
{
    [ClassName("LorvatixInfoControl")]
    public class LorvatixInfoControl : LorvatixPanel, IDisposable
    {
        #region Properties

        public LorvatixLabel LabelName { get; private set; }
        public LorvatixLabel LabelValue { get; private set; }

        #endregion Properties

        #region Fields

        private LorvatixLine _labelSeparator;

        #endregion Fields

        #region Constructors

        public LorvatixInfoControl(CustomToolTip toolTip, int x, int y, int widthName, int widthValue, string key, Action action = null)
        {
            Location = new Point(x, y);
            // The height is the bold font height plus one pixel for the separator, so a 20-pixel
            // font gives a 21-pixel panel. The widths add up, so 120 and 200 give 320.
            Size = new Size(widthName + widthValue, Fonts.Bold.Height + 1);

            Controls.Add(LabelName = new LorvatixLabel(toolTip, 0, 0, widthName, Fonts.Bold, new TranslationObject(key)));
            Controls.Add(LabelValue = new LorvatixLabel(toolTip, widthName, 0, widthValue, Fonts.Regular, new TranslationObject()));
            // The separator sits at y = LabelName.Height, directly below both labels, and spans
            // both columns.
            Controls.Add(_labelSeparator = new LorvatixLine(0, LabelName.Height, widthName + widthValue, 1));

            // Underlineable only allows underlining; the label draws it only when it is also
            // enabled and the UnderlineIfClickable setting is on.
            if (action != null)
            {
                LabelValue.ClickAction = action;
                LabelValue.Underlineable = true;
            }
        }

        /// <summary>
        /// Same layout as the string-key constructor, with the name taken from a TranslationKeys
        /// value.
        /// </summary>
        public LorvatixInfoControl(CustomToolTip toolTip, int x, int y, int widthName, int widthValue, TranslationKeys key, Action action = null)
        {
            Location = new Point(x, y);
            Size = new Size(widthName + widthValue, Fonts.Bold.Height + 1);

            Controls.Add(LabelName = new LorvatixLabel(toolTip, 0, 0, widthName, Fonts.Bold, new TranslationObject(key)));
            Controls.Add(LabelValue = new LorvatixLabel(toolTip, widthName, 0, widthValue, Fonts.Regular, new TranslationObject()));
            Controls.Add(_labelSeparator = new LorvatixLine(0, LabelName.Height, widthName + widthValue, 1));

            if (action != null)
            {
                LabelValue.ClickAction = action;
                LabelValue.Underlineable = true;
            }
        }

        #endregion Constructors

        #region Public Methods

        public void Redraw(int widthName, int widthValue)
        {
            Size = new Size(widthName + widthValue, Fonts.Bold.Height + 1);
            LabelName.Redraw(0, 0, widthName, Fonts.Bold);
            // The value label takes LabelName.Height as its height, so both labels keep the same
            // height after a font change.
            LabelValue.Redraw(widthName, 0, widthValue, LabelName.Height, Fonts.Regular.Font);
            _labelSeparator.Redraw(0, LabelName.Height, widthName + widthValue, 1);
        }

        /// <summary>
        /// With the default Empty key the name is kept and only the value is cleared. Clearing the
        /// value also disables its hand cursor and underline.
        /// </summary>
        public void Reset(TranslationKeys name = TranslationKeys.Empty)
        {
            if (name.IsNotNullOrEmpty())
                LabelName.Translation = new TranslationObject(name);

            LabelValue.Reset();
        }

        public override string ToString()
        {
            // Both labels render through LorvatixLabel.ToString, which translates into English,
            // giving text such as "Name: Value".
            return $"{LabelName}: {LabelValue}";
        }

        #endregion Public Methods

        #region IDisposable

        /// <summary>
        /// Each child is disposed and its reference cleared before the panel itself. The null
        /// checks let a second call skip the children.
        /// </summary>
        public new void Dispose()
        {
            if (LabelName != null)
            {
                LabelName.Dispose();
                LabelName = null;
            }

            if (LabelValue != null)
            {
                LabelValue.Dispose();
                LabelValue = null;
            }

            if (_labelSeparator != null)
            {
                _labelSeparator.Dispose();
                _labelSeparator = null;
            }

            base.Dispose();
        }

        #endregion IDisposable
    }
}
