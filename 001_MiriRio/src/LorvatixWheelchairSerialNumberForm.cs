namespace MiriRio
{
    [ClassName(nameof(LorvatixWheelchairSerialNumberForm))]
    public class LorvatixWheelchairSerialNumberForm : AbstractInputForm
    {
        public LorvatixWheelchairSerialNumberForm(System.Windows.Forms.Form parent, DialogResults.Generic<long> input, bool close)
            : base(parent, true, new System.Collections.Generic.List<string> { TranslationKeys.ToolTips_Labels_WheelchairSerialNumber.Translate() }, input, close)
        {
        }

        /// <summary>
        /// Shows the entered serial number unchanged in the value label.
        /// </summary>
        protected override void SetLabelValue()
        {
            LabelValue.Text = Input;
        }

        protected override void ButtonExtraAction()
        {
        }
    }
}
