/*
 * Builds a settings page in a scroll panel from a tree of configuration entries, one row at a
 * time. Settings_Ics3_ShowContent walks the entries the user level may view, draws a name label
 * for each, and then shows it as a table, a nested group, a note, a combo or a numeric value.
 * Every Show helper adds a control and pushes the shared _yOffset below it, so the order of calls
 * decides the vertical layout. Each control also registers a redraw callback in
 * _settingsRelocateActions, which recomputes x and width from the current layout fields. Numeric
 * value labels register reload actions and can open an input dialog, and "copy" buttons copy "cp"
 * values between matching "axis" entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MiriRio;
using static MiriRio.DialogResults;
using static MiriRio.ConfigurationFileEntry;
using static MiriRio.ExtensionMethods;
using static MiriRio.LogHandler;
using static MiriRio.LorvatixColors;
using static MiriRio.Fonts;
using Label = MiriRio.LorvatixLabel;

namespace WheelchairBuilder
{
    public partial class MainForm : LorvatixMainForm
    {
        /// <summary>
        /// Recurses for groups and parameter lists. A nested call starts on a new row because the
        /// group's name label has already moved _yOffset down.
        /// </summary>
        private void Settings_Ics3_ShowContent(LorvatixScrollPanel panel, List<ConfigurationFileEntry> entries)
        {
            // An entry is shown only when Program.UserLevel is at or below its ViewLevel, so a
            // smaller user level sees more entries.
            foreach (var entry in entries.Where(e => Program.UserLevel <= e.ViewLevel))
            {
                var hasValue = entry.Value.IsNotNullOrEmpty();
                var hasEntriesWithValueOrType = entry.SubEntries.Any(e => e.Value.IsNotNullOrEmpty() || e.Type.IsNotNullOrEmpty());
                var label = entry.LabelToDisplay;
                var type = entry.Type;
                var note = type.Equals("note", StringComparison.InvariantCultureIgnoreCase);
                var isTable = type.Equals("table", StringComparison.InvariantCultureIgnoreCase);
                var isParameterList = type.Equals("parameterlist", StringComparison.InvariantCultureIgnoreCase);
                var isCombo = type.Equals("combo", StringComparison.InvariantCultureIgnoreCase);

                // Captured before any label is drawn, so the name and its value share this row
                // even after ShowName moves _yOffset.
                var nextY = _yOffset;

                // Marks rows that act as headings, with no value of their own. Examples are a
                // group whose children carry a value or type, a parameter list, or a table. These
                // headings are drawn bold.
                var onlyOnName = !hasValue && hasEntriesWithValueOrType || isParameterList || isTable;

                if (!note)
                {
                    // Adds a 5-pixel gap above a heading unless it is at the very top of the
                    // panel.
                    if (onlyOnName && nextY > 5)
                    {
                        nextY += 5;
                    }

                    // A plain group heading has no value column beside it, so it gets twice the
                    // name width. Table and parameter-list headings keep the normal width because
                    // their columns start next to the name.
                    var nameLabel = Settings_Ics3_ShowName(panel, _xOffset, nextY, !hasValue && hasEntriesWithValueOrType && !isParameterList && !isTable ? _nameWidth * 2 : _nameWidth, onlyOnName ? BoldSmall : RegularSmall, label);
                    // The lambda reads _xOffset and _nameWidth when it runs, not now, so a later
                    // relayout uses the new widths. Redraw takes only x and width, so the vertical
                    // position stays fixed.
                    _settingsRelocateActions.Add(() => nameLabel.Redraw(_xOffset, !hasValue && hasEntriesWithValueOrType && !isParameterList && !isTable ? _nameWidth * 2 : _nameWidth));
                }

                // The operands of && bind before ||, so the group test below means (no value and
                // children with value or type) or parameter list.
                if (isTable)
                {
                    Settings_Ics3_ShowTable(panel, nextY, entry);
                }
                else if (!hasValue && hasEntriesWithValueOrType || isParameterList)
                {
                    // The child entries go through the same view-level filter and dispatch.
                    Settings_Ics3_ShowContent(panel, entry.SubEntries);
                }
                else if (note)
                {
                    // A note has no name label of its own. Its text spans the full row from the
                    // left edge.
                    Settings_Ics3_ShowNote(panel, nextY, entry.NoteValue);
                }
                else if (isCombo)
                {
                    // The value area spans _valueWidthScale value widths and starts one _xOffset
                    // gap after the name column.
                    var valueLabel = Settings_Ics3_ShowValueSelection(panel, _xOffset + _nameWidth + _xOffset, nextY, _valueWidth * _valueWidthScale, entry);
                    _settingsRelocateActions.Add(() => valueLabel.Redraw(_xOffset + _nameWidth + _xOffset, _valueWidth * _valueWidthScale));

                    // A child named "note" is drawn as a text label to the right of the combo.
                    if (entry.SubEntries.Any(e => e.Name.Equals("note", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        // The note fills the rest of an eight-column grid. For example, with
                        // _valueWidthScale 2 it is 6 value widths plus 5 table gaps wide.
                        var valueNote = Settings_Ics3_ShowName(panel, _xOffset + _nameWidth + _xOffset + _valueWidth * _valueWidthScale + _xTableOffset, nextY, (8 - _valueWidthScale) * _valueWidth + (7 - _valueWidthScale) * _xTableOffset, RegularSmall, entry.SubEntries.First(e => e.Name.Equals("note", StringComparison.InvariantCultureIgnoreCase)).Label);
                        _settingsRelocateActions.Add(() => valueNote.Redraw(_xOffset + _nameWidth + _xOffset + _valueWidth * _valueWidthScale + _xTableOffset, (8 - _valueWidthScale) * _valueWidth + (7 - _valueWidthScale) * _xTableOffset));
                    }
                }
                else
                {
                    // Any other entry, including one with an empty or unknown type, is drawn as a
                    // numeric or text value label.
                    var valueLabel = Settings_Ics3_ShowValueNumeric(panel, _xOffset + _nameWidth + _xOffset, nextY, _valueWidth * _valueWidthScale, entry);
                    _settingsRelocateActions.Add(() => valueLabel.Redraw(_xOffset + _nameWidth + _xOffset, _valueWidth * _valueWidthScale));
                }
            }
        }

        /// <summary>
        /// Draws a header row of column titles at y, then one row per visible sub-entry. Column i
        /// starts at name column + i × (_valueWidth + _xTableOffset).
        /// </summary>
        private void Settings_Ics3_ShowTable(LorvatixScrollPanel panel, int y, ConfigurationFileEntry entry)
        {
            var names = entry.TableLabels;

            for (var i = 0; i < names.Count; i++)
            {
                // A C# for-loop variable is shared across iterations. Without this copy every
                // redraw lambda would see the final value of i.
                var i2 = i;

                // The header labels move _yOffset below the header row, which is where the first
                // data row begins.
                var label = Settings_Ics3_ShowName(panel, _xOffset + _nameWidth + _xOffset + i * (_valueWidth + _xTableOffset), y, _valueWidth, BoldSmall, names[i]);
                _settingsRelocateActions.Add(() => label.Redraw(_xOffset + _nameWidth + _xOffset + i2 * (_valueWidth + _xTableOffset), _valueWidth));
            }

            for (var i = 0; i < entry.SubEntries.Count; i++)
            {
                var subEntry = entry.SubEntries[i];
                // Only the rows are filtered here. The cells inside a row are not filtered, and a
                // hidden numeric cell is made invisible by ShowValueNumeric.
                if (Program.UserLevel > subEntry.ViewLevel)
                {
                    continue;
                }

                // Each row starts below whatever was drawn last, because every helper has raised
                // _yOffset.
                y = _yOffset;

                var nameLabel = Settings_Ics3_ShowName(panel, _xOffset, y, _nameWidth, RegularSmall, subEntry.LabelToDisplay);
                _settingsRelocateActions.Add(() => nameLabel.Redraw(_xOffset, _nameWidth));

                // A "copy" row holds a single button across all 8 columns and their 7 gaps, and no
                // cells.
                if (subEntry.Type.Equals("copy", StringComparison.InvariantCultureIgnoreCase))
                {
                    var button = Settings_Ics3_ShowButton(panel, _xOffset + _nameWidth + _xOffset, y, _valueWidth * 8 + _xTableOffset * 7, ButtonLowRegularSmall, subEntry.ButtonLabel, subEntry);
                    _settingsRelocateActions.Add(() => button.Redraw(_xOffset + _nameWidth + _xOffset, _valueWidth * 8 + _xTableOffset * 7));
                    continue;
                }

                // Cells are placed by their index j, so the j-th child falls under the j-th
                // header.
                for (var j = 0; j < subEntry.SubEntries.Count; j++)
                {
                    var j2 = j;

                    var subSubEntry = subEntry.SubEntries[j];
                    // A "note" child fills from column j to the end of the 8-column span. The loop
                    // continues, so any later children are still drawn.
                    if (subSubEntry.Name.Equals("note", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var labelNote = Settings_Ics3_ShowName(panel, _xOffset + _nameWidth + _xOffset + j * (_valueWidth + _xTableOffset), y, (8 - j) * _valueWidth + (7 - j) * _xTableOffset, RegularSmall, subSubEntry.Label);
                        _settingsRelocateActions.Add(() => labelNote.Redraw(_xOffset + _nameWidth + _xOffset + j2 * (_valueWidth + _xTableOffset), (8 - j2) * _valueWidth + (7 - j2) * _xTableOffset));
                        continue;
                    }

                    // The type is lower-cased, so "Combo" and "COMBO" also give a selection cell.
                    var type = subSubEntry.Type.ToLower();

                    switch (type)
                    {
                        case "combo":
                            var labelCombo = Settings_Ics3_ShowValueSelection(panel, _xOffset + _nameWidth + _xOffset + j * (_valueWidth + _xTableOffset), y, _valueWidth, subSubEntry);
                            _settingsRelocateActions.Add(() => labelCombo.Redraw(_xOffset + _nameWidth + _xOffset + j2 * (_valueWidth + _xTableOffset), _valueWidth));
                            break;

                        default:
                            var labelValue = Settings_Ics3_ShowValueNumeric(panel, _xOffset + _nameWidth + _xOffset + j * (_valueWidth + _xTableOffset), y, _valueWidth, subSubEntry);
                            _settingsRelocateActions.Add(() => labelValue.Redraw(_xOffset + _nameWidth + _xOffset + j2 * (_valueWidth + _xTableOffset), _valueWidth));
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Creates a button that adds itself to the panel and moves _yOffset down. It returns the
        /// button so the caller can register its redraw. The click handler copies values from the
        /// single CopyFrom entry into every CopyTo entry.
        /// </summary>
        private LorvatixButton Settings_Ics3_ShowButton(LorvatixScrollPanel panel, int x, int y, int width, LorvatixFont font, string text, ConfigurationFileEntry entry)
        {
            var button = new LorvatixButton(
                ToolTip,
                x, y, width,
                font,
                new TranslationObject(text, text)
                {
                    ForceToolTip = true
                },
                delegate (List<string> args)
                {
                    LogNewSection("Setting {0}", entry.LevelString);

                    // The copy stops unless both checks pass: the live-value stop prompt and the
                    // read verification.
                    if (!AskForReadLiveValuesStop() || !VerifyReadFromIcs())
                    {
                        return;
                    }

                    // With CopyFrom or CopyTo empty, the click does nothing after the checks.
                    if (entry.CopyFrom.IsNotNullOrEmpty() && entry.CopyTo.IsNotNullOrEmpty())
                    {
                        var copyFromEntries = entry.CopyFromEntry;
                        var copyToEntries = entry.CopyToEntry;

                        // A missing target, a missing source or more than one source is logged and
                        // reported as an incorrect configuration file, and nothing is copied.
                        if (copyToEntries.IsNullOrEmpty())
                        {
                            Log("There are no entries \"{0}\" in the configuration file to copy to", entry.CopyTo);
                            ShowMessage(TranslationKeys.WheelchairSeatSystemSettings_IncorrectConfigurationFile);
                            return;
                        }

                        if (copyFromEntries.IsNullOrEmpty())
                        {
                            Log("There are no entries \"{0}\" in the configuration file to copy from", entry.CopyFrom);
                            ShowMessage(TranslationKeys.WheelchairSeatSystemSettings_IncorrectConfigurationFile);
                            return;
                        }

                        if (copyFromEntries.Count > 1)
                        {
                            Log("There are too many entries \"{0}\" in the configuration file to copy from", entry.CopyFrom);
                            ShowMessage(TranslationKeys.WheelchairSeatSystemSettings_IncorrectConfigurationFile);
                            return;
                        }

                        // Axes and their "cp" children are matched by position, so each target is
                        // expected to list them in the same order as the source.
                        var axisFrom = copyFromEntries[0].SubEntries.Where(copy => copy.Name.Equals("axis", StringComparison.InvariantCultureIgnoreCase)).ToList();

                        foreach (var copyTo in copyToEntries)
                        {
                            var axisTo = copyTo.SubEntries.Where(copy => copy.Name.Equals("axis", StringComparison.InvariantCultureIgnoreCase)).ToList();

                            for (var i = 0; i < axisFrom.Count; i++)
                            {
                                var axisFromEntry = axisFrom[i];
                                var axisToEntry = axisTo[i];

                                var cpFrom = axisFromEntry.SubEntries.Where(copy => copy.Name.Equals("cp", StringComparison.InvariantCultureIgnoreCase)).ToList();
                                var cpTo = axisToEntry.SubEntries.Where(copy => copy.Name.Equals("cp", StringComparison.InvariantCultureIgnoreCase)).ToList();

                                for (var j = 0; j < cpFrom.Count; j++)
                                {
                                    // Source values of exactly "32000" are skipped, and the target
                                    // keeps its current value.
                                    if (cpFrom[j].Value == "32000")
                                    {
                                        continue;
                                    }

                                    var valueToDisplay = cpFrom[j].DisplayedValue;
                                    cpTo[j].DisplayedValue = valueToDisplay;
                                    // Reads the value back from the target so the label shows what
                                    // the entry now reports after the assignment.
                                    var valueToDisplayUpdated = cpTo[j].DisplayedValue;

                                    // A target that was never drawn has no label. Its value is
                                    // still copied, and only the display update is skipped.
                                    if (cpTo[j].UiLabel == null)
                                    {
                                        continue;
                                    }

                                    // The unit is shown only when the copied value parses as an
                                    // int.
                                    var numeric = int.TryParse(valueToDisplay, out var valueAsInt);
                                    var unit = numeric ? cpTo[j].Unit : string.Empty;
                                    var min = cpTo[j].Min;
                                    var max = cpTo[j].Max;

                                    // The colour compares the source value with the target's
                                    // OriginalValue: yellow when they differ, the default colour
                                    // when they match.
                                    InvokeSetTextAndBackColor(cpTo[j].UiLabel, valueToDisplay.Equals(cpTo[j].OriginalValue) ? DefaultBackColor : Yellow, "{0}{1}", valueToDisplayUpdated, valueToDisplayUpdated.IsNullOrEmpty() ? string.Empty : unit);
                                    InvokeSetToolTip(cpTo[j].UiLabel, numeric ? TranslationKeys.Setting_Max_Min_Default_HardCoded_Current : TranslationKeys.Setting_Max_Min_Default_HardCoded, string.Format("{0}{1}", valueToDisplayUpdated, unit), string.Format("{0}{1}", cpTo[j].Default, cpTo[j].Default.IsNullOrEmpty() ? string.Empty : unit), string.Format("{0}{1}", cpTo[j].OriginalValue, unit), string.Format("{0}{1}", min, unit), string.Format("{0}{1}", max, unit));
                                }
                            }
                        }
                    }
                },
                true,
                false);

            InvokeAddControl(panel, button);

            // _yOffset only grows, so a control placed higher in the same row never pulls it back
            // up.
            _yOffset = Math.Max(_yOffset, button.Bottom + _yOffsetExtra);

            return button;
        }

        /// <summary>
        /// A note spans the name column, one gap and the full 8-column value grid, and it advances
        /// _yOffset below itself.
        /// </summary>
        private void Settings_Ics3_ShowNote(LorvatixScrollPanel panel, int y, string note)
        {
            var label = new Label(
                ToolTip,
                _xOffset, y, _nameWidth + _xOffset + 8 * _valueWidth + 7 * _xTableOffset,
                RegularSmall,
                new TranslationObject(note, note)
                {
                    ForceToolTip = true
                });

            InvokeAddControl(panel, label);
            _settingsRelocateActions.Add(() => label.Redraw(_xOffset, _nameWidth + _xOffset + 8 * _valueWidth + 7 * _xTableOffset));
            _yOffset = Math.Max(_yOffset, label.Bottom + _yOffsetExtra);
        }

        /// <summary>
        /// Draws a name label and a numeric value on the same row y. The name's redraw is
        /// registered here.
        /// </summary>
        private void Settings_Ics3_ShowNameValueNumeric(LorvatixScrollPanel panel, int y, string name, ConfigurationFileEntry entry)
        {
            var labelName = new Label(
                ToolTip,
                _xOffset, y, _nameWidth,
                RegularSmall,
                new TranslationObject(name, name)
                {
                    ForceToolTip = true
                });

            InvokeAddControl(panel, labelName);
            _settingsRelocateActions.Add(() => labelName.Redraw(_xOffset, _nameWidth));
            _yOffset = Math.Max(_yOffset, labelName.Bottom + _yOffsetExtra);

            var labelValue = Settings_Ics3_ShowValueNumeric(panel, _xOffset + _nameWidth + _xOffset, y, _valueWidth * _valueWidthScale, entry);
            _settingsRelocateActions.Add(() => labelValue.Redraw(_xOffset + _nameWidth + _xOffset, _valueWidth * _valueWidthScale));
        }

        /// <summary>
        /// Adds a label and advances _yOffset, but it registers no redraw. Each caller adds its own
        /// relocate action.
        /// </summary>
        private Label Settings_Ics3_ShowName(LorvatixScrollPanel panel, int x, int y, int width, LorvatixFont font, string text)
        {
            var label = new Label(
                ToolTip,
                x, y, width,
                font,
                new TranslationObject(text, text)
                {
                    ForceToolTip = true
                });

            InvokeAddControl(panel, label);
            _yOffset = Math.Max(_yOffset, label.Bottom + _yOffsetExtra);

            return label;
        }

        /// <summary>
        /// Creates the value label for one entry and links it to the entry through UiLabel. It
        /// registers reload actions, and when the user may edit the value it adds a click handler
        /// that opens a numeric dialog.
        /// </summary>
        private Label Settings_Ics3_ShowValueNumeric(LorvatixScrollPanel panel, int x, int y, int width, ConfigurationFileEntry entry)
        {
            var originalValue = entry.OriginalValue;
            var valueToDisplay = entry.DisplayedValue;
            var unit = entry.Unit;
            var min = entry.Min;
            var max = entry.Max;

            var valueAsInt = 0;
            // A value counts as numeric only if it parses as an int and the entry Id is outside
            // 68–75. Only numeric values get range colouring.
            var numeric = int.TryParse(valueToDisplay, out valueAsInt) && (entry.Id < 68 || entry.Id > 75);
            // A value equal to IgnoreValue.Value is not numeric but is still editable.
            var dash = valueToDisplay == IgnoreValue.Value;

            // Text is empty for a live value not yet read; otherwise it is the value plus the
            // unit, with the unit left out when the value is empty. Tooltip arguments, in order:
            // current, default, original, min, max.
            var labelValue = new Label(
                ToolTip,
                x, y, width,
                RegularSmall,
                new TranslationObject(
                    entry.LiveValue && !entry.LiveValueRead ? string.Empty : string.Format("{0}{1}", valueToDisplay, valueToDisplay.IsNullOrEmpty() ? string.Empty : unit),
                    entry.LiveValue ? TranslationKeys.Setting_WillBeReadLive : (numeric || dash) ? TranslationKeys.Setting_Max_Min_Default_HardCoded_Current : TranslationKeys.Setting_Max_Min_Default_HardCoded,
                    string.Format("{0}{1}", valueToDisplay, unit),
                    string.Format("{0}{1}", entry.Default, entry.Default.IsNullOrEmpty() ? string.Empty : unit),
                    string.Format("{0}{1}", originalValue, unit),
                    string.Format("{0}{1}", min, unit),
                    string.Format("{0}{1}", max, unit))
                {
                    ForceToolTip = true
                });
            // Red when a non-live numeric value is outside [min, max], yellow when the value is
            // live or differs from the original, and the default colour otherwise. For example,
            // with min 0 and max 100, "150" is red, and "50" with original "40" is yellow.
            labelValue.BackColor = (!entry.LiveValue && numeric && (valueAsInt < min || valueAsInt > max) ? Red : entry.LiveValue || !valueToDisplay.Equals(originalValue) ? Yellow : DefaultBackColor);

            labelValue.Underlineable = true;

            var valueLabel = labelValue;

            // The copy button finds and updates this label through entry.UiLabel.
            entry.UiLabel = valueLabel;
            _settingsEntriesWithControl.Add(entry);
            InvokeAddControl(panel, valueLabel);

            _yOffset = Math.Max(_yOffset, valueLabel.Bottom + _yOffsetExtra);

            // The reload action shares the locals valueToDisplay, numeric and dash with the click
            // handler. The colour still compares with the originalValue captured at creation,
            // while the tooltip reads entry.OriginalValue as it is now. Its tooltip key checks
            // only numeric, not dash.
            Action ra = delegate
            {
                valueToDisplay = entry.DisplayedValue;
                valueAsInt = 0;
                numeric = int.TryParse(valueToDisplay, out valueAsInt) && (entry.Id < 68 || entry.Id > 75);
                dash = valueToDisplay == IgnoreValue.Value;

                InvokeSetTextAndBackColor(valueLabel, !entry.LiveValue && numeric && (valueAsInt < min || valueAsInt > max) ? Red : entry.LiveValue || !valueToDisplay.Equals(originalValue) ? Yellow : DefaultBackColor, entry.LiveValue && !entry.LiveValueRead ? string.Empty : "{0}{1}", valueToDisplay, valueToDisplay.IsNullOrEmpty() ? string.Empty : unit);
                InvokeSetToolTip(valueLabel, entry.LiveValue ? TranslationKeys.Setting_WillBeReadLive : numeric ? TranslationKeys.Setting_Max_Min_Default_HardCoded_Current : TranslationKeys.Setting_Max_Min_Default_HardCoded, string.Format("{0}{1}", entry.DisplayedValue, unit), string.Format("{0}{1}", entry.Default, entry.Default.IsNullOrEmpty() ? string.Empty : unit), string.Format("{0}{1}", entry.OriginalValue, unit), string.Format("{0}{1}", min, unit), string.Format("{0}{1}", max, unit));
            };

            // Every value label reloads with the whole page. Labels with a nonzero Id can also be
            // reloaded on their own by Id.
            _settingsReloadAllActions.Add(ra);

            if (entry.Id > 0)
            {
                _settingsReloadIdActions.Add(new KeyValuePair<uint, Action>(entry.Id, ra));
            }

            // The editing path is open only for non-live entries within the user's EditLevel, and
            // only when the value is numeric or dash.
            if (!entry.LiveValue && Program.UserLevel <= entry.EditLevel)
            {
                if (numeric || dash)
                {
                    InvokeSetIsEnabled(valueLabel, true);
                    valueLabel.ClickAction = delegate
                    {
                        LogNewSection("Setting {0}", entry.LevelString);

                        if (!AskForReadLiveValuesStop() || !VerifyReadFromIcs())
                        {
                            return;
                        }

                        // Only Ids 1 to 16 offer the ignore option in the dialog.
                        var hasIgnoreOption = (entry.Id >= 1 && entry.Id <= 16) ? true : false;
                        var numericResult = new Generic<long>(0);
                        // The dialog writes its result into numericResult. The entry is changed
                        // only when the dialog returns OK.
                        var result = InvokeShowDialog(new LorvatixNumericInputForm(this, TranslationKeys.NewValue, numericResult, min, max, hasIgnoreOption, true));

                        if (result == DialogResult.OK)
                        {
                            var newValue = numericResult.Value.ToString();
                            entry.DisplayedValue = newValue;
                            valueToDisplay = entry.DisplayedValue;
                            valueAsInt = 0;
                            numeric = int.TryParse(valueToDisplay, out valueAsInt) && (entry.Id < 68 || entry.Id > 75);
                            dash = valueToDisplay == IgnoreValue.Value;

                            // An out-of-range result is red unless it is IgnoreValue.Key with the
                            // ignore option on. An original equal to IgnoreValue.Value is compared
                            // as the string of IgnoreValue.Key, since the dialog returns a number.
                            InvokeSetTextAndBackColor(valueLabel, (numericResult.Value < min || numericResult.Value > max) && !(hasIgnoreOption && numericResult.Value == IgnoreValue.Key) ? Red : newValue.Equals(originalValue == IgnoreValue.Value ? IgnoreValue.Key.ToString() : originalValue) ? DefaultBackColor : Yellow, "{0}{1}", valueToDisplay, valueToDisplay.IsNullOrEmpty() ? string.Empty : unit);
                            InvokeSetToolTip(valueLabel, TranslationKeys.Setting_Max_Min_Default_HardCoded_Current, string.Format("{0}{1}", valueToDisplay, unit), string.Format("{0}{1}", entry.Default, entry.Default.IsNullOrEmpty() ? string.Empty : unit), string.Format("{0}{1}", originalValue, unit), string.Format("{0}{1}", min, unit), string.Format("{0}{1}", max, unit));

                            Log("New value: {0}", numericResult.Value);
                        }
                    };
                }
            }

            // The label is still created and registered, so reloads and copies keep updating it
            // even when the user may not see it.
            if (Program.UserLevel > entry.ViewLevel)
            {
                InvokeSetIsVisible(valueLabel, false);
            }

            return valueLabel;
        }
    }
}
