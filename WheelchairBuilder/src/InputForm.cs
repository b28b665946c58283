using System.Collections.Generic;
using System.Windows.Forms;
using MiriRio;

namespace WheelchairBuilder
{
	/// <summary>
	/// Asks for one value (typed or scanned) under a title and a message line, as the library's text
	/// input does; the erase button, when shown, empties the box.
	/// </summary>
	[ClassName("InputForm")]
	public class InputForm : LorvatixTextInputForm
	{
		private readonly DialogResults.Generic<string> _input;

		/// <summary>
		/// The value accepted (the starting value until then), without surrounding spaces.
		/// </summary>
		public string Value0LabelText
		{
			get { return _input.Value.Trim(); }
		}

		public InputForm(Form parent, DialogResults.Generic<string> input, TranslationKeys title, TranslationKeys message, bool eraseButton = true)
			: base(parent, new List<TranslationKeys> { title, message }, input, true)
		{
			_input = input;

			if (eraseButton)
			{
				AddButton(new TranslationObject(TranslationKeys.Erase), () => InputTextBox.Text = string.Empty);
			}
		}
	}
}
