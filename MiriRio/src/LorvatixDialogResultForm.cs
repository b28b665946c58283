#region Using

using System;
using System.Collections.Generic;
using System.Windows.Forms;

#endregion

namespace MiriRio
{
	/// <summary>
	/// Message with up to two buttons: the first ends the form with OK, the second with Cancel.
	/// A button whose text is Empty is left out, so a form without buttons only shows its text
	/// (a please-wait message) until the code closes it.
	/// </summary>
	[ClassName("LorvatixDialogResultForm")]
	public class LorvatixDialogResultForm : LorvatixTitlesSubForm
	{
		#region Properties

		public LorvatixButton ButtonOk { get; private set; }

		public LorvatixButton ButtonCancel { get; private set; }

		#endregion

		#region Constructors

		public LorvatixDialogResultForm(Form parent, bool close, TranslationKeys text, TranslationKeys buttonOk = TranslationKeys.General_Ok, TranslationKeys buttonOkToolTip = TranslationKeys.Empty, bool enableOk = true, TranslationKeys buttonCancel = TranslationKeys.Empty)
			: this(parent, close, new List<string> { text.Translate() }, buttonOk, buttonOkToolTip, enableOk, buttonCancel)
		{
		}

		public LorvatixDialogResultForm(Form parent, bool close, string text, TranslationKeys buttonOk = TranslationKeys.General_Ok, TranslationKeys buttonOkToolTip = TranslationKeys.Empty, bool enableOk = true, TranslationKeys buttonCancel = TranslationKeys.Empty)
			: this(parent, close, new List<string> { text }, buttonOk, buttonOkToolTip, enableOk, buttonCancel)
		{
		}

		/// <param name="close">Shows the close button, which ends the form with Cancel.</param>
		/// <param name="texts">One line each.</param>
		/// <param name="buttonOk">Text of the OK button; Empty leaves it out.</param>
		/// <param name="buttonOkToolTip">Tooltip of the OK button.</param>
		/// <param name="enableOk">False shows the OK button greyed out, as a status.</param>
		/// <param name="buttonCancel">Text of the Cancel button; Empty leaves it out.</param>
		public LorvatixDialogResultForm(Form parent, bool close, List<string> texts, TranslationKeys buttonOk = TranslationKeys.General_Ok, TranslationKeys buttonOkToolTip = TranslationKeys.Empty, bool enableOk = true, TranslationKeys buttonCancel = TranslationKeys.Empty)
			: base(parent, true, texts, close, TranslationKeys.ToolTips_Close, false, Fonts.MinimumWidth)
		{
			var hasOk = buttonOk != TranslationKeys.Empty;
			var hasCancel = buttonCancel != TranslationKeys.Empty;

			if (!hasOk && !hasCancel)
			{
				return;
			}

			var width = hasOk && hasCancel ? (PanelBody.Width - 3 * Space) / 2 : PanelBody.Width - 2 * Space;
			var x = Space;

			if (hasOk)
			{
				AddControl(ButtonOk = new LorvatixButton(ToolTip, x, Offset, width, Fonts.ButtonRegular, new TranslationObject(buttonOk, buttonOkToolTip), args => CloseByUser(DialogResult.OK), enableOk, false));

				x = ButtonOk.Right + Space;
			}

			if (hasCancel)
			{
				AddControl(ButtonCancel = new LorvatixButton(ToolTip, x, Offset, width, Fonts.ButtonRegular, new TranslationObject(buttonCancel), args => CloseByUser(DialogResult.Cancel), true, false));
			}

			SetMenuPanelSize(PanelBody.Width, Offset + Fonts.ButtonRegular.Height + Space);
		}

		#endregion

		#region Protected methods

		/// <summary>
		/// Enter presses the OK button when it is there and enabled; Escape the Cancel button.
		/// </summary>
		protected override void Form_KeyDown(KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Enter && ButtonOk != null && ButtonOk.IsEnabled)
			{
				e.Handled = true;
				CloseByUser(DialogResult.OK);
				return;
			}

			if (e.KeyCode == Keys.Escape && ButtonCancel != null)
			{
				e.Handled = true;
				CloseByUser(DialogResult.Cancel);
				return;
			}

			base.Form_KeyDown(e);
		}

		protected override void Form_Closing()
		{
			ButtonOk?.Dispose();
			ButtonCancel?.Dispose();

			base.Form_Closing();
		}

		#endregion
	}
}
