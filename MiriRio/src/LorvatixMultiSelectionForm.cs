/*
 * A modal dialog listing choices as check boxes, starting checked for choices already in the
 * caller's list and editing that list in place as boxes toggle. The dialog ends with OK from its
 * button or Enter and with Cancel from Escape. Changes are written when each box toggles, so they
 * stay in the list even if the dialog ends with Cancel.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

#endregion

namespace MiriRio
{
	[ClassName("LorvatixMultiSelectionForm")]
	public class LorvatixMultiSelectionForm : LorvatixSubForm
	{
		public LorvatixMultiSelectionForm(Form parent, TranslationKeys title, DialogResults.Generic<List<string>> input, List<string> choices) :
			base(parent, true, true, TranslationKeys.General_Cancel, false, 300)
		{
			var button = new LorvatixButton(ToolTip, Space, Space, Math.Max(100, (MinimumWidth - 2 * Space)), Fonts.ButtonRegular, new TranslationObject(TranslationKeys.General_Ok), (List<string> args) =>
			{
				InvokeSetDialogResult(DialogResult.OK);
			}, true, false);

			AddControl(button);

			var checkBoxes = new List<LorvatixCheckBox>();

			foreach (var text in choices)
			{
				// Each box's actions capture their own choice text.
				var textClosure = text;

				var checkBox = new LorvatixCheckBox(ToolTip, 0, 0, Fonts.Regular, new TranslationObject(textClosure), false, true, true);

				if (input.Value.Contains(textClosure))
				{
					checkBox.Checked = true;
				}

				checkBox.UncheckedAction = delegate ()
				{
					// Unchecking removes every copy of the text, while checking appends one copy.
					input.Value.RemoveAll(v => v.Equals(textClosure));
				};

				checkBox.CheckedAction = () =>
				{
					input.Value.Add(textClosure);
				};

				checkBoxes.Add(checkBox);
			}

			var checkBoxGroup = new LorvatixCheckBoxGroup(ToolTip, Space, Space, title, Fonts.Bold, checkBoxes, true, true, false, 20);

			AddControl(checkBoxGroup);

			// Layout runs in passes: size the panel to the group, center the group, put the button
			// below it at least at its starting Y and as wide as the group, resize the panel to
			// the button, then center the group vertically above the button.
			SetMenuPanelSize(Math.Max(MinimumWidth, checkBoxGroup.Right + Space), checkBoxGroup.Bottom + Space);

			checkBoxGroup.Location = new Point((PanelBody.Width - checkBoxGroup.Width) / 2, (PanelBody.Height - checkBoxGroup.Height) / 2);

			button.Location = new Point(Space, Math.Max(button.Location.Y, checkBoxGroup.Bottom + Space));
			button.Size = new Size(Math.Max(button.Width, checkBoxGroup.Width), Fonts.ButtonRegular.Height);

			SetMenuPanelSize(button.Width + 2 * Space, button.Bottom + Space);

			checkBoxGroup.Location = new Point((PanelBody.Width - checkBoxGroup.Width) / 2, (button.Top - checkBoxGroup.Height) / 2);
		}

		protected override void Form_KeyDown(KeyEventArgs e)
		{
			switch (e.KeyValue)
			{
				// 13 and 27 are the Enter and Escape key codes.
				case 13:
					e.Handled = true;
					InvokeSetDialogResult(DialogResult.OK);
					break;
				case 27:
					e.Handled = true;
					InvokeSetDialogResult(DialogResult.Cancel);
					break;
			}
		}
	}
}
