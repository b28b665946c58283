namespace MiriRio
{
    /// <summary>
    /// Asks for a wheelchair serial number; OK refuses one the global settings do not know
    /// (GlobalSettings.IsValidSerialNumber) unless any number is allowed.
    /// </summary>
    [ClassName(nameof(LorvatixWheelchairSerialNumberForm))]
    public class LorvatixWheelchairSerialNumberForm : AbstractInputForm
    {
        private readonly bool _anyNumber;

        /// <param name="anyNumber">Accepts any number (the callers allow it on development PCs).</param>
        public LorvatixWheelchairSerialNumberForm(System.Windows.Forms.Form parent, DialogResults.Generic<long> input, bool anyNumber)
            : base(parent, true, new System.Collections.Generic.List<string> { TranslationKeys.ToolTips_Labels_WheelchairSerialNumber.Translate() }, input, true)
        {
            _anyNumber = anyNumber;
        }

        /// <summary>
        /// Shows the entered serial number unchanged in the value label.
        /// </summary>
        protected override void SetLabelValue()
        {
            LabelValue.Text = Input;
        }

        protected override bool IsValid(string input, out long value)
        {
            return long.TryParse(input, out value) && (_anyNumber || EnvironmentHandler.GlobalSettings.IsValidSerialNumber(value));
        }

        protected override void ButtonExtraAction()
        {
        }
    }
}
