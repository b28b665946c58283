using System.Collections.Generic;
using System.Windows.Forms;
using MiriRio;

namespace WheelchairBuilder
{
	/// <summary>
	/// Asks for one value (typed or scanned) under a title and a message line. Enter or OK accepts
	/// it into the holder passed in, Escape cancels; the erase button, when shown, empties the box.
	/// </summary>
	[ClassName("InputForm")]
	public class InputForm : LorvatixTitlesSubForm
	{
		private readonly DialogResults.Generic<string> _input;
		private readonly TextBox _textBox;
		private readonly LorvatixButton _buttonOk;
		private readonly LorvatixButton _buttonErase;

		/// <summary>
		/// The value accepted (the starting value until then).
		/// </summary>
		public string Value0LabelText
		{
			get { return _input.Value; }
		}

		public InputForm(Form parent, DialogResults.Generic<string> input, TranslationKeys title, TranslationKeys message, bool eraseButton = true)
			: base(parent, true, new List<string> { title.Translate(), message.Translate() }, true, TranslationKeys.ToolTips_Close, false, Fonts.MinimumWidth)
		{
			_input = input;

			AddControl(_textBox = new TextBox
			{
				Location = new System.Drawing.Point(Space, Offset),
				Width = PanelBody.Width - 2 * Space,
				Font = Fonts.Regular.Font,
				Text = input.Value ?? string.Empty
			});

			Offset = _textBox.Bottom + Space;

			if (eraseButton)
			{
				_buttonErase = AddButton(new TranslationObject(TranslationKeys.Erase), () => _textBox.Text = string.Empty);
			}

			_buttonOk = AddButton(new TranslationObject(TranslationKeys.General_Ok, TranslationKeys.ToolTips_InputReturn), Accept);
		}

		protected override void Form_Shown()
		{
			_textBox.Focus();
		}

		protected override void Form_KeyDown(KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
				case Keys.Enter:
					e.Handled = true;
					e.SuppressKeyPress = true;
					Accept();
					break;
				case Keys.Escape:
					e.Handled = true;
					CloseByUser(DialogResult.Cancel);
					break;
			}
		}

		protected override void Form_Closing()
		{
			_buttonOk.Dispose();
			if (_buttonErase != null)
			{
				_buttonErase.Dispose();
			}

			base.Form_Closing();
		}

		private void Accept()
		{
			_input.Value = _textBox.Text.Trim();

			CloseByUser(DialogResult.OK);
		}
	}
}
