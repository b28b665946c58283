namespace MiriRio
{
    [ClassName(nameof(LorvatixWheelchairSerialNumberForm))]
    public class LorvatixWheelchairSerialNumberForm : AbstractInputForm
    {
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
