/*
 * Builds the Settings window as a column of check boxes and check box groups. Each box's callback
 * writes the new value into its settings object and saves that object at once. Place stacks each
 * control below the last one through Offset and widens the panel to fit. Every placed control is
 * kept so it can be disposed when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using MiriRio;

namespace WheelchairBuilder
{
	/// <summary>
	/// The application settings (Settings menu): serial number change, advanced mode at start,
	/// tool tips, underlined clickable labels and how master and nodes are updated. A change is
	/// saved at once (PublicSettings, PrivateSettings or the user interface settings); the main form
	/// refreshes what depends on it when the form closes.
	/// </summary>
	[ClassName("SettingsForm")]
	public class SettingsForm : LorvatixTitlesSubForm
	{
		/// <summary>
		/// Holds every control Place added, so Form_Closing can dispose them.
		/// </summary>
		private readonly List<Control> _controls = new List<Control>();

		public SettingsForm(Form parent)
			: base(parent, true, new List<string> { TranslationKeys.Settings_menu.Translate() }, true, TranslationKeys.ToolTips_Close, false, Fonts.MinimumWidth)
		{
			// The lambdas below capture these instances, so a change goes to the same settings
			// object the rest of the program reads.
			var publicSettings = Program.PublicSettings;
			var privateSettings = Program.PrivateSettings;
			var userInterfaceSettings = EnvironmentHandler.UserInterfaceSettings;

			AddCheckBox(TranslationKeys.Settings_AllowSerialnumberChange, TranslationKeys.ToolTips_Settings_AllowSerialNumberChange, publicSettings.AllowSerialNumberChange,
				value => { publicSettings.AllowSerialNumberChange = value; publicSettings.Save(); });
			AddCheckBox(TranslationKeys.Settings_StartInAdvancedMode, TranslationKeys.ToolTips_Settings_StartInAdvancedMode, privateSettings.StartInAdvancedMode,
				value => { privateSettings.StartInAdvancedMode = value; privateSettings.Save(); });
			AddCheckBox(TranslationKeys.Settings_ShowToolTips, TranslationKeys.ToolTips_Settings_ShowToolTips, userInterfaceSettings.ShowToolTips,
				value => { userInterfaceSettings.ShowToolTips = value; userInterfaceSettings.Save(); });
			AddCheckBox(TranslationKeys.Settings_UnderlineIfClickable, TranslationKeys.ToolTips_Settings_UnderlineIfClickable, userInterfaceSettings.UnderlineIfClickable,
				value => { userInterfaceSettings.UnderlineIfClickable = value; userInterfaceSettings.Save(); });

			// The three tooltips must follow the order of the option names in AddUpdateOptions,
			// which matches the UpdateOptions values 0, 1 and 2.
			AddUpdateOptions(TranslationKeys.Settings_MasterUpdateOption, publicSettings.MasterUpdateOption,
				new[] { TranslationKeys.ToolTips_Settings_MasterUpdateToLatestWhenUpdatingIsRequired, TranslationKeys.ToolTips_Settings_MasterUpdateToLatestEvenIfUpdatingIsNotRequired, TranslationKeys.ToolTips_Settings_MasterUpdateOrDowngradeToRequired },
				option => { publicSettings.MasterUpdateOption = option; publicSettings.Save(); });
			AddUpdateOptions(TranslationKeys.Settings_NodeUpdateOption, publicSettings.NodeUpdateOption,
				new[] { TranslationKeys.ToolTips_Settings_NodeUpdateToLatestWhenUpdatingIsRequired, TranslationKeys.ToolTips_Settings_NodeUpdateToLatestEvenIfUpdatingIsNotRequired, TranslationKeys.ToolTips_Settings_NodeUpdateOrDowngradeToRequired },
				option => { publicSettings.NodeUpdateOption = option; publicSettings.Save(); });
		}

		protected override void Form_Closing()
		{
			// The controls are disposed before the base closing runs.
			_controls.ForEach(c => c.Dispose());

			base.Form_Closing();
		}

		private void AddCheckBox(TranslationKeys text, TranslationKeys toolTip, bool value, Action<bool> changed)
		{
			// Checked is set in the initializer, before the callback is attached, so the starting
			// value does not trigger a save. Offset is where the next control goes, and Place
			// keeps it up to date.
			var checkBox = new LorvatixCheckBox(ToolTip, Space, Offset, Fonts.Regular, new TranslationObject(text, toolTip)) { Checked = value };
			checkBox.CheckedChangedAction = changed;

			Place(checkBox);
		}

		/// <summary>
		/// One box per UpdateOptions member, in the enum's order; exactly one is checked.
		/// </summary>
		private void AddUpdateOptions(TranslationKeys title, UpdateOptions value, TranslationKeys[] toolTips, Action<UpdateOptions> changed)
		{
			// Index i is cast to UpdateOptions, so this order must match the enum's values.
			// toolTips needs at least as many items as names, or the loop throws.
			var names = new[] { TranslationKeys.Settings_UpdateToLatestWhenUpdatingIsRequired, TranslationKeys.Settings_UpdateToLatestEvenIfUpdatingIsNotRequired, TranslationKeys.Settings_UpdateOrDowngradeToRequired };
			var checkBoxes = new List<LorvatixCheckBox>();

			for (var i = 0; i < names.Length; i++)
			{
				var option = (UpdateOptions)i;
				// The boxes start at 0, 0. Their layout comes from the group they are passed to.
				var checkBox = new LorvatixCheckBox(ToolTip, 0, 0, Fonts.Regular, new TranslationObject(names[i], toolTips[i])) { Checked = option == value };
				// The lambda uses option, which is declared inside the loop, so each box keeps its
				// own value. The shared loop variable i would be 3 by the time any box is clicked.
				checkBox.CheckedAction = () => changed(option);
				checkBoxes.Add(checkBox);
			}

			Place(new LorvatixCheckBoxGroup(ToolTip, Space, Offset, title, Fonts.Bold, checkBoxes, space: Space));
		}

		private void Place(Control control)
		{
			AddControl(control);
			_controls.Add(control);

			// The next control goes Space below the bottom of this one.
			Offset = control.Bottom + Space;

			// The width only grows, to the widest control plus Space. For example, a PanelBody
			// width of 300, a right edge of 320 and a Space of 10 give 330. The height follows
			// Offset.
			SetMenuPanelSize(Math.Max(PanelBody.Width, control.Right + Space), Offset);
		}
	}
}
