/*
 * Builds the settings-panel controls for table, name/value, bitmask, numeric and two-state setting
 * entries, placing labels on a scroll panel from the shared layout fields `_xOffset`,
 * `_nameWidth`, `_valueWidth` and `_yOffset`. Every label built here registers a relocate action
 * so it can be redrawn when those widths change. Value cells also register reload actions in
 * `_settingsReloadAllActions` and `_settingsReloadIdActions`, so `Settings_ReloadId` can refresh
 * them after an edit. Click handlers first call `AskForReadLiveValuesStop`, then write into
 * `setting.Values[index].Value`, then reload by the definition id. A numeric cell becomes a
 * two-state cell when its links hold a `LinkedValueIndex`/`ValueRange` link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MiriRio;

namespace WheelchairBuilder
{
    public partial class MainForm : LorvatixMainForm
    {
        /// <summary>
        /// Lays out a table as an optional layout button, then a title row with column headers,
        /// then one row per `definition.Rows`. Values are stored row by row, so a cell's index is
        /// `row * Columns + column`; with 3 columns, row 2, column 1 maps to index 7.
        /// </summary>
        void Settings_Ics4_ShowTable(LorvatixScrollPanel panel, int y, IdDefinition definition, SettingElement setting)
        {
            // Ids 0x908 to 0x90B inclusive get an extra button above the table, and `y` is moved
            // below that button so the title starts under it.
            if ((definition.Id >= 0x908) && (definition.Id <= 0x90B))
            {
                LorvatixButton buttonSwitchbox = new LorvatixButton(ToolTip, _xOffset, y, _nameWidth + _xOffset + _valueWidth, Fonts.ButtonLowRegularSmall, new TranslationObject(TranslationKeys.Language_SwitchboxLayout), (List<string> args) =>
                {
                    LogHandler.LogNewSection("{0}: layout selection", definition.Label);

                    // Result holder that the selection dialog fills with the chosen name; it
                    // starts empty.
                    var selectedLayoutName = new DialogResults.Generic<string>(string.Empty);
                    var selectionList = new List<KeyValuePair<string, bool>>();

                    // Public layouts are listed before private ones and every entry is offered as
                    // selectable; a name present in both lists appears twice.
                    foreach (var layout in EnvironmentHandler.SwitchboxPublicSettings.SwitchboxLayouts)
                        selectionList.Add(new KeyValuePair<string, bool>(layout.Name, true));

                    foreach (var layout in EnvironmentHandler.SwitchboxPrivateSettings.SwitchboxLayouts)
                        selectionList.Add(new KeyValuePair<string, bool>(layout.Name, true));

                    if (InvokeShowDialog(new LorvatixSelectionForm(this, TranslationKeys.Language_SwitchboxLayout, selectedLayoutName, selectionList, false, false)) != DialogResult.OK)
                    {
                        LogHandler.Log("Cancelled");

                        return;
                    }

                    LogHandler.Log("Selected: {0}", selectedLayoutName.Value);

                    // The match ignores case and searches the public list first, so a public
                    // layout shadows a private one with the same name.
                    var selectedLayout = EnvironmentHandler.SwitchboxPublicSettings.SwitchboxLayouts.FirstOrDefault(sw => sw.Name.Equals(selectedLayoutName.Value, StringComparison.InvariantCultureIgnoreCase));
                    if (selectedLayout == null)
                        selectedLayout = EnvironmentHandler.SwitchboxPrivateSettings.SwitchboxLayouts.FirstOrDefault(sw => sw.Name.Equals(selectedLayoutName.Value, StringComparison.InvariantCultureIgnoreCase));

                    // A name that matches no layout leaves the setting untouched and skips the
                    // reload.
                    if (selectedLayout != null)
                    {
                        var settingIndex = 0;

                        // Each actuator fills eight consecutive values in the order type, page,
                        // speed, button up, button down, latch time, spare 1, spare 2, so actuator
                        // k starts at k*8; the third actuator writes indices 16 to 23.
                        // `setting.Values` must hold at least eight entries per actuator.
                        foreach (var actuator in selectedLayout.Actuators)
                        {
                            setting.Values[settingIndex].Value = (int)actuator.Type;
                            setting.Values[settingIndex + 1].Value = (int)actuator.Page;
                            setting.Values[settingIndex + 2].Value = (int)actuator.Speed;
                            setting.Values[settingIndex + 3].Value = (int)actuator.ButtonUp;
                            setting.Values[settingIndex + 4].Value = (int)actuator.ButtonDown;
                            setting.Values[settingIndex + 5].Value = (int)actuator.LatchTime;
                            setting.Values[settingIndex + 6].Value = (int)actuator.Spare1;
                            setting.Values[settingIndex + 7].Value = (int)actuator.Spare2;

                            settingIndex += 8;
                        }

                        // Refreshes every control registered under this id, so the table cells
                        // show the newly written values.
                        Settings_ReloadId(definition.Id);
                    }
                }, true, false);
                InvokeAddControl(panel, buttonSwitchbox);
                // Stored so the button follows later changes to the shared offsets and widths.
                _settingsRelocateActions.Add(() => buttonSwitchbox.Redraw(_xOffset, _nameWidth + _xOffset + _valueWidth));

                y = buttonSwitchbox.Bottom + _yOffsetExtra;
            }

            LorvatixLabel labelTitle = new LorvatixLabel(ToolTip, _xOffset, y, _nameWidth, Fonts.BoldSmall, new TranslationObject(definition.Label, definition.Label) { ForceToolTip = true });
            InvokeAddControl(panel, labelTitle);
            _settingsRelocateActions.Add(() => labelTitle.Redraw(_xOffset, _nameWidth));

            // Header texts come from the `Column` field of the first `Columns` value entries,
            // which are the first row's entries.
            for (int column = 0; column < definition.Columns; column++)
            {
                // A `for` loop variable is shared across iterations, so the lambda below needs
                // this per-iteration copy; capturing `column` directly would make every header
                // relocate to the final column position.
                var i = column;
                // Column x is `_xOffset + _nameWidth + _xOffset + i * (_valueWidth +
                // _xTableOffset)`; with offset 10, name 200, value 80 and table offset 5, column 2
                // sits at 10+200+10+170 = 390.
                LorvatixLabel labelColumn = new LorvatixLabel(ToolTip, _xOffset + _nameWidth + _xOffset + (i * (_valueWidth + _xTableOffset)), y, _valueWidth, Fonts.BoldSmall, new TranslationObject(definition.Values[i].Column, definition.Values[i].Column) { ForceToolTip = true });
                InvokeAddControl(panel, labelColumn);
                _settingsRelocateActions.Add(() => labelColumn.Redraw(_xOffset + _nameWidth + _xOffset + (i * (_valueWidth + _xTableOffset)), _valueWidth));
            }

            // `_yOffset` only grows here, so the rows start below both the title and anything
            // already placed lower.
            _yOffset = Math.Max(_yOffset, labelTitle.Bottom + _yOffsetExtra);

            for (int row = 0; row < definition.Rows; row++)
            {
                // The row's top is fixed before its cells are added, because each added label
                // pushes `_yOffset` down; this keeps all cells of a row on one line.
                int baseY = _yOffset;

                for (int column = 0; column < definition.Columns; column++)
                {
                    var j = column;

                    // The row title is taken from the `Label` of the row's first value entry.
                    if (j == 0)
                    {
                        LorvatixLabel labelRowTitle = new LorvatixLabel(ToolTip, _xOffset, baseY, _nameWidth, Fonts.RegularSmall, new TranslationObject(definition.Values[(int)(row * definition.Columns) + j].Label, definition.Values[(int)(row * definition.Columns) + j].Label) { ForceToolTip = true });
                        InvokeAddControl(panel, labelRowTitle);
                        _settingsRelocateActions.Add(() => labelRowTitle.Redraw(_xOffset, _nameWidth));

                        _yOffset = Math.Max(_yOffset, labelRowTitle.Bottom + _yOffsetExtra);
                    }

                    // Each cell is built by the numeric builder, which also handles reload,
                    // editing, visibility and the switch to a two-state cell.
                    LorvatixLabel labelRowCell = Settings_Ics4_ShowValueNumeric(panel, _xOffset + _nameWidth + _xOffset + (j * (_valueWidth + _xTableOffset)), baseY, _valueWidth, definition, setting, (int)(row * definition.Columns) + j);
                    _settingsRelocateActions.Add(() => labelRowCell.Redraw(_xOffset + _nameWidth + _xOffset + (j * (_valueWidth + _xTableOffset)), _valueWidth));
                }
            }
        }

        /// <summary>
        /// Shows a fixed name and value pair with no reload action and no click handler, so the
        /// text never changes after it is built.
        /// </summary>
        void Settings_Ics4_ShowNameValue(LorvatixScrollPanel panel, int y, string name, string value)
        {
            LorvatixLabel labelName = new LorvatixLabel(ToolTip, _xOffset, y, _nameWidth, Fonts.RegularSmall, new TranslationObject(name, name) { ForceToolTip = true });
            InvokeAddControl(panel, labelName);
            _settingsRelocateActions.Add(() => labelName.Redraw(_xOffset, _nameWidth));

            // The value label is `_valueWidthScale` times wider than a table cell.
            LorvatixLabel labelValue = new LorvatixLabel(ToolTip, _xOffset + _nameWidth + _xOffset, y, _valueWidth * _valueWidthScale, Fonts.RegularSmall, new TranslationObject(value, value) { ForceToolTip = true });
            InvokeAddControl(panel, labelValue);
            _settingsRelocateActions.Add(() => labelValue.Redraw(_xOffset + _nameWidth + _xOffset, _valueWidth * _valueWidthScale));

            _yOffset = Math.Max(_yOffset, labelName.Bottom + _yOffsetExtra);
        }

        /// <summary>
        /// Shows a name label beside the value at `index`; the value cell hides itself for users
        /// without view rights, while the name label stays visible.
        /// </summary>
        void Settings_Ics4_ShowNameValueNumeric(LorvatixScrollPanel panel, int y, string name, IdDefinition definition, SettingElement setting, int index = 0)
        {
            LorvatixLabel labelName = new LorvatixLabel(ToolTip, _xOffset, y, _nameWidth, Fonts.RegularSmall, new TranslationObject(name, name) { ForceToolTip = true });
            InvokeAddControl(panel, labelName);
            _settingsRelocateActions.Add(() => labelName.Redraw(_xOffset, _nameWidth));

            // `_yOffset` is advanced before the value is built; the value builder then advances it
            // again if its label is taller.
            _yOffset = Math.Max(_yOffset, labelName.Bottom + _yOffsetExtra);

            LorvatixLabel labelValue = Settings_Ics4_ShowValueNumeric(panel, _xOffset + _nameWidth + _xOffset, y, _valueWidth * _valueWidthScale, definition, setting, index);
            _settingsRelocateActions.Add(() => labelValue.Redraw(_xOffset + _nameWidth + _xOffset, _valueWidth * _valueWidthScale));
        }

        /// <summary>
        /// Shows a title, then one row per bitmask the current user may view (those with
        /// `Program.UserLevel &lt;= View`). Each row shows True or False for one bit of
        /// `setting.Values[index].Value`, and a click toggles that bit.
        /// </summary>
        void Settings_Ics4_ShowNameValueBitmasked(LorvatixScrollPanel panel, int y, IdDefinition definition, SettingElement setting, int index = 0)
        {
            Settings_Ics4_ShowTitle(panel, y, definition.Label);

            foreach (SettingBitmask bitmask in definition.Values[index].Bitmasks.Where(b => Program.UserLevel <= (long)b.View))
            {
                // A bit is set when `value & (1 << bit)` equals `1 << bit`; for value 5 (binary
                // 101), bit 2 gives 4, which equals 4, so the row reads True.
                int bit = bitmask.Bit;

                LorvatixLabel labelName = new LorvatixLabel(ToolTip, _xOffset, _yOffset, _nameWidth, Fonts.RegularSmall, new TranslationObject(bitmask.Label, bitmask.Label) { ForceToolTip = true });
                InvokeAddControl(panel, labelName);
                _settingsRelocateActions.Add(() => labelName.Redraw(_xOffset, _nameWidth));

                LorvatixLabel labelValue = new LorvatixLabel(ToolTip, _xOffset + _nameWidth + _xOffset, _yOffset, _valueWidth * _valueWidthScale, Fonts.RegularSmall, new TranslationObject((((setting.Values[index].Value & (1 << bit)) == (1 << bit)).ToString()), TranslationKeys.Language_ToolTipValueDefault, string.Format("{0}", (((setting.Values[index].Value & (1 << bit)) == (1 << bit)).ToString())), string.Format("{0}", ((Settings_Ics4_GetDefault(definition, setting, index) & (1 << bit)) == (1 << bit)).ToString())) { ForceToolTip = true })
                {
                    // The background compares this bit of the current value with the same bit of
                    // `definition.Values[index].Value` and turns yellow when they differ. The
                    // tooltip's default text comes from `Settings_Ics4_GetDefault` instead.
                    BackColor = (((setting.Values[index].Value & (1 << bit)) == (definition.Values[index].Value & (1 << bit))) ? LorvatixColors.DefaultBackColor : LorvatixColors.Yellow),
                    Underlineable = true,
                };

                InvokeAddControl(panel, labelValue);
                _settingsRelocateActions.Add(() => labelValue.Redraw(_xOffset + _nameWidth + _xOffset, _valueWidth * _valueWidthScale));

                _yOffset = Math.Max(_yOffset, labelName.Bottom + _yOffsetExtra);

                // The reload action reads the setting afresh each time it runs, so it reflects
                // changes made by any handler.
                Action settingsReloadAction = () =>
                {
                    InvokeSetTextAndBackColor(labelValue, (setting.Values[index].Value & (1 << bit)) == (definition.Values[index].Value & (1 << bit)) ? LorvatixColors.DefaultBackColor : LorvatixColors.Yellow, (((setting.Values[index].Value & (1 << bit)) == (1 << bit)).ToString()));
                    InvokeSetToolTip(labelValue, TranslationKeys.Language_ToolTipValueDefault, ((setting.Values[index].Value & (1 << bit)) == (1 << bit)).ToString(), ((Settings_Ics4_GetDefault(definition, setting, index) & (1 << bit)) == (1 << bit)).ToString());
                };

                // Registered only under the definition's own id, so only reloads of this id
                // refresh bitmask rows.
                _settingsReloadAllActions.Add(settingsReloadAction);
                _settingsReloadIdActions.Add(new KeyValuePair<uint, Action>(definition.Id, settingsReloadAction));

                // Editing needs the user level to pass both the definition's and this bitmask's
                // edit level.
                if ((Program.UserLevel <= (long)definition.Edit) && (Program.UserLevel <= (long)bitmask.Edit))
                {
                    labelValue.IsEnabled = true;

                    labelValue.ClickAction = () =>
                    {
                        LogHandler.LogNewSection("Setting {0}, index {1}", definition.Label, index);

                        // If the user declines to stop live reading, the value stays as it was.
                        if (!AskForReadLiveValuesStop()) return;

                        // A set bit is cleared with `& ~mask`; a clear bit is set with XOR, which
                        // is the same as OR when the bit is zero. Value 5 with bit 1 becomes 7;
                        // value 5 with bit 0 becomes 4.
                        setting.Values[index].Value = ((setting.Values[index].Value & (1 << bit)) == (1 << bit)) ? setting.Values[index].Value & ~(1 << bit) : setting.Values[index].Value ^ (1 << bit);

                        LogHandler.Log("New value: {0}", setting.Values[index].Value);

                        Settings_ReloadId(definition.Id);
                    };
                }
            }
        }

        /// <summary>
        /// Builds one numeric value cell and returns it so callers can register its relocation.
        /// When a range link exists, the two-state builder produces the cell instead.
        /// </summary>
        LorvatixLabel Settings_Ics4_ShowValueNumeric(LorvatixScrollPanel panel, int x, int y, int width, IdDefinition definition, SettingElement setting, int index = 0)
        {
            // Links on the setting's value take precedence when they are non-empty; otherwise the
            // definition's links for the same index apply.
            List<SettingLink> links = setting.Values[index].Links.Any() ? setting.Values[index].Links : definition.Values[index].Links;
            // A `LinkedValueIndex`/`ValueRange` link means the value is treated as two-state.
            if (links.Any(l => (l.Reference == SettingLinkReferences.LinkedValueIndex) && (l.Operation == SettingLinkOperations.ValueRange)))
                return Settings_Ics4_ShowValueBoolean(panel, x, y, width, definition, setting, index, links);

            // Live definitions show a fixed live-value text. Other definitions show the value
            // followed by the unit, with a tooltip listing value, default, minimum and maximum
            // from the links.
            LorvatixLabel labelValue = new LorvatixLabel(ToolTip, x, y, width, Fonts.RegularSmall, definition.Live ? new TranslationObject(TranslationKeys.Language_LiveValue) : new TranslationObject(string.Format("{0}{1}", setting.Values[index].Value, definition.Unit), TranslationKeys.Language_ToolTipValueDefaultMinMax, string.Format("{0}{1}", setting.Values[index].Value, definition.Unit), string.Format("{0}{1}", Settings_Ics4_GetDefault(definition, setting, index), definition.Unit), string.Format("{0}{1}", Settings_Ics4_GetMinimum(links), definition.Unit), string.Format("{0}{1}", Settings_Ics4_GetMaximum(links), definition.Unit)) { ForceToolTip = true })
            {
                // Colour rules: live is yellow; a value that fails link verification is red; a
                // value equal to the default uses the default colour; any other value is yellow.
                BackColor = (definition.Live ? LorvatixColors.Yellow : (Settings_Ics4_VerifyLinks(setting, index, links) ? (setting.Values[index].Value.Equals(Settings_Ics4_GetDefault(definition, setting, index)) ? LorvatixColors.DefaultBackColor : LorvatixColors.Yellow) : LorvatixColors.Red)),
                Underlineable = true,
            };

            LorvatixLabel label = labelValue;
            InvokeAddControl(panel, label);
            _yOffset = Math.Max(_yOffset, label.Bottom + _yOffsetExtra);

            // The reload action recomputes text, colour and tooltip from the current setting; live
            // values are shown bare, without the unit.
            Action settingsReloadAction = () =>
            {
                if (!definition.Live)
                {
                    InvokeSetTextAndBackColor(label, (Settings_Ics4_VerifyLinks(setting, index, links) ? (setting.Values[index].Value.Equals(Settings_Ics4_GetDefault(definition, setting, index)) ? LorvatixColors.DefaultBackColor : LorvatixColors.Yellow) : LorvatixColors.Red), string.Format("{0}{1}", setting.Values[index].Value, definition.Unit));
                    InvokeSetToolTip(label, TranslationKeys.Language_ToolTipValueDefaultMinMax, string.Format("{0}{1}", setting.Values[index].Value, definition.Unit), string.Format("{0}{1}", Settings_Ics4_GetDefault(definition, setting, index), definition.Unit), string.Format("{0}{1}", Settings_Ics4_GetMinimum(links), definition.Unit), string.Format("{0}{1}", Settings_Ics4_GetMaximum(links), definition.Unit));
                }
                else
                    InvokeSetText(label, setting.Values[index].Value.ToString());
            };

            _settingsReloadAllActions.Add(settingsReloadAction);
            // Registered under every id returned for this definition and its links, so a change to
            // a linked setting can recolour this cell.
            foreach (uint id in Settings_Ics4_GetDependentIds(definition.Id, links))
                _settingsReloadIdActions.Add(new KeyValuePair<uint, Action>(id, settingsReloadAction));

            int intValue = 0;

            // The cell is clickable only when the user passes both edit levels, the definition is
            // not read-only (unless running on a development PC), it is not live, the value is not
            // read-only, and the value's text parses as an `Int32`.
            if ((Program.UserLevel <= (long)definition.Edit) && (Program.UserLevel <= (long)definition.Values[index].Edit))
            {
                if ((!definition.ReadOnly) || EnvironmentHandler.RunningOnDevelopmentPc)
                {
                    if (!definition.Live && !definition.Values[index].ReadOnly)
                    {
                        if ((setting.Values[index].Value.ToString()).IsNotNullOrEmpty())
                        {
                            if (Int32.TryParse(setting.Values[index].Value.ToString(), out intValue))
                            {
                                label.IsEnabled = true;

                                label.ClickAction = () =>
                                {
                                    LogHandler.LogNewSection("Setting {0}, index {1}", definition.Label, index);

                                    if (!AskForReadLiveValuesStop()) return;

                                    int min = 0;
                                    int max = 0;

                                    DialogResults.Generic<long> input = new DialogResults.Generic<long>(0);

                                    // When both link limits parse as integers, the dialog is
                                    // bounded by them; otherwise an unbounded numeric dialog is
                                    // shown.
                                    DialogResult result = (int.TryParse(Settings_Ics4_GetMinimum(links), out min) && int.TryParse(Settings_Ics4_GetMaximum(links), out max)) ? InvokeShowDialog(new LorvatixNumericInputForm(this, TranslationKeys.Language_Value, input, min, max, false, true)) : InvokeShowDialog(new LorvatixNumericInputForm(this, new List<TranslationKeys>() { TranslationKeys.Language_Value }, input, true, true, false, true));

                                    if (result == DialogResult.OK)
                                    {
                                        // The dialog returns a `long`, which is narrowed to `int`
                                        // before it is stored.
                                        setting.Values[index].Value = (int)input.Value;

                                        LogHandler.Log("New value: {0}", setting.Values[index].Value);

                                        Settings_ReloadId(definition.Id);
                                    }
                                }
                                ;
                            }
                        }
                    }
                }
            }

            // A user beyond either view level gets a hidden label; the label is still created and
            // its reload actions stay registered.
            if ((Program.UserLevel > (long)definition.View) || (Program.UserLevel > (long)definition.Values[index].View))
                label.Visible = false;

            return label;
        }

        /// <summary>
        /// Builds a two-state cell from the first range link: it reads True when the value equals
        /// `link.Value2`, and a click switches between `Value1` and `Value2`.
        /// </summary>
        LorvatixLabel Settings_Ics4_ShowValueBoolean(LorvatixScrollPanel panel, int x, int y, int width, IdDefinition definition, SettingElement setting, int index, List<SettingLink> links)
        {
            // `First` throws when no such link exists, so callers must check for one first, as the
            // numeric builder does.
            SettingLink link = links.First(l => (l.Reference == SettingLinkReferences.LinkedValueIndex) && (l.Operation == SettingLinkOperations.ValueRange));

            LorvatixLabel labelValue = new LorvatixLabel(ToolTip, x, y, width, Fonts.RegularSmall, definition.Live ? new TranslationObject(TranslationKeys.Language_LiveValue) : new TranslationObject(((setting.Values[index].Value == link.Value2).ToString()), TranslationKeys.Language_ToolTipValueDefault, string.Format("{0}", (setting.Values[index].Value == link.Value2).ToString()), string.Format("{0}", (Settings_Ics4_GetDefault(definition, setting, index) == link.Value2).ToString())) { ForceToolTip = true })
            {
                // The colour still compares the raw value with the default and verifies links,
                // using the same rules as numeric cells.
                BackColor = (definition.Live ? LorvatixColors.Yellow : (Settings_Ics4_VerifyLinks(setting, index, links) ? (setting.Values[index].Value.Equals(Settings_Ics4_GetDefault(definition, setting, index)) ? LorvatixColors.DefaultBackColor : LorvatixColors.Yellow) : LorvatixColors.Red)),
                Underlineable = true
            };

            LorvatixLabel label = labelValue;
            InvokeAddControl(panel, label);
            _yOffset = Math.Max(_yOffset, label.Bottom + _yOffsetExtra);

            // Live cells show True or False without a tooltip update; other cells refresh text,
            // colour and tooltip.
            Action settingsReloadAction = () =>
            {
                if (!definition.Live)
                {
                    InvokeSetTextAndBackColor(label, (Settings_Ics4_VerifyLinks(setting, index, links) ? (setting.Values[index].Value.Equals(Settings_Ics4_GetDefault(definition, setting, index)) ? LorvatixColors.DefaultBackColor : LorvatixColors.Yellow) : LorvatixColors.Red), string.Format("{0}", (setting.Values[index].Value == link.Value2).ToString()));
                    InvokeSetToolTip(label, TranslationKeys.Language_ToolTipValueDefault, (setting.Values[index].Value == link.Value2).ToString(), (Settings_Ics4_GetDefault(definition, setting, index) == link.Value2).ToString());
                }
                else
                    InvokeSetText(label, (setting.Values[index].Value == link.Value2).ToString());
            };

            _settingsReloadAllActions.Add(settingsReloadAction);
            foreach (uint id in Settings_Ics4_GetDependentIds(definition.Id, links))
                _settingsReloadIdActions.Add(new KeyValuePair<uint, Action>(id, settingsReloadAction));

            int intValue = 0;

            // Same editability conditions as numeric cells.
            if ((Program.UserLevel <= (long)definition.Edit) && (Program.UserLevel <= (long)definition.Values[index].Edit))
            {
                if ((!definition.ReadOnly || EnvironmentHandler.RunningOnDevelopmentPc))
                {
                    if (!definition.Live && !definition.Values[index].ReadOnly)
                    {
                        if ((setting.Values[index].Value.ToString()).IsNotNullOrEmpty())
                        {
                            if (Int32.TryParse(setting.Values[index].Value.ToString(), out intValue))
                            {
                                label.IsEnabled = true;

                                label.ClickAction = () =>
                                {
                                    LogHandler.LogNewSection("Setting {0}, index {1}", definition.Label, index);

                                    if (!AskForReadLiveValuesStop()) return;

                                    // A value equal to `Value2` becomes `Value1`, and any other
                                    // value becomes `Value2`; with `Value1` 0 and `Value2` 1, a
                                    // stored 5 becomes 1.
                                    setting.Values[index].Value = setting.Values[index].Value == link.Value2 ? link.Value1 : link.Value2;

                                    LogHandler.Log("New value: {0}", setting.Values[index].Value);

                                    Settings_ReloadId(definition.Id);
                                }
                                ;
                            }
                        }
                    }
                }
            }

            // Hidden under the same view rule as numeric cells.
            if ((Program.UserLevel > (long)definition.View) || (Program.UserLevel > (long)definition.Values[index].View))
                label.Visible = false;

            return label;
        }
    }
}
