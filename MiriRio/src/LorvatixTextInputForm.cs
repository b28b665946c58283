#region Using

using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

#endregion

namespace MiriRio
{
	/// <summary>
	/// Asks for a line of text, typed or scanned; Enter or the OK button accepts it into the holder
	/// passed in, Escape cancels.
	/// </summary>
	[ClassName("LorvatixTextInputForm")]
	public class LorvatixTextInputForm : LorvatixTitlesSubForm
	{
		#region Private fields

		private readonly DialogResults.Generic<string> _input;
		private TextBox _textBox;

		#endregion

		#region Protected properties

		/// <summary>
		/// The box the text is typed or scanned into.
		/// </summary>
		protected TextBox InputTextBox
		{
			get { return _textBox; }
		}

		#endregion

		#region Constructors

		/// <param name="input">Holds the starting text and gets the accepted one.</param>
		/// <param name="close">Shows the close button.</param>
		public LorvatixTextInputForm(Form parent, List<TranslationKeys> titles, DialogResults.Generic<string> input, bool close)
			: base(parent, true, titles.Select(t => t.Translate()).ToList(), close, TranslationKeys.ToolTips_Close, false, Fonts.MinimumWidth)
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

			AddButton(new TranslationObject(TranslationKeys.General_Ok, TranslationKeys.ToolTips_InputReturn), Accept);
		}

		#endregion

		#region Protected methods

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

		#endregion

		#region Private methods

		private void Accept()
		{
			_input.Value = _textBox.Text;

			CloseByUser(DialogResult.OK);
		}

		#endregion
	}
}
