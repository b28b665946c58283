/*
 * Builds the settings view for configuration files: one option-picking label for a single entry,
 * and, for the ICS4 format, a tree of tab pages (info, sections, wheelchair) filled with titles,
 * notes and name/value rows. All methods share layout state on the form. `_yOffset` is reset to 5
 * whenever a new scroll panel is started, and each added label pushes it down to that label's
 * bottom plus `_yOffsetExtra`, so rows must be added in display order. New panels, sub-tab
 * controls and entries are recorded in the `_settings…` lists, and reload or relocate delegates
 * are stored so values and layout can be refreshed later. An element is shown only when
 * `Program.UserLevel` is less than or equal to its View level.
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
        /// Creates a label for an entry whose value is picked from `ComboOptions`, where each
        /// pair's Key is the display text and its Value is the stored value. For example, with
        /// options ("On","1") and ("Off","0"), a displayed value of "1" shows "On". A displayed
        /// value of "7" matches no option, so the raw "7" is shown on red. Registers the label for
        /// reloads, optionally makes it clickable, and returns it.
        /// </summary>
        private LorvatixLabel Settings_Ics3_ShowValueSelection(LorvatixScrollPanel panel, int x, int y, int width, ConfigurationFileEntry entry)
        {
            string originalValue = entry.OriginalValue;
            string valueToDisplay = entry.DisplayedValue;
            List<KeyValuePair<string, string>> options = entry.ComboOptions;
            // The match against option values ignores case, so "on" and "ON" both find an option
            // stored as "On".
            bool valueToDisplayIsOption = options.Any(pair => pair.Value.Equals(valueToDisplay, StringComparison.InvariantCultureIgnoreCase));
            string selection = (!valueToDisplayIsOption ? valueToDisplay : options.First(pair => pair.Value.Equals(valueToDisplay, StringComparison.InvariantCultureIgnoreCase)).Key);

            // The tooltip receives the current selection, the entry default and the original
            // value. The original value is translated to its option key only on an exact,
            // case-sensitive match; otherwise it is shown raw.
            LorvatixLabel label = new LorvatixLabel(ToolTip, x, y, width, Fonts.RegularSmall, new TranslationObject(selection, TranslationKeys.UsingIcsValue, selection, entry.Default, options.Any(pair => pair.Value.Equals(originalValue)) ? options.First(pair => pair.Value.Equals(originalValue)).Key : originalValue) { ForceToolTip = true });
            // Background colour rule: default colour when the displayed value equals the original,
            // yellow when it is another valid option, and red when it is not an option at all.
            label.BackColor = (valueToDisplayIsOption ? (valueToDisplay.Equals(originalValue) ? LorvatixColors.DefaultBackColor : LorvatixColors.Yellow) : LorvatixColors.Red);
            label.Underlineable = true;
            // The entry keeps a reference to its label, and the entry is listed among the entries
            // that have a control.
            entry.UiLabel = label;
            _settingsEntriesWithControl.Add(entry);
            InvokeAddControl(panel, label);
            // Moves the shared layout cursor below this label so the next row starts underneath
            // it.
            _yOffset = Math.Max(_yOffset, label.Bottom + _yOffsetExtra);
            // Re-reads `entry.DisplayedValue` and recomputes the text, colour and tooltip. It
            // assigns the captured locals `valueToDisplay` and `selection`, so a later click
            // preselects the refreshed value rather than the one current at creation.
            Action relocateAction = delegate
                {
                    valueToDisplay = entry.DisplayedValue;
                    valueToDisplayIsOption = options.Any(pair => pair.Value.Equals(valueToDisplay, StringComparison.InvariantCultureIgnoreCase));
                    selection = (!valueToDisplayIsOption ? valueToDisplay : options.First(pair => pair.Value.Equals(valueToDisplay, StringComparison.InvariantCultureIgnoreCase)).Key);
                    InvokeSetTextAndBackColor(label, (valueToDisplayIsOption ? (valueToDisplay.Equals(originalValue) ? LorvatixColors.DefaultBackColor : LorvatixColors.Yellow) : LorvatixColors.Red), selection);
                    InvokeSetToolTip(label, TranslationKeys.UsingIcsValue, selection, entry.Default, options.Any(pair => pair.Value.Equals(originalValue)) ? options.First(pair => pair.Value.Equals(originalValue)).Key : originalValue);
                };
            // Runs on every full reload. Entries with a nonzero Id are also registered under that
            // Id, so a reload of one Id refreshes only its labels; Id 0 is left out of that list.
            _settingsReloadAllActions.Add(relocateAction);
            if (entry.Id > 0)
            {
                _settingsReloadIdActions.Add(new KeyValuePair<uint, Action>(entry.Id, relocateAction));
            }
            // Editing needs a user level within `EditLevel` and at least two options, since a
            // single option leaves nothing to choose. Otherwise no click action is attached.
            if (Program.UserLevel <= entry.EditLevel && options.Count > 1)
            {
                InvokeSetIsEnabled(label, true);
                label.ClickAction = delegate
                {
                    LogHandler.LogNewSection("Setting {0}", entry.LevelString);
                    // Stops before opening the dialog if the user declines to stop live reading or
                    // the read from the ICS cannot be verified.
                    if (!AskForReadLiveValuesStop() || !VerifyReadFromIcs())
                    {
                        return;
                    }
                    // The result object is seeded with the current selection so the dialog opens
                    // on it. Option keys are passed both raw and translated, and the dialog
                    // returns the raw key.
                    DialogResults.Generic<string> result = new DialogResults.Generic<string>(selection);
                    DialogResult dialogResult = InvokeShowDialog(new LorvatixSelectionForm(this, TranslationKeys.PleaseSelect, result, options.Select(o => new KeyValuePair<string, string>(o.Key, Translations.Translate(o.Key))).ToList(), true, true));
                    if (dialogResult == DialogResult.OK)
                    {
                        selection = result.Value;
                        // Maps the chosen key back to its stored value. `First` requires the
                        // returned key to be one of the option keys.
                        string newValue = options.First(pair => pair.Key.Equals(selection)).Value;
                        entry.DisplayedValue = newValue;
                        // A value picked here is always an option, so the colour is only default
                        // or yellow, never red.
                        InvokeSetTextAndBackColor(label, (newValue.Equals(originalValue) ? LorvatixColors.DefaultBackColor : LorvatixColors.Yellow), selection);
                        InvokeSetToolTip(label, TranslationKeys.UsingIcsValue, selection, entry.Default, options.Any(pair => pair.Value.Equals(originalValue)) ? options.First(pair => pair.Value.Equals(originalValue)).Key : originalValue);
                        LogHandler.Log("New value: {0}", result.Value);
                    }
                };
            }
            // Hidden labels are still created and registered, so reload actions keep updating
            // them.
            if (Program.UserLevel > entry.ViewLevel)
            {
                InvokeSetIsVisible(label, false);
            }
            return label;
        }

        /// <summary>
        /// Adds top-level tabs in a fixed order: Info, then each visible section, then Wheelchair.
        /// Each tab gets its own scroll panel, and `_yOffset` is reset to 5 before that panel is
        /// filled.
        /// </summary>
        private void Settings_Ics4_ShowContent(LorvatixTabControl tabControl, ConfigurationFileIcs4 configFile)
        {
            if (Program.UserLevel <= configFile.Info.View)
            {
				LorvatixScrollPanel panel = new LorvatixScrollPanel();
				InvokeAddTabButton(tabControl, new LorvatixTabButton(ToolTip, panel, Fonts.ButtonLowRegularSmall, new TranslationObject(configFile.Info.Label, configFile.Info.Label) { ForceToolTip = true }, true, false));
				_settingsSubPanels.Add(panel);
				_yOffset = 5;
                Settings_Ics4_ShowInfo(panel, configFile.Info);
            }
            // Only sections visible at the current user level get a tab. The others and all their
            // contents are skipped.
            foreach (SectionElement section in configFile.Sections.Where(s => Program.UserLevel <= s.View))
            {
                LorvatixScrollPanel panel = new LorvatixScrollPanel();
                InvokeAddTabButton(tabControl, new LorvatixTabButton(ToolTip, panel, Fonts.ButtonLowRegularSmall, new TranslationObject(section.Label, section.Label) { ForceToolTip = true }, true, false));
                _settingsSubPanels.Add(panel);
                _yOffset = 5;
                // The tab button already carries the section label, so no title is repeated inside
                // the panel.
                Settings_Ics4_ShowSection(panel, section, false);
            }
            if (Program.UserLevel <= configFile.Wheelchair.View)
            {
                LorvatixScrollPanel panel = new LorvatixScrollPanel();
                InvokeAddTabButton(tabControl, new LorvatixTabButton(ToolTip, panel, Fonts.ButtonLowRegularSmall, new TranslationObject(configFile.Wheelchair.Label, configFile.Wheelchair.Label) { ForceToolTip = true }, true, false));
                _settingsSubPanels.Add(panel);
                _yOffset = 5;
                Settings_Ics4_ShowWheelchair(panel, configFile.Wheelchair);
            }
        }

        /// <summary>
        /// Fills the Info panel with version, chassis id, the last-changed group and the change
        /// log, each gated by its own View level.
        /// </summary>
        private void Settings_Ics4_ShowInfo(LorvatixScrollPanel panel, InfoElement info)
        {
            if (Program.UserLevel <= info.Version.View)
            {
                Settings_Ics4_ShowNameValue(panel, _yOffset, info.Version.Label, info.Version.Value);
            }
            if (Program.UserLevel <= info.ChassieId.View)
            {
                Settings_Ics4_ShowNameValue(panel, _yOffset, info.ChassieId.Label, info.ChassieId.Value);
            }
            if (Program.UserLevel <= info.LastChanged.View)
            {
                // The group title is drawn only when at least one of its three rows is visible, so
                // a heading never stands alone.
                if (Program.UserLevel <= info.LastChanged.Name.View || Program.UserLevel <= info.LastChanged.Device.View || Program.UserLevel <= info.LastChanged.Time.View )
                {
                    // The +5 leaves extra space above a group title compared with ordinary rows.
                    Settings_Ics4_ShowTitle(panel, _yOffset + 5, info.LastChanged.Label);
                    
                    if (Program.UserLevel <= info.LastChanged.Name.View)
                    {
                        Settings_Ics4_ShowNameValue(panel, _yOffset, info.LastChanged.Name.Label, info.LastChanged.Name.Value);
                    }
                    if (Program.UserLevel <= info.LastChanged.Device.View)
                    {
                        Settings_Ics4_ShowNameValue(panel, _yOffset, info.LastChanged.Device.Label, info.LastChanged.Device.Value);
                    }
                    if (Program.UserLevel <= info.LastChanged.Time.View)
                    {
                        Settings_Ics4_ShowNameValue(panel, _yOffset, info.LastChanged.Time.Label, info.LastChanged.Time.Value);
                    }
                }
            }
            // The log title appears only if the log itself and at least one history entry are
            // visible.
            if (Program.UserLevel <= info.Log.View && info.Log.Histories.Any(h => Program.UserLevel <= h.View))
            {
                Settings_Ics4_ShowTitle(panel, _yOffset + 5, info.Log.Label);
                foreach (HistoryElement history in info.Log.Histories.Where(h => Program.UserLevel <= h.View))
                {
                    Settings_Ics4_ShowNameValue(panel, _yOffset, history.Label, history.Value);    
                }
            }
        }

        /// <summary>
        /// Lays out a section recursively. If any subsection is visible, the panel gets a sub-tab
        /// control with a "Settings" tab for the section's own settings and one tab per visible
        /// subsection, each of which recurses in turn. Otherwise the settings are drawn directly on
        /// the panel.
        /// </summary>
        private void Settings_Ics4_ShowSection(LorvatixScrollPanel panel, SectionElement section, bool showSectionLabel)
        {
            if (section.Sections.Any(e => Program.UserLevel <= e.View))
            {
                LorvatixTabControl subTabControl = new LorvatixTabControl(panel);
                _settingsSubTabControls.Add(subTabControl);
                // The Settings tab is created only when the section has settings. `Settings.Count`
                // is not filtered by user level.
                if (section.Settings.Count > 0)
                {
                    LorvatixScrollPanel subPanel = new LorvatixScrollPanel();
                    InvokeAddTabButton(subTabControl, new LorvatixTabButton(ToolTip, subPanel, Fonts.ButtonLowRegularSmall, new TranslationObject(TranslationKeys.TabButtons_Settings, TranslationKeys.TabButtons_Settings) { ForceToolTip = true }, true, false));
                    _settingsSubPanels.Add(subPanel);
                    _yOffset = 5;
                    Settings_Ics4_ShowSettings(subPanel, section, showSectionLabel);
                }
                foreach (SectionElement subsection in section.Sections.Where(e => Program.UserLevel <= e.View))
                {
                    LorvatixScrollPanel subPanel = new LorvatixScrollPanel();
                    InvokeAddTabButton(subTabControl, new LorvatixTabButton(ToolTip, subPanel, Fonts.ButtonLowRegularSmall, new TranslationObject(subsection.Label, subsection.Label) { ForceToolTip = true }, true, false));
                    _settingsSubPanels.Add(subPanel);
                    _yOffset = 5;
                    // Subsections always pass false for `showSectionLabel`, because their tab
                    // button shows the label.
                    Settings_Ics4_ShowSection(subPanel, subsection, false);
                }
            }
            else
            {
                Settings_Ics4_ShowSettings(panel, section, showSectionLabel);
            }
        }

        /// <summary>
        /// Draws an optional section title, the visible notes, and then each setting. Every setting
        /// is resolved through its id definition, which supplies the type, label, value layout and
        /// view level.
        /// </summary>
        private void Settings_Ics4_ShowSettings(LorvatixScrollPanel panel, SectionElement section, bool showSectionLabel)
        {
            if (showSectionLabel)
            {
                Settings_Ics4_ShowTitle(panel, _yOffset, section.Label);
            }
            foreach (AttributesElement note in section.Notes.Where(e => Program.UserLevel <= e.View))
            {
                Settings_Ics4_ShowNote(panel, _yOffset, note.Label);
            }
            foreach (SettingElement setting in section.Settings)
            {
                IdDefinition idDefinition = EnvironmentHandler.IdSettings.GetIdDefinition(setting.Id);
                // Settings whose id has no definition are skipped. A message is shown only for a
                // non-empty id, so blank ids are skipped silently.
                if (idDefinition == null)
                {
                    if (!String.IsNullOrEmpty(setting.Id))
                    {
                        ShowMessage(String.Format("Unknown ID name {0}", setting.Id));
                    }
                    continue;
                }
                // A value-count mismatch is reported, but the setting is still drawn.
                if (idDefinition.Values.Count != setting.Values.Count)
                {
                    ShowMessage(String.Format("Incompatible values count for ID name {0}", setting.Id));
                }
                // Visibility here comes from the id definition's View level, not from the setting
                // element.
                if (Program.UserLevel <= idDefinition.View)
                {
                    switch (idDefinition.Type)
                    {
                        case RnetFtdiHandler.ParameterTypes.Unknown:
                        case RnetFtdiHandler.ParameterTypes.Bool:
                        case RnetFtdiHandler.ParameterTypes.IcsInt16:
                        case RnetFtdiHandler.ParameterTypes.IcsUInt16:
                        case RnetFtdiHandler.ParameterTypes.IcsUInt8:
                        case RnetFtdiHandler.ParameterTypes.IcsSpecial8x2:
                        case RnetFtdiHandler.ParameterTypes.String128:
                        // The link's scalar types, which SettingsId.xml gives its ids.
                        case RnetFtdiHandler.ParameterTypes.Int8:
                        case RnetFtdiHandler.ParameterTypes.Uint8:
                        case RnetFtdiHandler.ParameterTypes.Int16:
                        case RnetFtdiHandler.ParameterTypes.Uint16:
                        case RnetFtdiHandler.ParameterTypes.Int32:
                        case RnetFtdiHandler.ParameterTypes.Uint32:
                        case RnetFtdiHandler.ParameterTypes.Float32:
                            // Scalar types are drawn as one row using value index 0. If the first
                            // value definition has bitmasks, the bitmasked form is used; otherwise
                            // the numeric form.
                            if (idDefinition.Values[0].Bitmasks.Count > 0)
                            {
                                Settings_Ics4_ShowNameValueBitmasked(panel, _yOffset, idDefinition, setting, 0);    
                            }
                            else
                            {
                                Settings_Ics4_ShowNameValueNumeric(panel, _yOffset, idDefinition.Label, idDefinition, setting, 0);
                            }
                            break;
                        case RnetFtdiHandler.ParameterTypes.IcsUInt16Array:
                        case RnetFtdiHandler.ParameterTypes.IcsInt16Array:
                        case RnetFtdiHandler.ParameterTypes.IcsSpecial8x2Array:
                        case RnetFtdiHandler.ParameterTypes.Int16_Array9_StructAssending:
                        case RnetFtdiHandler.ParameterTypes.Int16_Array15_Structure8x2:
                        case RnetFtdiHandler.ParameterTypes.Int16_Array9_2_Structure_8x2_Array:
                        case RnetFtdiHandler.ParameterTypes.Double_Int16_Array10_Structure_8x2_Array:
                            // Array types get a title with the definition label, then one numeric
                            // row per value definition labelled with that value's own label. For
                            // example, three value definitions give a title plus rows for indices
                            // 0, 1 and 2.
                            Settings_Ics4_ShowTitle(panel, _yOffset, idDefinition.Label);
                            for (int i = 0; i < idDefinition.Values.Count; i++)
                            {
                                Settings_Ics4_ShowNameValueNumeric(panel, _yOffset, idDefinition.Values[i].Label, idDefinition, setting, i);    
                            }
                            break;
                        case RnetFtdiHandler.ParameterTypes.MotorConfig:
                        case RnetFtdiHandler.ParameterTypes.LcPortConfig:
                        case RnetFtdiHandler.ParameterTypes.TimeController:
                        case RnetFtdiHandler.ParameterTypes.Backlight:
                        case RnetFtdiHandler.ParameterTypes.DrivingProgram:
                        case RnetFtdiHandler.ParameterTypes.Tsb2Settings:
                        case RnetFtdiHandler.ParameterTypes.MaxSpeedInc:
                            // Structured types are drawn as a table from the definition and
                            // setting together. Types not named in this switch draw nothing.
                            Settings_Ics4_ShowTable(panel, _yOffset, idDefinition, setting);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a sub-tab control inside the Wheelchair panel, even if none of its tabs turns out
        /// to be visible. The master gets one tab and each visible node gets another, all using
        /// fixed English row names.
        /// </summary>
        private void Settings_Ics4_ShowWheelchair(LorvatixScrollPanel panel, WheelchairElement wheelchair)
        {
            LorvatixTabControl tabControl = new LorvatixTabControl(panel);
            _settingsSubTabControls.Add(tabControl);
            if (Program.UserLevel <= wheelchair.Master.View)
            {
                LorvatixScrollPanel subPanel = new LorvatixScrollPanel();
                InvokeAddTabButton(tabControl, new LorvatixTabButton(ToolTip, subPanel, Fonts.ButtonLowRegularSmall, new TranslationObject(wheelchair.Master.Label, wheelchair.Master.Label) { ForceToolTip = true }, true, false));
                _settingsSubPanels.Add(subPanel);
                // Each node tab is a new panel, so the layout cursor restarts at 5 before its rows
                // are added.
                _yOffset = 5;

                Settings_Ics4_ShowNameValue(subPanel, _yOffset, "Node type ID",wheelchair.Master.NodeTypeId.ToString());
                Settings_Ics4_ShowNameValue(subPanel, _yOffset, "Item number", wheelchair.Master.ItemNr.ToString());
                Settings_Ics4_ShowNameValue(subPanel, _yOffset, "Firmware revision", wheelchair.Master.Firmware.ToString());
                Settings_Ics4_ShowNameValue(subPanel, _yOffset, "Firmware file name", wheelchair.Master.FirmwareFile);
                Settings_Ics4_ShowNameValue(subPanel, _yOffset, "Seat plugin revision", wheelchair.Master.SeatPlugin.ToString());
                Settings_Ics4_ShowNameValue(subPanel, _yOffset, "Seat plugin file name", wheelchair.Master.SeatPluginFile);
            }
            foreach (WheelchairNodeElement node in wheelchair.Nodes.Where(e => Program.UserLevel <= e.View))
            {
                LorvatixScrollPanel subPanel = new LorvatixScrollPanel();
                InvokeAddTabButton(tabControl, new LorvatixTabButton(ToolTip, subPanel, Fonts.ButtonLowRegularSmall, new TranslationObject(node.Label, node.Label) { ForceToolTip = true }, true, false));
                _settingsSubPanels.Add(subPanel);
                _yOffset = 5;

                Settings_Ics4_ShowNameValue(subPanel, _yOffset, "Function ID", node.FunctionId.ToString());
                Settings_Ics4_ShowNameValue(subPanel, _yOffset, "Node index", node.FunctionType.ToString());
                Settings_Ics4_ShowNameValue(subPanel, _yOffset, "Node type ID", node.NodeType.ToString());
                Settings_Ics4_ShowNameValue(subPanel, _yOffset, "Item number", node.ItemNr.ToString());
                Settings_Ics4_ShowNameValue(subPanel, _yOffset, "Minimum firmware revision", node.MinFirmware.ToString());
                Settings_Ics4_ShowNameValue(subPanel, _yOffset, "Maximum firmware revision", node.MaxFirmware.ToString());
                Settings_Ics4_ShowNameValue(subPanel, _yOffset, "Firmware file name", node.FirmwareFile);
                // Group titles use `_yOffset + 5` to leave a gap above each block of rows.
                Settings_Ics4_ShowTitle(subPanel, _yOffset + 5, "Calibration");
                Settings_Ics4_ShowNameValue(subPanel, _yOffset, "Current in", node.Calibration.CurrentIn.ToString());
                Settings_Ics4_ShowNameValue(subPanel, _yOffset, "Current out", node.Calibration.CurrentOut.ToString());
                Settings_Ics4_ShowNameValue(subPanel, _yOffset, "Type", node.Calibration.Type.ToString());
                Settings_Ics4_ShowTitle(subPanel, _yOffset + 5, "General");
                Settings_Ics4_ShowNameValue(subPanel, _yOffset, "Error mask", node.General.ErrorsMask.ToString());
                Settings_Ics4_ShowNameValue(subPanel, _yOffset, "Idle current", node.General.IdleCurrent.ToString());
                Settings_Ics4_ShowTitle(subPanel, _yOffset + 5, "Specific");
                Settings_Ics4_ShowNameValue(subPanel, _yOffset, "Default", node.Specific.Default.ToString());
                Settings_Ics4_ShowNameValue(subPanel, _yOffset, "Min", node.Specific.Min.ToString());
                Settings_Ics4_ShowNameValue(subPanel, _yOffset, "Max", node.Specific.Max.ToString());
                Settings_Ics4_ShowNameValue(subPanel, _yOffset, "Speed in", node.Specific.SpeedIn.ToString());
                Settings_Ics4_ShowNameValue(subPanel, _yOffset, "Speed out", node.Specific.SpeedOut.ToString());
                Settings_Ics4_ShowTitle(subPanel, _yOffset + 5, "Parameters");
                // Parameters are listed in stored order, with each parameter's Id used as the row
                // name.
                foreach (ParameterElement parameter in node.Parameters)
                {
                    Settings_Ics4_ShowNameValue(subPanel, _yOffset, parameter.Id, parameter.Value.ToString());
                }
            }
        }
       
        /// <summary>
        /// Adds a bold title at `_xOffset` with width `_nameWidth`. The stored relocate delegate
        /// reads both fields when it runs, so the title follows later changes to the name column.
        /// The y argument lets callers add spacing, and `_yOffset` then moves below the title.
        /// </summary>
        private void Settings_Ics4_ShowTitle(LorvatixScrollPanel panel, int y, string title)
        {
            LorvatixLabel label = new LorvatixLabel(ToolTip, _xOffset, y, _nameWidth, Fonts.BoldSmall, new TranslationObject(title, title) {ForceToolTip = true});
            InvokeAddControl(panel, label);
            _settingsRelocateActions.Add(delegate
                                             {
                                                 label.Redraw(_xOffset, _nameWidth);
                                             });
            _yOffset = Math.Max(_yOffset, label.Bottom + _yOffsetExtra);
        }

        private void Settings_Ics4_ShowNote(LorvatixScrollPanel panel, int y, string note)
        {
            // A note spans three name-column widths so longer text fits on its line. The relocate
            // delegate reapplies the same 3× width using the current `_nameWidth`.
            LorvatixLabel label = new LorvatixLabel(ToolTip, _xOffset, y, 3 * _nameWidth, Fonts.RegularSmall, new TranslationObject(note, note) { ForceToolTip = true });
            InvokeAddControl(panel, label);
            _settingsRelocateActions.Add(delegate
            {
                label.Redraw(_xOffset, 3 * _nameWidth);
            });
            _yOffset = Math.Max(_yOffset, label.Bottom + _yOffsetExtra);
        }
    }
}
