using System.Windows.Forms;
using MiriRio;
using Xunit;

namespace Tests
{
    public class UiFormTests
    {
        /// <summary>
        /// Types keys into the form through its own key handler.
        /// </summary>
        private class NumericForm : LorvatixNumericInputForm
        {
            public NumericForm(DialogResults.Generic<long> input) : base(null, "Value", input, 1, 10)
            {
            }

            public void Type(params Keys[] keys)
            {
                foreach (var key in keys)
                {
                    Form_KeyDown(new KeyEventArgs(key));
                }
            }
        }

        [Fact]
        public void NumericInputRefusesValueOutsideRange()
        {
            var input = new DialogResults.Generic<long>(0);

            using (var form = new NumericForm(input))
            {
                form.Type(Keys.D1, Keys.D2, Keys.Enter);

                Assert.Equal(DialogResult.None, form.DialogResult);
                Assert.Equal(0, input.Value);

                form.Type(Keys.Back, Keys.Enter);

                Assert.Equal(DialogResult.OK, form.DialogResult);
                Assert.Equal(1, input.Value);
            }
        }

        [Fact]
        public void DialogReturnsThePressedButtonsResult()
        {
            using (var yes = new LorvatixDialogResultForm(null, false, "Continue?", TranslationKeys.General_Yes, TranslationKeys.Empty, true, TranslationKeys.General_No))
            using (var no = new LorvatixDialogResultForm(null, false, "Continue?", TranslationKeys.General_Yes, TranslationKeys.Empty, true, TranslationKeys.General_No))
            {
                yes.Show();
                no.Show();

                yes.ButtonOk.PerformClick();
                no.ButtonCancel.PerformClick();

                Assert.Equal(DialogResult.OK, yes.DialogResult);
                Assert.Equal(DialogResult.Cancel, no.DialogResult);
            }
        }
    }
}
