/*
 * Builds a check box out of three child controls: an icon box, a 10-pixel spacer label and a text
 * label. When the control can be checked, a click on any of the three toggles its state. The
 * Checked setter is the main path for changes: it respects CanCheck and CanUncheck, swaps the icon
 * through SetImage and runs the hook delegates in a set order. SilentUncheck is a side path that a
 * group uses to clear the box without raising CheckedChangedAction. Redraw re-lays out the
 * children for a new font, and Dispose releases the hooks and the children.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MiriRio
{
    [ClassName("LorvatixCheckBox")]
    public class LorvatixCheckBox : LorvatixPanel, IDisposable
    {
        #region Properties
        private bool _useToggleIcons;
        private bool _checked;

        public LorvatixPictureBox Box { get; private set; }
        public LorvatixLabel LabelSeparator { get; private set; }
        public LorvatixLabel Label { get; private set; }

        /// <summary>
        /// Optional hooks run by the Checked setter and SilentUncheck; PreCheckedAction runs while
        /// the box is still unchecked, which lets a group clear the other boxes first.
        /// </summary>
        public Action UncheckedAction, PreCheckedAction, CheckedAction;
        public Action<bool> CheckedChangedAction;
        #endregion

        #region Constructor
        public LorvatixCheckBox(CustomToolTip toolTip, int x, int y, LorvatixFont font, TranslationObject translation, bool useToggleIcons = false, bool canCheck = true, bool canUncheck = true)
            : this(toolTip, x, y, 0, font, translation, useToggleIcons, canCheck, canUncheck)
        {
        }

        public LorvatixCheckBox(CustomToolTip toolTip, int x, int y, int width, LorvatixFont font, TranslationObject translation, bool useToggleIcons = false, bool canCheck = true, bool canUncheck = true)
        {
            _useToggleIcons = useToggleIcons;
            CanCheck = canCheck;
            CanUncheck = canUncheck;

            Location = new System.Drawing.Point(x, y);
            TabStop = false;

            // Toggle icons are twice as wide as they are tall, while plain check boxes are square
            // at the font height; a height of 16 gives 32 or 16 pixels.
            int boxWidth = _useToggleIcons ? font.Height * 2 : font.Height;

            Controls.Add(Box = new LorvatixPictureBox(toolTip, "CheckBox", translation, 0, 0, boxWidth, font.Height, canCheck, false)
            {
                BackColor = LorvatixColors.DefaultBackColor,
                BackgroundImage = canCheck ? (_useToggleIcons ? Bitmaps.ToggleOff : Bitmaps.CheckboxUnchecked) : Bitmaps.CheckboxUncheckable
            });
            
            // Click handlers are wired only when the box is checkable, so a non-checkable box
            // ignores clicks on all three children.
            if(canCheck)
                Box.ClickAction = new Action(ClickEvent);

            // The spacer gets only the tooltip parts of the translation, so it shows the same
            // tooltip as the label but no text.
            Controls.Add(LabelSeparator = new LorvatixLabel(toolTip, boxWidth, 0, 10, font, new TranslationObject() { ToolTip = translation.ToolTip, ForceToolTip = translation.ForceToolTip }) { IsEnabled = canCheck});

            if (canCheck)
                LabelSeparator.ClickAction = new Action(ClickEvent);

            // A width of 0 is passed through as 0; otherwise the label fills what is left after
            // the box and spacer, e.g. 200 - 16 - 10 = 174.
            Controls.Add(Label = new LorvatixLabel(toolTip, LabelSeparator.Right, 0, width == 0 ? width : width - boxWidth - 10, font, translation) { IsEnabled = canCheck });

            if (canCheck)
                Label.ClickAction = new Action(ClickEvent);

            // The panel spans from the box's left edge to the label's right edge and is as tall as
            // the label.
            Size = new System.Drawing.Size(Label.Right - Box.Left, Label.Height);
        }
        #endregion
        #region Events
        public void ClickEvent()
        {
            Checked = !Checked;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Clears the state without checking CanUncheck and without raising CheckedChangedAction;
        /// unlike the setter, it runs UncheckedAction before the icon is redrawn.
        /// </summary>
        public void SilentUncheck()
        {
            if (_checked)
            {
                _checked = false;
                UncheckedAction.Execute();
                SetImage();
            }
        }

        /// <summary>
        /// Picks the icon from CanCheck, the icon style and Checked; a non-checkable box shows the
        /// uncheckable image whatever its state.
        /// </summary>
        private void SetImage()
        {
            if (!CanCheck)
            {
                Box.BackgroundImage = (Image)Bitmaps.CheckboxUncheckable;
                return;
            }

            Box.BackgroundImage = (Image)(
                _useToggleIcons
                    ? (Checked ? Bitmaps.ToggleOn : Bitmaps.ToggleOff)
                    : (Checked ? Bitmaps.CheckboxChecked : Bitmaps.CheckboxUnchecked)
            );
        }

        /// <summary>
        /// Position within a group; LorvatixCheckBoxGroup assigns it and compares it to tell the
        /// other boxes apart.
        /// </summary>
        public int Index { get; set; }
        public bool CanUncheck { get; set; }
        public bool CanCheck { get; set; }
        public bool Checked
        {
            get { return _checked; }
            set
            {
                if(value)
                {
                    // Checking happens only from the unchecked state and only if CanCheck is set;
                    // the order is PreCheckedAction, then state, icon, CheckedAction and
                    // CheckedChangedAction(true).
                    if(!_checked && CanCheck)
                    {
                        PreCheckedAction.Execute();
                        _checked = true;
                        SetImage();
                        CheckedAction.Execute();
                        CheckedChangedAction.Execute(true);
                    }
                }
                else
                {
                    // With CanUncheck false, clicking a checked box does nothing, which lets a
                    // single-select group keep one box selected.
                    if(_checked && CanUncheck)
                    {
                        _checked = false;
                        SetImage();
                        UncheckedAction.Execute();
                        CheckedChangedAction.Execute(false);
                    }
                }
            }
        }

        public void Redraw(LorvatixFont font, int width)
        {
            int boxWidth = _useToggleIcons ? font.Height * 2 : font.Height;
            
            Box.Size = new Size(boxWidth, font.Height);
            LabelSeparator.Location = new System.Drawing.Point(boxWidth, 0);
            LabelSeparator.Size = new Size(LabelSeparator.Width, font.Height);
            Label.Font = font.Font;
            Label.Location = new Point(LabelSeparator.Right, 0);
            // With width 0 the label is sized to its measured text plus 10 pixels; otherwise it
            // uses the same arithmetic as the constructor.
            Label.Size = new Size(width == 0 ? TextRenderer.MeasureText(Label.Text, font.Font).Width + 10 : width - boxWidth - 10, font.Height);

            Size = new Size(Label.Right - Box.Left, Label.Height);
        }
        #endregion


        public override string ToString()
        {
            return string.Format("{0} {1}", Label.Text, Checked ? "(checked)" : "(unchecked)");
        }

        /// <summary>
        /// Hides the base Dispose; it clears the hooks so that captured closures are released, then
        /// disposes and nulls each child before the panel itself.
        /// </summary>
        public new void Dispose()
        {
            CheckedChangedAction = null;
            UncheckedAction = null;
            PreCheckedAction = null;
            CheckedAction = null;

            if (Box != null)
            {
                Box.Dispose();
                Box = null;
            }

            if (LabelSeparator != null)
            {
                LabelSeparator.Dispose();
                LabelSeparator = null;
            }

            if (Label != null)
            {
                Label.Dispose();
                Label = null;
            }
            base.Dispose();
        }
    }
}
