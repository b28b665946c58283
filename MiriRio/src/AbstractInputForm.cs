#region Using

using System;
using System.Collections.Generic;
using System.Windows.Forms;

#endregion

namespace MiriRio
{
	/// <summary>
	/// Dialog for a whole number typed on the keyboard or by a barcode scanner: digits are added to
	/// Input, Backspace removes the last one, Enter (or the OK button) accepts and Escape cancels.
	/// An accepted number is written to the holder passed in; one that IsValid refuses keeps the
	/// form open and shows the value in red.
	/// </summary>
	[ClassName("AbstractInputForm")]
	public abstract class AbstractInputForm : LorvatixTitlesSubForm
	{
		#region Private fields

		private readonly DialogResults.Generic<long> _input;
		private readonly bool _signed;

		#endregion

		#region Properties

		protected LorvatixLabel LabelValue { get; private set; }

		/// <summary>
		/// The text typed so far.
		/// </summary>
		protected string Input { get; set; }

		#endregion

		#region Constructors

		/// <param name="input">Holds the starting value (0 starts empty) and gets the accepted one.</param>
		/// <param name="close">Shows the close button.</param>
		/// <param name="signed">Allows a minus sign in front.</param>
		/// <param name="buttonExtra">Text of a second button running ButtonExtraAction; Empty leaves it out.</param>
		protected AbstractInputForm(Form parent, bool centerParent, List<string> titles, DialogResults.Generic<long> input, bool close, bool signed = false, TranslationKeys buttonExtra = TranslationKeys.Empty, TranslationKeys buttonExtraToolTip = TranslationKeys.Empty)
			: base(parent, centerParent, titles, close, TranslationKeys.ToolTips_Close, false, Fonts.MinimumWidth)
		{
			_input = input;
			_signed = signed;

			Input = input.Value == 0 ? string.Empty : input.Value.ToString();

			AddControl(LabelValue = new LorvatixLabel(ToolTip, Space, Offset, PanelBody.Width - 2 * Space, Fonts.Bold, new TranslationObject(Input, signed ? TranslationKeys.ToolTips_InputSignAllowed : TranslationKeys.ToolTips_InputSignNotAllowed)));

			Offset = LabelValue.Bottom + Space;

			AddButton(new TranslationObject(TranslationKeys.General_Ok, TranslationKeys.ToolTips_InputReturn), Accept);

			if (buttonExtra != TranslationKeys.Empty)
			{
				AddButton(new TranslationObject(buttonExtra, buttonExtraToolTip), ButtonExtraAction);
			}

			SetLabelValue();
		}

		#endregion

		#region Protected methods

		/// <summary>
		/// Shows Input in the value label.
		/// </summary>
		protected virtual void SetLabelValue()
		{
			LabelValue.Text = Input;
		}

		/// <summary>
		/// What the extra button does.
		/// </summary>
		protected virtual void ButtonExtraAction()
		{
		}

		/// <summary>
		/// Whether the typed text is a number this form accepts.
		/// </summary>
		protected virtual bool IsValid(string input, out long value)
		{
			return long.TryParse(input, out value);
		}

		/// <summary>
		/// Ends the form with OK when the typed number is valid, after writing it to the holder.
		/// </summary>
		protected void Accept()
		{
			if (!IsValid(Input, out var value))
			{
				SetLabelValue();
				LabelValue.BackColor = LorvatixColors.Red;

				return;
			}

			_input.Value = value;

			CloseByUser(DialogResult.OK);
		}

		protected override void Form_KeyDown(KeyEventArgs e)
		{
			var digit = e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.D9 ? e.KeyCode - Keys.D0 : e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9 ? e.KeyCode - Keys.NumPad0 : -1;

			if (digit >= 0 && !e.Shift)
			{
				Input += digit;
			}
			else if ((e.KeyCode == Keys.OemMinus || e.KeyCode == Keys.Subtract) && _signed)
			{
				// The sign goes in front, and a second press takes it away again.
				Input = Input.StartsWith("-") ? Input.Substring(1) : "-" + Input;
			}
			else if (e.KeyCode == Keys.Back && Input.Length > 0)
			{
				Input = Input.Substring(0, Input.Length - 1);
			}
			else if (e.KeyCode == Keys.Enter)
			{
				e.Handled = true;
				e.SuppressKeyPress = true;
				Accept();

				return;
			}
			else if (e.KeyCode == Keys.Escape)
			{
				e.Handled = true;
				CloseByUser(DialogResult.Cancel);

				return;
			}
			else
			{
				return;
			}

			e.Handled = true;

			LabelValue.BackColor = LorvatixColors.DefaultBackColor;
			SetLabelValue();
		}

		protected override void Form_Closing()
		{
			LabelValue.Dispose();

			base.Form_Closing();
		}

		#endregion
	}
}
