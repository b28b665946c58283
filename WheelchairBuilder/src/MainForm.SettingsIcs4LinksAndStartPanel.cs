/*
 * Checks a value of an Ics4 setting against its link rules, works out which setting ids those
 * links read, and derives the setting's default, minimum and maximum; it also lays out the Start
 * tab of MainForm. A link rule either compares the value with constants stored in the link or
 * reads another setting. To read another setting, the link's Value1 is resolved through
 * EnvironmentHandler.IdSettings to a definition name, and that name is looked up in
 * Program.FileHandler.ConfigurationFileIcs4. If the lookup finds no definition or no setting, the
 * verification, minimum and maximum code treat the link as satisfied or take nothing from it, so
 * results depend on what the loaded configuration file holds at the time. The minimum and maximum
 * come back as text, empty when no bound applies, and Start_InitializePanel creates the Start
 * buttons and info groups as form fields sized from the current size of _panelOfTabButtonStart.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MiriRio;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using WheelchairBuilder;

namespace WheelchairBuilder
{
    public partial class MainForm : LorvatixMainForm
    {
        #region Settings verification

        /// <summary>
        /// Returns true when the value at position index of setting satisfies every link in links,
        /// and false at the first link it breaks.
        /// </summary>
        private bool Settings_Ics4_VerifyLinks(SettingElement setting, int index, List<SettingLink> links)
        {
            // Links are checked in list order and the first failing one returns false, so later
            // links are not evaluated.
            foreach (SettingLink link in links)
            {
                switch (link.Reference)
                {
                    // Value links compare this setting's value at index with constants held in the
                    // link itself; an operation not handled in this inner switch leaves the link
                    // satisfied.
                    case SettingLinkReferences.Value:
                        switch (link.Operation)
                        {
                            case SettingLinkOperations.EqualToOrGreaterThan:
                                // With Value1 = 5, a value of 3 fails and 5 passes, so the bound
                                // is inclusive.
                                if (setting.Values[index].Value < link.Value1)
                                    return false;
                                break;
                            case SettingLinkOperations.EqualToOrLessThen:
                                if (setting.Values[index].Value > link.Value1)
                                    return false;
                                break;
                            // Both ends are inclusive: with Value1 = 2 and Value2 = 8, values 2
                            // and 8 pass while 1 and 9 fail.
                            case SettingLinkOperations.Between:
                                if (setting.Values[index].Value < link.Value1 || setting.Values[index].Value > link.Value2)
                                    return false;
                                break;
                            // The value must be exactly one of the two constants; with 0 and 4,
                            // only 0 or 4 pass.
                            case SettingLinkOperations.EitherOr:
                                if (setting.Values[index].Value != link.Value1 && setting.Values[index].Value != link.Value2)
                                    return false;
                                break;
                        }
                        break;
                    // Setting links read another setting whose id is in Value1; the remaining
                    // fields hold indices and constants as each case below uses them, and an
                    // operation not listed leaves the link satisfied.
                    case SettingLinkReferences.Setting:
                        switch (link.Operation)
                        {
                            case SettingLinkOperations.EqualToOrGreaterThan:
                                // Value2 is the index into the other setting's values and this
                                // value must not be below that entry; for example, an entry of 10
                                // makes 9 fail and 10 pass.
                                IdDefinition idb = EnvironmentHandler.IdSettings.GetIdDefinition((uint)link.Value1);
                                if (idb != null)
                                {
                                    SettingElement settingB = Program.FileHandler.ConfigurationFileIcs4.GetSettingByName(idb.Name);
                                    if (settingB != null && settingB.Values.Count > link.Value2 && setting.Values[index].Value < settingB.Values[link.Value2].Value)
                                        return false;
                                }
                                // continue goes straight to the next link, so a missing
                                // definition, a missing setting or a value list too short for
                                // Value2 leaves this link satisfied.
                                continue;
                            case SettingLinkOperations.EqualToOrLessThen:
                                IdDefinition idc = EnvironmentHandler.IdSettings.GetIdDefinition((uint)link.Value1);
                                if (idc != null)
                                {
                                    SettingElement settingC = Program.FileHandler.ConfigurationFileIcs4.GetSettingByName(idc.Name);
                                    if (settingC != null && settingC.Values.Count > link.Value2 && setting.Values[index].Value > settingC.Values[link.Value2].Value)
                                        return false;
                                }
                                continue;
                            case SettingLinkOperations.Between:
                                IdDefinition idd = EnvironmentHandler.IdSettings.GetIdDefinition((uint)link.Value1);
                                if (idd != null)
                                {
                                    SettingElement settingD = Program.FileHandler.ConfigurationFileIcs4.GetSettingByName(idd.Name);
                                    // The lower bound comes from setting Value1 at index Value2
                                    // and the upper bound from setting Value3 at index Value4;
                                    // each half is skipped on its own when its lookup fails, so
                                    // one bound can still apply.
                                    if (settingD != null && settingD.Values.Count > link.Value2 && setting.Values[index].Value < settingD.Values[link.Value2].Value)
                                        return false;
                                }
                                IdDefinition ide = EnvironmentHandler.IdSettings.GetIdDefinition((uint)link.Value3);
                                if (ide != null)
                                {
                                    SettingElement settingE = Program.FileHandler.ConfigurationFileIcs4.GetSettingByName(ide.Name);
                                    if (settingE != null && settingE.Values.Count > link.Value4 && setting.Values[index].Value > settingE.Values[link.Value4].Value)
                                        return false;
                                }
                                continue;
                            case SettingLinkOperations.EitherOr:
                                IdDefinition idf = EnvironmentHandler.IdSettings.GetIdDefinition((uint)link.Value1);
                                // This setting's current value serves as an index, both into the
                                // definition's value list and into the other setting's values, so
                                // a value at or beyond the definition's count skips the rule.
                                if (idf != null && idf.Values.Count > setting.Values[index].Value)
                                {
                                    // When the lookup succeeds, the other setting's value must
                                    // equal the found link's Value2; otherwise this link fails.
                                    // Later links in the list are still checked.
                                    SettingLink dataSmallLink = idf.Values[setting.Values[index].Value].Links.FirstOrDefault(l => l.Reference == SettingLinkReferences.Value && l.Operation == SettingLinkOperations.EitherOr);
                                    if (dataSmallLink != null)
                                    {
                                        SettingElement settingF = Program.FileHandler.ConfigurationFileIcs4.GetSettingByName(idf.Name);
                                        // If the other setting has too few values for that index,
                                        // the link passes.
                                        if (settingF != null && settingF.Values.Count > setting.Values[index].Value && settingF.Values[setting.Values[index].Value].Value != dataSmallLink.Value2)
                                            return false;
                                    }
                                }
                                continue;
                            // Value1 names the other setting's id, Value2 is the index into that
                            // setting's values and Value3 the value that triggers the rule; when
                            // it matches, this value must equal Value4. The rule is skipped when
                            // the other setting has too few values for Values[link.Value2].
                            case SettingLinkOperations.EitherAnd: //a = setting, b = const, c = value... a != c, fail
                                IdDefinition idg = EnvironmentHandler.IdSettings.GetIdDefinition((uint)link.Value1);
                                if (idg != null)
                                {
                                    SettingElement settingG = Program.FileHandler.ConfigurationFileIcs4.GetSettingByName(idg.Name);
                                    // Example: with Value2 = 0, Value3 = 2 and Value4 = 1, an
                                    // other setting holding 2 at index 0 lets only 1 pass here;
                                    // any other entry at index 0 leaves the link satisfied.
                                    if (settingG != null && settingG.Values.Count > link.Value2 && settingG.Values[link.Value2].Value == link.Value3 && setting.Values[index].Value != link.Value4)
                                        return false;
                                }
                                continue;
                            // Value2 and Value3 are two indices into the other setting; if either
                            // entry equals Value4, this value must equal Value5. For example, with
                            // indices 0 and 3, trigger 1 and required 2, other values [1, 0, 0, 0]
                            // make 2 pass and 3 fail.
                            case SettingLinkOperations.EitherEitherOr:
                                IdDefinition idh = EnvironmentHandler.IdSettings.GetIdDefinition((uint)link.Value1);
                                if (idh != null)
                                {
                                    SettingElement settingH = Program.FileHandler.ConfigurationFileIcs4.GetSettingByName(idh.Name);
                                    if (settingH != null
                                        && (settingH.Values[link.Value2].Value == link.Value4 || settingH.Values[link.Value3].Value == link.Value4)
                                        && (setting.Values[index].Value != link.Value5))
                                        return false;
                                }
                                continue;
                            // Same pattern with three indices (Value2 to Value4), trigger Value5
                            // and required value Value6.
                            case SettingLinkOperations.EitherEitherEitherOr:
                                IdDefinition idi = EnvironmentHandler.IdSettings.GetIdDefinition((uint)link.Value1);
                                if (idi != null)
                                {
                                    SettingElement settingI = Program.FileHandler.ConfigurationFileIcs4.GetSettingByName(idi.Name);
                                    if (settingI != null
                                        && (settingI.Values[link.Value2].Value == link.Value5 || settingI.Values[link.Value3].Value == link.Value5 || settingI.Values[link.Value4].Value == link.Value5)
                                        && (setting.Values[index].Value != link.Value6))
                                        return false;
                                }
                                continue;
                            // Same pattern with four indices (Value2 to Value5), trigger Value6
                            // and required value Value7.
                            case SettingLinkOperations.EitherEitherEitherEitherOr:
                                IdDefinition idi2 = EnvironmentHandler.IdSettings.GetIdDefinition((uint)link.Value1);
                                if (idi2 != null)
                                {
                                    SettingElement settingI2 = Program.FileHandler.ConfigurationFileIcs4.GetSettingByName(idi2.Name);
                                    if (settingI2 != null
                                        && (settingI2.Values[link.Value2].Value == link.Value6 || settingI2.Values[link.Value3].Value == link.Value6 || settingI2.Values[link.Value4].Value == link.Value6 || settingI2.Values[link.Value5].Value == link.Value6)
                                        && (setting.Values[index].Value != link.Value7))
                                        return false;
                                }
                                continue;
                            // Same pattern with five indices (Value2 to Value6), trigger Value7
                            // and required value Value8.
                            case SettingLinkOperations.EitherEitherEitherEitherEitherOr:
                                IdDefinition idi3 = EnvironmentHandler.IdSettings.GetIdDefinition((uint)link.Value1);
                                if (idi3 != null)
                                {
                                    SettingElement settingI3 = Program.FileHandler.ConfigurationFileIcs4.GetSettingByName(idi3.Name);
                                    if (settingI3 != null
                                        && (settingI3.Values[link.Value2].Value == link.Value7 || settingI3.Values[link.Value3].Value == link.Value7 || settingI3.Values[link.Value4].Value == link.Value7 || settingI3.Values[link.Value5].Value == link.Value7 || settingI3.Values[link.Value6].Value == link.Value7)
                                        && (setting.Values[index].Value != link.Value8))
                                        return false;
                                }
                                continue;
                            // This case checks six indices (Value2 to Value7), with trigger Value8
                            // and required value Value9.
                            case SettingLinkOperations.EitherEitherEitherEitherOrOr:
                                IdDefinition idi4 = EnvironmentHandler.IdSettings.GetIdDefinition((uint)link.Value1);
                                if (idi4 != null)
                                {
                                    SettingElement settingI4 = Program.FileHandler.ConfigurationFileIcs4.GetSettingByName(idi4.Name);
                                    if (settingI4 != null
                                        && (settingI4.Values[link.Value2].Value == link.Value8 || settingI4.Values[link.Value3].Value == link.Value8 || settingI4.Values[link.Value4].Value == link.Value8 || settingI4.Values[link.Value5].Value == link.Value8 || settingI4.Values[link.Value6].Value == link.Value8 || settingI4.Values[link.Value7].Value == link.Value8)
                                        && (setting.Values[index].Value != link.Value9))
                                        return false;
                                }
                                continue;
                            // This case checks seven indices (Value2 to Value8), with trigger
                            // Value9 and required value Value10.
                            case SettingLinkOperations.EitherEitherEitherEitherEitherOrOr:
                                IdDefinition idi5 = EnvironmentHandler.IdSettings.GetIdDefinition((uint)link.Value1);
                                if (idi5 != null)
                                {
                                    SettingElement settingI5 = Program.FileHandler.ConfigurationFileIcs4.GetSettingByName(idi5.Name);
                                    if (settingI5 != null
                                        && (settingI5.Values[link.Value2].Value == link.Value9 || settingI5.Values[link.Value3].Value == link.Value9 || settingI5.Values[link.Value4].Value == link.Value9 || settingI5.Values[link.Value5].Value == link.Value9 || settingI5.Values[link.Value6].Value == link.Value9 || settingI5.Values[link.Value7].Value == link.Value9 || settingI5.Values[link.Value8].Value == link.Value9)
                                        && (setting.Values[index].Value != link.Value10))
                                        return false;
                                }
                                continue;
                            // This value may equal Value4 only while the other setting's entry at
                            // index Value2 equals Value3, and any other value passes. For example,
                            // with Value3 = 1 and Value4 = 5, an other entry of 0 makes 5 fail.
                            case SettingLinkOperations.NotEither:
                                IdDefinition notEither = EnvironmentHandler.IdSettings.GetIdDefinition((uint)link.Value1);
                                if (notEither != null)
                                {
                                    SettingElement notEitherSetting = Program.FileHandler.ConfigurationFileIcs4.GetSettingByName(notEither.Name);
                                    if (notEitherSetting != null && notEitherSetting.Values[link.Value2].Value != link.Value3 && setting.Values[index].Value == link.Value4)
                                        return false;
                                }
                                continue;
                            // Two other settings are read: A from Value1 and B from Value5. The
                            // link fails only when this value equals Value8, neither of A's
                            // entries at indices Value2 and Value3 equals Value4, and B's entry at
                            // index Value6 differs from Value7; any one of those matches allows
                            // Value8.
                            case SettingLinkOperations.EitherAndNotEither:
                                IdDefinition definitionA = EnvironmentHandler.IdSettings.GetIdDefinition((uint)link.Value1);
                                IdDefinition definitionB = EnvironmentHandler.IdSettings.GetIdDefinition((uint)link.Value5);
                                if (definitionA != null && definitionB != null)
                                {
                                    SettingElement settingA = Program.FileHandler.ConfigurationFileIcs4.GetSettingByName(definitionA.Name);
                                    SettingElement settingB = Program.FileHandler.ConfigurationFileIcs4.GetSettingByName(definitionB.Name);
                                    // The rule is skipped when either setting is missing, when A
                                    // has no more than Value3 values, or when B has no more than
                                    // Value6 values.
                                    if (settingA != null && settingB != null
                                        && settingA.Values.Count > link.Value3 && settingB.Values.Count > link.Value6
                                        && settingA.Values[link.Value2].Value != link.Value4 && settingA.Values[link.Value3].Value != link.Value4
                                        && settingB.Values[link.Value6].Value != link.Value7
                                        && setting.Values[index].Value == link.Value8)
                                        return false;
                                }
                                continue;
                        }
                        break;
                }
            }
            // Reached when no link failed, including when links is empty.
            return true;
        }

        /// <summary>
        /// Collects the setting's own id plus every id its Setting links read: Value1 of each such
        /// link, Value3 of Between links and Value5 of EitherAndNotEither links, which are the ids
        /// Settings_Ics4_VerifyLinks resolves. Example: id 7 with Between (Value1 12, Value3 15)
        /// and EqualToOrGreaterThan (Value1 12) gives 7, 12 and 15.
        /// </summary>
        private IEnumerable<uint> Settings_Ics4_GetDependentIds(uint id, List<SettingLink> links)
        {
            List<uint> dependentIds = new List<uint>() { id };
            foreach (SettingLink link in links.Where(l => l.Reference == SettingLinkReferences.Setting))
            {
                dependentIds.Add((uint)link.Value1);
                if (link.Operation == SettingLinkOperations.Between)
                    dependentIds.Add((uint)link.Value3);
                if (link.Operation == SettingLinkOperations.EitherAndNotEither)
                    dependentIds.Add((uint)link.Value5);
            }
            return dependentIds.Distinct(); //no need to return duplicates
        }

        /// <summary>
        /// Uses the entry's Default text when it passes IsNotNullOrEmpty and parses as a 32-bit
        /// integer, and otherwise the definition's value at the same index. For example, "12"
        /// yields 12, while "abc" falls back to definition.Values[index].Value.
        /// </summary>
        private int Settings_Ics4_GetDefault(IdDefinition definition, SettingElement setting, int index)
        {
            Int32 d = 0;
            if (setting.Values[index].Default.IsNotNullOrEmpty() && Int32.TryParse(setting.Values[index].Default, out d))
                return d;
            else
                return definition.Values[index].Value;
        }

        /// <summary>
        /// Builds the lower limit for a setting, as text, from its EqualToOrGreaterThan and Between
        /// links; the largest bound collected wins because every one of them must hold. Example:
        /// bounds 3 and 5 return "5", and no usable link returns an empty string.
        /// </summary>
        private string Settings_Ics4_GetMinimum(List<SettingLink> links)
        {
            List<Int32> minimums = new List<Int32>();
            foreach (SettingLink link in links.Where(l => l.Operation == SettingLinkOperations.EqualToOrGreaterThan || l.Operation == SettingLinkOperations.Between))
            {
                switch (link.Reference)
                {
                    case SettingLinkReferences.Value:
                        minimums.Add(link.Value1);
                        break;
                    // For a Setting link the bound is the other setting's value at index Value2,
                    // read as Settings_Ics4_VerifyLinks reads it; a failed lookup adds nothing.
                    case SettingLinkReferences.Setting:
                        IdDefinition definition = EnvironmentHandler.IdSettings.GetIdDefinition((uint)link.Value1);
                        if (definition != null)
                        {
                            SettingElement settingElement = Program.FileHandler.ConfigurationFileIcs4.GetSettingByName(definition.Name);
                            if (settingElement != null && settingElement.Values.Count > link.Value2)
                                minimums.Add(settingElement.Values[link.Value2].Value);
                        }
                        break;
                }
            }
            if (!minimums.Any())
                return String.Empty;
            return minimums.Max(v => v).ToString();
        }

        /// <summary>
        /// Counterpart of Settings_Ics4_GetMinimum: upper bounds come from EqualToOrLessThen and
        /// Between links, and the smallest one wins. Example: bounds 10 and 8 return "8", and none
        /// gives an empty string.
        /// </summary>
        private string Settings_Ics4_GetMaximum(List<SettingLink> links)
        {
            List<Int32> maximums = new List<Int32>();
            foreach (SettingLink link in links)
            {
                switch (link.Reference)
                {
                    case SettingLinkReferences.Value:
                        switch (link.Operation)
                        {
                            case SettingLinkOperations.EqualToOrLessThen:
                                maximums.Add(link.Value1);
                                break;
                            // For a constant Between link the upper bound is Value2, while Value1
                            // is the lower bound used by Settings_Ics4_GetMinimum.
                            case SettingLinkOperations.Between:
                                maximums.Add(link.Value2);
                                break;
                        }
                        break;
                    case SettingLinkReferences.Setting:
                        switch (link.Operation)
                        {
                            case SettingLinkOperations.EqualToOrLessThen:
                                IdDefinition definitionA = EnvironmentHandler.IdSettings.GetIdDefinition((uint)link.Value1);
                                if (definitionA == null)
                                    continue;
                                SettingElement settingElementA = Program.FileHandler.ConfigurationFileIcs4.GetSettingByName(definitionA.Name);
                                if (settingElementA == null || settingElementA.Values.Count <= link.Value2)
                                    continue;
                                maximums.Add(settingElementA.Values[link.Value2].Value);
                                break;
                            // For a Setting Between link the upper bound is read from setting
                            // Value3 at index Value4, matching the upper half of the check in
                            // Settings_Ics4_VerifyLinks.
                            case SettingLinkOperations.Between:
                                IdDefinition definitionB = EnvironmentHandler.IdSettings.GetIdDefinition((uint)link.Value3);
                                if (definitionB != null)
                                {
                                    SettingElement settingElementB = Program.FileHandler.ConfigurationFileIcs4.GetSettingByName(definitionB.Name);
                                    if (settingElementB != null && settingElementB.Values.Count > link.Value4)
                                        maximums.Add(settingElementB.Values[link.Value4].Value);
                                }
                                break;
                        }
                        break;
                }
            }
            if (!maximums.Any())
                return String.Empty;
            return maximums.Min(v => v).ToString();
        }
        #endregion Settings verification

        #region Start

        /// <summary>
        /// Builds the Start tab: a row of file buttons across the top of _panelOfTabButtonStart and
        /// three info groups below it, all sized from the panel's Width and Height at the time of
        /// the call.
        /// </summary>
        private void Start_InitializePanel()
        {
            Int32 buttonSeparation = 10;
            // Both branches give 5, so the row is always laid out for five slots.
            Int32 buttonsInRow = EnvironmentHandler.RunningOnDevelopmentPc ? 5 : 5;
            // Five buttons share the width left after six gaps of buttonSeparation; for example, a
            // 1060-pixel panel gives (1060 - 60) / 5 = 200 pixels per button.
            Int32 buttonWidth = (_panelOfTabButtonStart.Width - (buttonsInRow + 1) * buttonSeparation) / buttonsInRow;
            Int32 buttonX = buttonSeparation;
            _panelOfTabButtonStart.Controls.Add(_startButtonFindMatchingConfigFile = new LorvatixButton(ToolTip, buttonX, buttonSeparation, buttonWidth, Fonts.ButtonRegular, new TranslationObject(TranslationKeys.Actions_FindMatchingConfigFile, TranslationKeys.ToolTipFindMatchingConfigFile), args => MatchingFile_ButtonClick(), true, false));
            // Each following button starts one gap to the right of the previous button's Right
            // edge.
            buttonX = _startButtonFindMatchingConfigFile.Right + buttonSeparation;
            // The callback passes only the first dropped file, or null when none arrive; the
            // extension list is wider on a development or co-development PC.
            _panelOfTabButtonStart.Controls.Add(_startButtonOpenOtherConfigFile = new LorvatixDragDropButton(ToolTip, buttonX, buttonSeparation, buttonWidth, Fonts.ButtonRegular, new TranslationObject(TranslationKeys.Actions_OpenOtherConfigFile, TranslationKeys.ToolTipOpenOtherConfigFile), files => OpenOtherConfigFile_ButtonClick(files.IsNullOrEmpty() ? null : files[0]), true) { Extensions = EnvironmentHandler.RunningOnDevelopmentPc || EnvironmentHandler.RunningOnCoDevelopmentPc ? new List<String> { ".icscfg", ".ics4cfg" } : new List<String> { ".icscfg" }, MultipleFilesAllowed = false });
            buttonX = _startButtonOpenOtherConfigFile.Right + buttonSeparation;
            _panelOfTabButtonStart.Controls.Add(_startButtonOpenBackupConfigFile = new LorvatixButton(ToolTip, buttonX, buttonSeparation, buttonWidth, Fonts.ButtonRegular, new TranslationObject(TranslationKeys.Actions_OpenBackupConfigFile, TranslationKeys.ToolTipOpenBackupConfigFile), args => OpenBackupConfigFile_ButtonClick(), true, false));
            buttonX = _startButtonOpenBackupConfigFile.Right + buttonSeparation;
            // A sub file resets the form only when the callback reports that something was
            // written; a file with no entry meant for this chair is reported to the user.
            _panelOfTabButtonStart.Controls.Add(_startButtonOpenSubFile = new LorvatixDragDropButton(ToolTip, buttonX, buttonSeparation, buttonWidth, Fonts.ButtonRegular, new TranslationObject(TranslationKeys.OpenSubFile, TranslationKeys.ToolTipOpenSubFile), files => SubFile_ButtonClick(files, (anythingWritten, anyNotCompatible) => { if (anyNotCompatible) { ShowMessage(TranslationKeys.IDSE_ONE_OR_MORE_FILES_ARENT_COMPATIBLE.Translate()); } if (anythingWritten) { Status_ClearInfo(); Reset(false, true); } }), true) { Extensions = EnvironmentHandler.RunningOnDevelopmentPc || EnvironmentHandler.RunningOnCoDevelopmentPc ? new List<String> { ".icssub", ".ics4sub" } : new List<String> { ".icssub" }, MultipleFilesAllowed = true });
            buttonX = _startButtonOpenSubFile.Right + buttonSeparation;
            // The definition-file button is created and assigned in every case, so the field is
            // set, but it is added to the panel only on a supported drive or a development PC.
            _startButtonOpenDefFile = new LorvatixDragDropButton(ToolTip, buttonX, buttonSeparation, buttonWidth, Fonts.ButtonRegular, new TranslationObject(TranslationKeys.OpenDefinitionFile, TranslationKeys.ToolTipOpenDefinitionFile), files => DefFile_ButtonClick(files.IsNullOrEmpty() ? null : files[0]), true) { Extensions = EnvironmentHandler.RunningFromSupportedDrive || EnvironmentHandler.RunningOnDevelopmentPc ? new List<String> { ".icsdef", ".ics4def" } : new List<String> { ".icsdef" }, MultipleFilesAllowed = false };
            if (EnvironmentHandler.RunningFromSupportedDrive || EnvironmentHandler.RunningOnDevelopmentPc)
                _panelOfTabButtonStart.Controls.Add(_startButtonOpenDefFile);

            // The first two groups use two thirds of the panel width, split evenly between name
            // and value columns, each plus _extraNameValueWidth; width 1200 with extra 0 gives 400
            // and 400.
            Int32 wwidth = _panelOfTabButtonStart.Width * 2 / 3;
            Int32 nameWidth;
            Int32 valueWidth;
            nameWidth = wwidth / 2 + _extraNameValueWidth;
            valueWidth = wwidth / 2 + _extraNameValueWidth;
            // The locations passed here are provisional; the final positions are set at the end,
            // once all group heights are known.
            _panelOfTabButtonStart.Controls.Add(_startInfoControlGroupWheelchair = new LorvatixInfoControlGroup(ToolTip, _panelOfTabButtonStart.Width / 4, _startButtonFindMatchingConfigFile.Bottom + 100, nameWidth, valueWidth, TranslationKeys.Labels_Wheelchair, new List<LorvatixInfoControl> { (_startInfoControlWheelchairSerialNumber = new LorvatixInfoControl(ToolTip, 0, 0, nameWidth, valueWidth, TranslationKeys.Labels_SerialNumber, WheelchairSerialNumber_LabelClick)) }, 1));

            // This group holds eight info controls, none of them given a click handler.
            _panelOfTabButtonStart.Controls.Add(_startInfoControlGroupIcsSystem = new LorvatixInfoControlGroup(ToolTip, _panelOfTabButtonStart.Width / 4, _startInfoControlGroupWheelchair.Bottom + 100, nameWidth, valueWidth, TranslationKeys.IcsSystem, new List<LorvatixInfoControl> { (_startInfoControlSeatType = new LorvatixInfoControl(ToolTip, 0, 0, nameWidth, valueWidth, TranslationKeys.Labels_SeatType)), (_startInfoControlChassisType = new LorvatixInfoControl(ToolTip, 0, 0, nameWidth, valueWidth, TranslationKeys.Chassis)), (_startInfoControlLatchedDrive = new LorvatixInfoControl(ToolTip, 0, 0, nameWidth, valueWidth, TranslationKeys.DriveLatchStatus)), (_startInfoControlFirmware = new LorvatixInfoControl(ToolTip, 0, 0, nameWidth, valueWidth, TranslationKeys.Labels_FirmwareRevision)), (_startInfoControlModelRevision = new LorvatixInfoControl(ToolTip, 0, 0, nameWidth, valueWidth, TranslationKeys.Labels_ModelRevision)), (_startInfoControlUiRevision = new LorvatixInfoControl(ToolTip, 0, 0, nameWidth, valueWidth, TranslationKeys.UserInterfaceRevision)), (_startInfoControlMasterSerialNumber = new LorvatixInfoControl(ToolTip, 0, 0, nameWidth, valueWidth, TranslationKeys.Labels_SerialNumber)), (_startInfoControlStoredConfigFile = new LorvatixInfoControl(ToolTip, 0, 0, nameWidth, valueWidth, TranslationKeys.StoredConfigFile)) }, 1));

            // The matching-files group is wider: three quarters of the panel, split 40 to 60, so
            // width 1200 with extra 0 gives 360 and 540.
            wwidth = _panelOfTabButtonStart.Width * 3 / 4;
            nameWidth = wwidth * 4 / 10 + _extraNameValueWidth;
            valueWidth = wwidth * 6 / 10 + _extraNameValueWidth;
            // Both entries here take click handlers, as does the wheelchair serial number above.
            _panelOfTabButtonStart.Controls.Add(_startInfoControlGroupMatchingConfigFiles = new LorvatixInfoControlGroup(ToolTip, _panelOfTabButtonStart.Width / 4, _startInfoControlGroupIcsSystem.Bottom + 100, nameWidth, valueWidth, TranslationKeys.Labels_MatchingConfigFiles, new List<LorvatixInfoControl> { (_startInfoControlMatchingConfigFile = new LorvatixInfoControl(ToolTip, 0, 0, nameWidth, valueWidth, TranslationKeys.Labels_MatchingConfigFile, MatchingConfigFile_LabelClick)), (_startInfoControlMoreRecentConfigFile = new LorvatixInfoControl(ToolTip, 0, 0, nameWidth, valueWidth, TranslationKeys.Labels_MoreRecentConfigFile, MoreRecentConfigFile_LabelClick)) }, 1));

            // Spare height below the buttons is divided into quarters: half a quarter goes above
            // the first group and a full quarter between each pair, leaving one and a half below.
            // Example: height 900, button bottom 60 and group heights 100, 300 and 120 give diff
            // 80, so the groups start at 100, 280 and 660 and end at 780.
            Int32 diff = (_panelOfTabButtonStart.Height - _startButtonFindMatchingConfigFile.Bottom - _startInfoControlGroupWheelchair.Height - _startInfoControlGroupIcsSystem.Height - _startInfoControlGroupMatchingConfigFiles.Height) / 4;
            // Each group is centered horizontally, its x being half the width the panel has left
            // beside it.
            _startInfoControlGroupWheelchair.Location = new Point((_panelOfTabButtonStart.Width - _startInfoControlGroupWheelchair.Width) / 2, _startButtonFindMatchingConfigFile.Bottom + diff / 2);
            _startInfoControlGroupIcsSystem.Location = new Point((_panelOfTabButtonStart.Width - _startInfoControlGroupIcsSystem.Width) / 2, _startInfoControlGroupWheelchair.Bottom + diff);
            _startInfoControlGroupMatchingConfigFiles.Location = new Point((_panelOfTabButtonStart.Width - _startInfoControlGroupMatchingConfigFiles.Width) / 2, _startInfoControlGroupIcsSystem.Bottom + diff);
        }

        #endregion Start
    }
}
