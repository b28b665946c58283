/*
 * Applies sub-file contents to a connected wheelchair system as chains of asynchronous callbacks,
 * and opens configuration files from disk. For the ICS3 format, each entry's model and UI
 * requirements are checked in turn. Its parameters, LIN parameters and JSM icons are then written
 * one at a time, each success callback starting the next step and a failure ending the chain
 * through actionFailed. For the ICS4 format, each subset's conditions are read back from the
 * system and compared, and a subset whose conditions all match has its settings written as one
 * batch. The chain shares _entriesHandled and _anyNotMeantForThisSystem and consumes its work
 * lists from the front.
 */
using MiriRio;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace WheelchairBuilder
{
    public partial class MainForm : LorvatixMainForm
    {
        #region "EventHandlers"

        /// <summary>
        /// Checks the entry's model requirements one per call, removing each from the front of
        /// modelRequirements and recursing while they pass. The first failing requirement skips the
        /// whole entry by moving on to the next sub-file entry, so nothing of it is written. When
        /// the list is empty it continues with the UI requirements. Example: a requirement with
        /// test method "ge" and value 3 passes for model 5 and fails for model 2.
        /// </summary>
        private void SubFile_Ics3_HandleNextModelRequirement(LorvatixDialogResultForm form, Action<bool, bool> actionSucceeded, Action actionFailed, List<SubFileEntry> entries, SubFileEntry entry, List<List<KeyValuePair<string, string>>> modelRequirements, UInt32 model, List<string> paths, bool anythingWritten)
        {
            if (modelRequirements.Count > 0)
            {
                var modelRequirement = modelRequirements[0];
                modelRequirements.RemoveAt(0);
                if (SubFile_Ics3_VerifyValue(new SubFileEntryRequirement(modelRequirement), (int)model))
                {
                    SubFile_Ics3_HandleNextModelRequirement(form, actionSucceeded, actionFailed, entries, entry, modelRequirements, model, paths, anythingWritten);
                }
                else
                {
                    SubFile_Ics3_HandleNextSubFileEntry(form, actionSucceeded, actionFailed, entries, paths, anythingWritten);
                }
            }
            else
            {
                // The entry's UI requirements are copied into a new list so the RemoveAt calls
                // further on empty the copy and leave the entry itself unchanged.
                var uiRequirements = new List<List<KeyValuePair<string, string>>>();
                uiRequirements.AddRange(entry.UiRequirements);

                // The UI revision is only read from the system when there is at least one UI
                // requirement. Otherwise 0 is passed, which is never compared because the list is
                // empty, and the chain goes straight on to the parameters.
                if (uiRequirements.Count > 0)
                {
                    ConnectionHandler.RnetCommunicationHandler.ReadUiRevision((ui) => SubFile_Ics3_HandleNextUiRequirement(form, actionSucceeded, actionFailed, entries, entry, uiRequirements, ui, paths, anythingWritten), () => ShowMessage(form, TranslationKeys.SendRnetStringFailedMessageText, actionFailed));
                }
                else
                {
                    SubFile_Ics3_HandleNextUiRequirement(form, actionSucceeded, actionFailed, entries, entry, uiRequirements, 0, paths, anythingWritten);
                }
            }
        }

        /// <summary>
        /// Applies the model check's pattern to the UI revision: each requirement is taken from the
        /// front and verified, and a failure skips to the next sub-file entry. Once all pass, the
        /// entry counts as handled and its parameters are written.
        /// </summary>
        private void SubFile_Ics3_HandleNextUiRequirement(LorvatixDialogResultForm form, Action<bool, bool> actionSucceeded, Action actionFailed, List<SubFileEntry> entries, SubFileEntry entry, List<List<KeyValuePair<string, string>>> uiRequirements, UInt32 ui, List<string> paths, bool anythingWritten)
        {
            if (uiRequirements.Count > 0)
            {
                var uiRequirement = uiRequirements[0];
                uiRequirements.RemoveAt(0);
                if (SubFile_Ics3_VerifyValue(new SubFileEntryRequirement(uiRequirement), (int)ui))
                {
                    SubFile_Ics3_HandleNextUiRequirement(form, actionSucceeded, actionFailed, entries, entry, uiRequirements, ui, paths, anythingWritten);
                }
                else
                {
                    SubFile_Ics3_HandleNextSubFileEntry(form, actionSucceeded, actionFailed, entries, paths, anythingWritten);
                }
            }
            else
            {
                var parameters = new List<List<KeyValuePair<string, string>>>();
                parameters.AddRange(entry.Parameters);
                // Counted only after every model and UI requirement has passed, so _entriesHandled
                // tells how many entries applied to this system.
                _entriesHandled++;
                SubFile_Ics3_HandleNextParameter(form, actionSucceeded, actionFailed, entries, entry, parameters, paths, anythingWritten);
            }
        }

        /// <summary>
        /// Writes the entry's parameters one per call, and each successful write recurses with
        /// anythingWritten set to true. Any failed read or write shows the send-failure message and
        /// runs actionFailed, ending the chain. After the last parameter the LIN parameters follow,
        /// using the same copy-and-consume pattern.
        /// </summary>
        private void SubFile_Ics3_HandleNextParameter(LorvatixDialogResultForm form, Action<bool, bool> actionSucceeded, Action actionFailed, List<SubFileEntry> entries, SubFileEntry entry, List<List<KeyValuePair<string, string>>> parameters, List<string> paths, bool anythingWritten)
        {
            if (parameters.Count > 0)
            {
                var parameter = parameters[0];
                parameters.RemoveAt(0);
                var par = new SubFileEntryParameter(parameter);
                // A bitmask of all ones means every bit is replaced, so the value is written
                // directly without reading first. Any other mask needs a read-modify-write so that
                // bits outside the mask keep their current value.
                if (par.Bitmask != UInt16.MaxValue)
                {
                    ConnectionHandler.RnetCommunicationHandler.ReadSettingInt((SettingId)par.Id, (byte)par.X, (byte)par.Y, delegate(UInt16 readValue)
                    {
                        // Bits inside the mask come from the file, the rest from the value read.
                        // Example: read 0x1234, mask 0x00FF, value 0x56 gives (0x1234 & 0xFF00) |
                        // 0x0056 = 0x1256.
                        var newValue = (UInt16)((readValue & ~par.Bitmask) | ((UInt16)par.Value & par.Bitmask));
                        ConnectionHandler.RnetCommunicationHandler.WriteSettingInt((SettingId)par.Id, newValue, (byte)par.X, (byte)par.Y, () =>
                        {
                            // After a successful write, every loaded ICS3 setting with the same
                            // id, X and Y gets the written raw value and a recalculated display
                            // value, and Settings_ReloadId is called for the id. This keeps the
                            // open configuration matching the system. With no ICS3 configuration
                            // loaded, only the device is written.
                            if (Program.FileHandler.ConfigurationFileIcs3 != null)
                            {
                                foreach (var setting in Program.FileHandler.ConfigurationFileIcs3.AllEntries)
                                {
                                    if (setting.Id == par.Id && setting.X == par.X && setting.Y == par.Y)
                                    {
                                        setting.LastReadValue = newValue;
                                        setting.Value = setting.CalculateValueFromReadSetting(newValue).ToString();
                                    }
                                }

                                Settings_ReloadId((UInt32)par.Id);
                            }

                            SubFile_Ics3_HandleNextParameter(form, actionSucceeded, actionFailed, entries, entry, parameters, paths, true);
                        }, () => 
                            ShowMessage(form, TranslationKeys.SendRnetStringFailedMessageText, actionFailed));
                    }, 
                    () => 
                        ShowMessage(form, TranslationKeys.SendRnetStringFailedMessageText, actionFailed));
                }
                else
                {
                    // In the full-mask case the file value is written as is and mirrored into the
                    // loaded configuration in the same way as in the masked case.
                    ConnectionHandler.RnetCommunicationHandler.WriteSettingInt((SettingId)par.Id, (UInt16)par.Value, (byte)par.X, (byte)par.Y, () =>
                    {
                        if (Program.FileHandler.ConfigurationFileIcs3 != null)
                        {
                            foreach (var setting in Program.FileHandler.ConfigurationFileIcs3.AllEntries)
                            {
                                if (setting.Id == par.Id && setting.X == par.X && setting.Y == par.Y)
                                {
                                    setting.LastReadValue = (UInt16)par.Value;
                                    setting.Value = setting.CalculateValueFromReadSetting((UInt16)par.Value).ToString();
                                }
                            }
                                
                            Settings_ReloadId((UInt32)par.Id);
                        }
                        
                        SubFile_Ics3_HandleNextParameter(form, actionSucceeded, actionFailed, entries, entry, parameters, paths, true);
                    }, 
                    () => 
                        ShowMessage(form, TranslationKeys.SendRnetStringFailedMessageText, actionFailed));
                }
            }
            else
            {
                var linParameters = new List<List<KeyValuePair<string, string>>>();
                linParameters.AddRange(entry.LinParameters);
                SubFile_Ics3_HandleNextLinParameter(form, actionSucceeded, actionFailed, entries, entry, linParameters, paths, anythingWritten);
            }
        }

        /// <summary>
        /// Writes LIN parameters in the same front-consuming, recursive way, then hands the JSM
        /// icons to the next step. A parameter id of 0 is rejected: it is logged and
        /// ProgramErrorText is shown with actionFailed. The return then ends the chain, so no later
        /// parameter, icon or entry is processed.
        /// </summary>
        private void SubFile_Ics3_HandleNextLinParameter(LorvatixDialogResultForm form, Action<bool, bool> actionSucceeded, Action actionFailed, List<SubFileEntry> entries, SubFileEntry entry, List<List<KeyValuePair<string, string>>> linParameters, List<string> paths, bool anythingWritten)
        {
            if (linParameters.Count > 0)
            {
                var linParameter = linParameters[0];
                linParameters.RemoveAt(0);
                var par = new SubFileEntryLinParameter(linParameter);
                if (par.ParameterId == 0)
                {
                    LogHandler.Log("Parameter {0} has an invalid ID", par.ParameterName);
                    ShowMessage(form, TranslationKeys.ProgramErrorText, actionFailed);
                    return;
                }

                var newValue = (UInt16)par.Value;

                if (par.BitmaskDefined)
                {
                    // Bits outside the bitmask keep the value the node holds for the parameter.
                    ConnectionHandler.RnetCommunicationHandler.ReadParameterListEntry((byte)par.FunctionId, (byte)par.FunctionTypeId, (byte)par.ActuatorTypeId, delegate(Node readNode)
                    {
                        var nodeParameter = Array.Find(readNode.Parameters, p => p.Index == par.ParameterId);
                        // When the node reports no parameter at that index, the full file value is
                        // written. Otherwise the masked bits come from the file and the others
                        // from the node. Example: value 0x0005, mask 0x000F, node data 0x00A3
                        // gives 0x0005 | 0x00A0 = 0x00A5.
                        var maskedValue = nodeParameter == null ? newValue : (UInt16)((newValue & par.Bitmask) | (nodeParameter.Data & ~par.Bitmask));
                        ConnectionHandler.RnetCommunicationHandler.WriteParameterListEntry((byte)par.FunctionId, (byte)par.FunctionTypeId, (byte)par.ActuatorTypeId, (byte)par.ParameterId, (byte)par.ParameterLength, maskedValue,
                        () => SubFile_Ics3_HandleNextLinParameter(form, actionSucceeded, actionFailed, entries, entry, linParameters, paths, true),
                        () => ShowMessage(form, TranslationKeys.SendRnetStringFailedMessageText, actionFailed));
                    }, 
                    () => ShowMessage(form, TranslationKeys.SendRnetStringFailedMessageText, actionFailed));
                }
                else
                {
                    ConnectionHandler.RnetCommunicationHandler.WriteParameterListEntry((byte)par.FunctionId, (byte)par.FunctionTypeId, (byte)par.ActuatorTypeId, (byte)par.ParameterId, (byte)par.ParameterLength, newValue,
                    () => SubFile_Ics3_HandleNextLinParameter(form, actionSucceeded, actionFailed, entries, entry, linParameters, paths, true),
                    () => ShowMessage(form, TranslationKeys.SendRnetStringFailedMessageText, actionFailed));
                }
            }
            else
            {
                var jsmIcons = new List<List<KeyValuePair<string, string>>>();
                jsmIcons.AddRange(entry.JsmIcons);
                SubFile_Ics3_HandleNextJsmIcon(form, actionSucceeded, actionFailed, entries, jsmIcons, paths, anythingWritten);
            }
        }

        /// <summary>
        /// Writes each JSM icon and then updates the UI checksum before moving to the next icon, so
        /// the checksum is updated once per icon. If either step fails, the chain ends through
        /// actionFailed. With no icons left, the chain continues with the next sub-file entry and
        /// carries anythingWritten along.
        /// </summary>
        private void SubFile_Ics3_HandleNextJsmIcon(LorvatixDialogResultForm form, Action<bool, bool> actionSucceeded, Action actionFailed, List<SubFileEntry> entries, List<List<KeyValuePair<string, string>>> jsmIcons, List<string> paths, bool anythingWritten)
        {
            if (jsmIcons.Count > 0)
            {
                var jsmIcon = jsmIcons[0];
                jsmIcons.RemoveAt(0);
                var jsm = new SubFileEntryJsmIcon(jsmIcon);
                ConnectionHandler.RnetCommunicationHandler.WriteJsmIcon((byte)jsm.Axis, (byte)jsm.IconType, jsm.Icon, 
                    () => ConnectionHandler.RnetCommunicationHandler.UpdateUiChecksum(() => 
                        SubFile_Ics3_HandleNextJsmIcon(form, actionSucceeded, actionFailed, entries, jsmIcons, paths, true), 
                        () => 
                            ShowMessage(form, TranslationKeys.SendRnetStringFailedMessageText, actionFailed)),
                    () => 
                        ShowMessage(form, TranslationKeys.SendRnetStringFailedMessageText, actionFailed));
            }
            else
            {
                SubFile_Ics3_HandleNextSubFileEntry(form, actionSucceeded, actionFailed, entries, paths, anythingWritten);
            }
        }

        /// <summary>
        /// Compares the read value, on the left, with the requirement's value using the test method
        /// named in the requirement, case-insensitively, so "le" passes when the read value is at
        /// most the required one. Any unrecognised method, for example "ne", falls back to
        /// equality. Example: with method "GT" and value 4, a read of 5 passes and a read of 4
        /// fails.
        /// </summary>
        private bool SubFile_Ics3_VerifyValue(SubFileEntryRequirement requirement, int convertedValueRead)
        {
            switch (requirement.TestMethod.ToLower())
            {
                case "eq":
                    return convertedValueRead == requirement.Value;

                case "le":
                    return convertedValueRead <= requirement.Value;

                case "ge":
                    return convertedValueRead >= requirement.Value;

                case "lt":
                    return convertedValueRead < requirement.Value;

                case "gt":
                    return convertedValueRead > requirement.Value;

                default:
                    return convertedValueRead == requirement.Value;
            }
        }

        /// <summary>
        /// Starts ICS4 processing for one sub-file. The counters shared with the ICS4 chain are
        /// reset, the file at path is parsed into subsets, and the subsets are processed from the
        /// first.
        /// </summary>
        private void SubFile_Ics4_HandleWheelchairSerialNumber_Continue(LorvatixDialogResultForm form, Action<bool, bool> actionSucceeded, Action actionFailed, List<string> paths, string path, bool anythingWritten)
        {
            _entriesHandled = 0;
            _anyNotMeantForThisSystem = false;
            var file = new SubFileIcs4(path);
            SubFile_Ics4_HandleNextSubFileSubset(form, actionSucceeded, actionFailed, file.Subsets, paths, anythingWritten);
        }

        /// <summary>
        /// Dispatches the next subset or, when none remain, finishes this sub-file. The current
        /// subset is always at index 0, and the condition and settings steps remove it once it is
        /// matched or dropped.
        /// </summary>
        private void SubFile_Ics4_HandleNextSubFileSubset(LorvatixDialogResultForm form, Action<bool, bool> actionSucceeded, Action actionFailed, List<SubFileIcs4Subset> subsets, List<string> paths, bool anythingWritten)
        {
            if (subsets.Count > 0)
            {
                SubFile_Ics4_HandleNextCondition(form, actionSucceeded, actionFailed, subsets, paths, anythingWritten);
            }
            else
            {
                // Because _entriesHandled is reset for each sub-file, a file in which no subset
                // matched every condition sets _anyNotMeantForThisSystem. That flag is the second
                // value passed to actionSucceeded after the last path.
                if (_entriesHandled > 0)
                {
                    Status_ClearInfo();
                }
                else
                {
                    _anyNotMeantForThisSystem = true;
                }

                // When more paths remain, the dialog is closed and the next sub-file is handled
                // with the rest of the paths and the anythingWritten value so far.
                if (paths.Count > 0)
                {
                    InvokeCloseAndDispose(form);
                    SubFile_HandleSubFile(actionSucceeded, actionFailed, paths, anythingWritten);
                }
                else
                {
                    // After the last path, configuration mode is switched off first. Only once
                    // that write succeeds is the dialog closed and the result reported. Without an
                    // actionSucceeded callback, the master is reset instead.
                    ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(false, () => 
                    {
                        InvokeCloseAndDispose(form);
                        if (actionSucceeded != null)
                        {
                            actionSucceeded.Execute(anythingWritten, _anyNotMeantForThisSystem);
                        }
                        else
                        {
                            ConnectionHandler.RnetCommunicationHandler.ResetMaster(false);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Checks the first subset's conditions one per call by reading each condition's parameter
        /// from the system and comparing it with HaveSameValues. A match removes that condition and
        /// recurses, while a mismatch drops the whole subset without writing its settings. A
        /// condition whose id has no definition aborts with ProgramErrorText. When every condition
        /// of the subset has matched, the subset counts as handled and its settings are written.
        /// </summary>
        private void SubFile_Ics4_HandleNextCondition(LorvatixDialogResultForm form, Action<bool, bool> actionSucceeded, Action actionFailed, List<SubFileIcs4Subset> subsets, List<string> paths, bool anythingWritten)
        {
            if (subsets[0].Conditions.Count > 0)
            {
                var condition = subsets[0].Conditions[0];
                var idDefinition = EnvironmentHandler.IdSettings.GetIdDefinition(condition.Id);
                if (idDefinition == null)
                {
                    LogHandler.Log("No ID definition for {0}", condition.Id);
                    ShowMessage(form, TranslationKeys.ProgramErrorText);
                    return;
                }

                ConnectionHandler.RnetFtdiHandler.ReadParameter(idDefinition, delegate(SettingElement setting)
                {
                    if (setting.HaveSameValues(condition))
                    {
                        // Conditions are removed from the parsed subset itself, which belongs to
                        // the SubFileIcs4 object built for this sub-file only.
                        subsets[0].Conditions.RemoveAt(0);
                        SubFile_Ics4_HandleNextCondition(form, actionSucceeded, actionFailed, subsets, paths, anythingWritten);
                    }
                    else
                    {
                        subsets.RemoveAt(0);
                        SubFile_Ics4_HandleNextSubFileSubset(form, actionSucceeded, actionFailed, subsets, paths, anythingWritten);
                    }
                }, 
                () => 
                    ShowMessage(form, TranslationKeys.SendRnetStringFailedMessageText));
            }
            else
            {
                _entriesHandled++;
                SubFile_Ics4_HandleSettings(form, actionSucceeded, actionFailed, subsets, paths, anythingWritten);
            }
        }

        /// <summary>
        /// Sends all settings of the first subset in one WriteParameters call, each converted to a
        /// TLV entry. Before the write, each setting is also applied to the loaded ICS4
        /// configuration when one is loaded. An id without a definition stops with ProgramErrorText
        /// before the write is sent, although settings earlier in the loop have already been
        /// applied to the loaded configuration. On success, or when the subset has no settings, the
        /// subset is removed and the next one is dispatched.
        /// </summary>
        private void SubFile_Ics4_HandleSettings(LorvatixDialogResultForm form, Action<bool, bool> actionSucceeded, Action actionFailed, List<SubFileIcs4Subset> subsets, List<string> paths, bool anythingWritten)
        {
            if (subsets[0].Settings.Count > 0)
            {
                var parameters = new List<TlvEntry>();
                foreach(var setting in subsets[0].Settings)
                {
                    var idDefinition = EnvironmentHandler.IdSettings.GetIdDefinition(setting.Id);
                    if (idDefinition == null)
                    {
                        LogHandler.Log("No ID definition for {0}", setting.Id);
                        ShowMessage(form, TranslationKeys.ProgramErrorText);
                        return;
                    }

                    if (Program.FileHandler.ConfigurationFileIcs4 != null)
                    {
                        Program.FileHandler.ConfigurationFileIcs4.GetSettingByName(setting.Id).SetValues(setting);
                        Settings_ReloadId(idDefinition.Id);
                    }

                    parameters.Add(setting.ConvertToParameterTlvEntry());
                }

                ConnectionHandler.RnetFtdiHandler.WriteParameters(parameters, () =>
                {
                    subsets.RemoveAt(0);
                    SubFile_Ics4_HandleNextSubFileSubset(form, actionSucceeded, actionFailed, subsets, paths, anythingWritten);
                }, 
                (s, b) => 
                    ShowMessage(form, TranslationKeys.SendRnetStringFailedMessageText));
            }
            else
            {
                subsets.RemoveAt(0);
                SubFile_Ics4_HandleNextSubFileSubset(form, actionSucceeded, actionFailed, subsets, paths, anythingWritten);
            }
        }
        #endregion

        #region "Methods"

        /// <summary>
        /// Both label handlers open the file that the file handler currently holds as matching or
        /// more recent, and do nothing when it holds none.
        /// </summary>
        private void MatchingConfigFile_LabelClick()
        {
            if (Program.FileHandler.MatchingConfigurationFile != null)
            {
                OpenOtherConfigFile_ButtonClick(Program.FileHandler.MatchingConfigurationFile.Path);
            }
        }

        private void MoreRecentConfigFile_LabelClick()
        {
            if (Program.FileHandler.MoreRecentConfigurationFile != null)
            {
                OpenOtherConfigFile_ButtonClick(Program.FileHandler.MoreRecentConfigurationFile.Path);
            }
        }

        /// <summary>
        /// Loads a configuration file, asking for one with a file dialog when file is null or
        /// empty. The work runs on the UI thread after any live-value reading has been stopped.
        /// Loading starts inside a reading dialog once that dialog is shown.
        /// </summary>
        private void OpenOtherConfigFile_ButtonClick(string file, Action actionSucceeded = null)
        {
            // When called from another thread, the method re-enters itself on the UI thread
            // through Invoke with the same arguments and then returns.
            if (InvokeRequired)
            {
                Invoke(new Delegates.Generic<string, Action>(OpenOtherConfigFile_ButtonClick), file, actionSucceeded);
                return;
            }
        
            LogHandler.LogNewSection("OpenOtherConfigFile");

            // If the user does not agree to stop reading live values, nothing is opened.
            if (AskForReadLiveValuesStop() == false)
            {
                return;
            }

            if (file.IsNullOrEmpty())
            {
                // ICS4 node configurations are only offered on development PCs; elsewhere the
                // filter lists ICS3 configurations only.
                var filter = EnvironmentHandler.RunningOnDevelopmentPc || EnvironmentHandler.RunningOnCoDevelopmentPc ? 
                    string.Format("{0}|{1}|{2}|{3}", TranslationKeys.IcsConfigurationContent.Translate(), Filters.Ics3Cfg, TranslationKeys.IcsNodeConfigurationContent.Translate(), Filters.Ics4Cfg) :
                    string.Format("{0}|{1}", TranslationKeys.IcsConfigurationContent.Translate(), Filters.Ics3Cfg);

                // The last argument is 2 when connected to an ICS4 system and 1 otherwise, and
                // only the first chosen path is used.
                var paths = OpenFileDialog(TranslationKeys.ChooseAFileToOpenText, Program.PublicSettings.ChairsFolder, filter, false, ConnectionHandler.ConnectedToIcs4 ? 2 : 1);
                if (paths.IsNullOrEmpty())
                {
                    return;
                }
                file = paths[0];
            }

            // Paths passed in are checked too, including those from the matching or more recent
            // label clicks.
            if (!file.FileExists())
            {
                ShowMessage(TranslationKeys.FileDoesNotExistsText);
                return;
            }

            LogHandler.Log(file);

            var form = new LorvatixDialogResultForm(this, false, "OpenOtherConfigFileText", TranslationKeys.Ok, TranslationKeys.Ok, false, TranslationKeys.ReadingText);
            ExecuteActionWhenFormIsShown(form, () =>
            {
                // The extension decides the format, case-insensitively. An ICS4 configuration is
                // built with a path of the same name but a .tlv extension. Whichever format is
                // loaded, the other configuration is set to null.
                if (file.ToLower().EndsWith(".ics4cfg"))
                {
                    Program.FileHandler.ConfigurationFileIcs3 = null;
                    Program.FileHandler.ConfigurationFileIcs4 = new ConfigurationFileIcs4(file, null, file.FileChangeExtension(".tlv"));
                }
                else
                {
                    // Only the ICS3 load is guarded. The ICS4 configuration is cleared before the
                    // constructor runs, so if it throws, the previous ICS3 configuration stays
                    // assigned. The failure is logged, sent by email with the file path,
                    // application name and version, machine name and user name, and shown to the
                    // user. The method then returns without rebuilding tabs or calling
                    // actionSucceeded.
                    try
                    {
                        Program.FileHandler.ConfigurationFileIcs4 = null;
                        Program.FileHandler.ConfigurationFileIcs3 = new ConfigurationFileIcs3(file);
                    }
                    catch (Exception ex)
                    {
                        LogHandler.Log("ConfigFile exception in {0}:\r\n{1}", file, ex.Message);
                        EmailHandler.SendEmail(file + "\r\n" + ex.Message, EnvironmentHandler.ApplicationName + " " + EnvironmentHandler.ApplicationVersion + " " + Environment.MachineName + " (" + Environment.UserName + ") - ConfigFile exception");
                        ShowMessage(form, new List<string>
                        {
                            TranslationKeys.ReadConfigFileThrewException.Translate(),
                            ex.Message,
                            string.Empty,
                            TranslationKeys.ConfigFileCanOnlyBeOpenedOnce.Translate()
                        });
                        return;
                    }
                }

                // This runs only after a successful load. Both system flags are cleared and the
                // other tabs are initialised for the tab button stored in the private settings.
                // Then the reading dialog is closed and actionSucceeded is executed.
                WheelchairSystem.QuickWrite = false;
                WheelchairSystem.ReadFromIcs = false;
                Start_InitializeOtherTabs(Program.PrivateSettings.TabButtonToShow);
                InvokeCloseAndDispose(form);
                actionSucceeded.Execute();
            });
        }
        #endregion
    }
}
