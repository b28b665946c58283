/*
 * Runs the write and read exchanges between the loaded configuration file and the wheelchair
 * controller as chains of asynchronous callbacks: each step's success callback starts the next
 * step, and most failure callbacks show a connection message that runs actionFailed. The ICS 3
 * write checks seat type, chassis type and firmware revision, stamps a history entry for the
 * current user, compares and writes each setting, rewrites the parameter list and finally stores
 * the config file name. The ICS 4 write enters configuration mode, turns each writable setting
 * into a TLV entry, sends them in one batch and leaves configuration mode again. Reading checks
 * its preconditions, opens a form, connects and starts the matching read chain. The steps share
 * the progress form's counter, the configuration file's enumerators and the WheelchairSystem
 * QuickWrite and ReadFromIcs flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using WheelchairBuilder.Properties;
using MiriRio;
using static MiriRio.ConnectionHandler;

namespace WheelchairBuilder
{
    public partial class MainForm : LorvatixMainForm
    {
        #region Write Settings ICS 3

        /// <summary>
        /// First step of the ICS 3 write chain once the seat type is known: it reads the chassis
        /// type and passes both values on, so that the next step can check them together.
        /// </summary>
        private void WriteSettings_Ics3_HandleSeatingType(LorvatixProgressForm form, Action<bool> actionSucceeded,
            Action actionFailed, UInt16 seatingType)
        {
            form.Progress++;
            RnetCommunicationHandler.ReadChassisType(chassisType =>
                    WriteSettings_Ics3_HandleChassisType(form, actionSucceeded, actionFailed, seatingType, chassisType),
                () => ShowMessage(form, TranslationKeys.MessageConnectionFailed, actionFailed));
        }

        private void WriteSettings_Ics3_HandleChassisType(LorvatixProgressForm form, Action<bool> actionSucceeded,
            Action actionFailed, UInt16 seatingType, UInt16 chassisType)
        {
            // Only values from 1 to 254 are compared, so a controller reporting 0 or 255 for
            // either type passes the check, and a provided definition file skips it altogether.
            // For example, a wheelchair with seat type 3 against a file requiring seat type 5
            // stops the write with the seat and chassis names shown.
            if ((!Program.DefFileProvided)
                && ((seatingType > 0 && seatingType < 255
                     && Program.FileHandler.ConfigurationFileIcs3.Type.SeatType != seatingType)
                    || (chassisType > 0 && chassisType < 255
                        && Program.FileHandler.ConfigurationFileIcs3.Type.ChassisType != chassisType)))
            {
                // Both lines are logged whenever the check fails, including the type that did
                // match.
                LogHandler.Log("The config file requires seat type {0}, but the wheelchair has seat type {1}",
                    Program.FileHandler.ConfigurationFileIcs3.Type.SeatType, seatingType);
                LogHandler.Log("The config file requires chassis type {0}, but the wheelchair has chassis type {1}",
                    Program.FileHandler.ConfigurationFileIcs3.Type.ChassisType, chassisType);
                ShowMessage(form, new List<string>
                {
                    TranslationKeys.MessageWrongSeatOrBaseType.Translate(),
                    $"{TranslationKeys.GlobalSeat.Translate()}: {EnvironmentHandler.GlobalSettings.GetSeatName(seatingType)} ({seatingType})",
                    $"{TranslationKeys.GlobalChassis.Translate()}: {EnvironmentHandler.GlobalSettings.GetChassisName(chassisType)} ({chassisType})"
                }, actionFailed);
            }
            else
            {
                form.Progress++;
                RnetCommunicationHandler.ReadFirmwareRevision(version
                        => WriteSettings_Ics3_HandleFirmwareVersion(form, actionSucceeded, actionFailed, version),
                    () => ShowMessage(form, TranslationKeys.MessageConnectionFailed, actionFailed));
            }
        }

        private void WriteSettings_Ics3_HandleFirmwareVersion(LorvatixProgressForm form, Action<bool> actionSucceeded,
            Action actionFailed, UInt16 firmwareRevision)
        {
            // The second argument is true only when the master update option is
            // UpdateOrDowngradeToRequired, and ValidFirmware receives it together with the
            // revision read from the controller.
            if (!Program.FileHandler.ConfigurationFileIcs3.ValidFirmware(
                firmwareRevision,
                ((Program.PublicSettings.MasterUpdateOption == UpdateOptions.UpdateOrDowngradeToRequired))))
            {
                LogHandler.Log("The master is not up to date");
                ShowMessage(form, TranslationKeys.MessageThisVersionRequiresAnUpgrade, actionFailed);
                return;
            }
            else
            {
                form.Progress++;
                RnetCommunicationHandler.ReadHistory(false,
                    history => WriteSettings_Ics3_HandleReadHistory(form, actionSucceeded, actionFailed, history),
                    () => ShowMessage(form, TranslationKeys.MessageConnectionFailed, actionFailed));
            }
        }

        /// <summary>
        /// Stamps the write history: it drops malformed entries, builds a user tag of at most 21
        /// characters, reuses and increments that user's previous count, and puts the new entry at
        /// the top before writing the list back to the controller.
        /// </summary>
        private void WriteSettings_Ics3_HandleReadHistory(LorvatixProgressForm form, Action<bool> actionSucceeded,
            Action actionFailed, List<string> history)
        {
// History
            for (var i = 0; i < history.Count; i++)
                // If a history obj is not the correct size or the correct format,
                // replace it with string.empty to be removed by
                // the following RemoveAll function
                if ((history[i].Length != 32) || (!history[i].Contains("@")))
                    history[i] = string.Empty;

            // Entries blanked by the loop are removed here, so every remaining entry is 32
            // characters long and contains an '@'.
            history.RemoveAll(h => h.IsNullOrEmpty());

            var tempComputerName = Environment.MachineName.ToLower();

            if (tempComputerName.IsNullOrEmpty())
                tempComputerName = "computername";

            // Format should be max 20 char (rest is for date and count id)
            else if (tempComputerName.Length > 20)
                tempComputerName = tempComputerName.Substring(0, 20);
            // The user name is trimmed later against the space left by the computer name, so that
            // the combined tag never exceeds 20 characters plus the '@'.
            var tempUserName = Environment.UserName.ToLower();

            if (tempUserName.IsNullOrEmpty())
                tempUserName = "username";

            // For example, computer name "bench" (5 characters) leaves 15 for the user, so
            // "technician" stays whole and the tag is "technician@bench". A 20-character computer
            // name leaves 0, and the user part becomes empty.
            var charMaxUserName = 20 - tempComputerName.Length;
            if (tempUserName.Length > charMaxUserName) tempUserName = tempUserName.Substring(0, charMaxUserName);
            var user = $"{tempUserName}@{tempComputerName}";
            var count = 1;
            // Remove from history
            var userLastIndex = history.FindIndex(h => h.IndexOf(user, StringComparison.InvariantCultureIgnoreCase) >= 0);

            if (userLastIndex >= 0)
            {
                // The count sits in the last three characters, positions 29 to 31. If the parse
                // fails, TryParse sets count to 0 and the increment is skipped, so the new entry
                // gets "000"; "007" becomes 8.
                if ((history[userLastIndex].Length >= 32) &&
                    int.TryParse(history[userLastIndex].Substring(29, 3), out count)) count++;

                // Removes the older entries containing this tag, so the single entry inserted
                // below takes their place.
                history.RemoveAll(h => h.Contains(user));
            }

            // The date and user are padded with spaces to 29 characters so that the three-digit
            // count brings the entry to the 32 characters that the filter above requires.
            var historyEntry = new StringBuilder($"{DateTimeMethods.DateShort} {user}");

            while (historyEntry.Length < 29) historyEntry.Append(" ");

            // The count is capped because "D3" formatting of 1000 would give four digits and make
            // the entry 33 characters long.
            if (count >= 1000) count = 999;

            historyEntry.Append(count.ToString("D3"));

            // The newest entry goes first, ahead of the entries from other users.
            history.Insert(0, historyEntry.ToString());
            form.Progress++;

            RnetCommunicationHandler.WriteHistory(history,
                () => WriteSettings_Ics3_HandleWriteHistory(form, actionSucceeded, actionFailed),
                () => ShowMessage(form, TranslationKeys.MessageConnectionFailed, actionFailed));
        }

        /// <summary>
        /// Resets the settings enumerator before the walk, because WriteSettings_Ics3_HandleSetting
        /// advances it with MoveNext and would otherwise start wherever an earlier walk stopped.
        /// </summary>
        private void WriteSettings_Ics3_HandleWriteHistory(LorvatixProgressForm form, Action<bool> actionSucceeded,
            Action actionFailed)
        {
            form.Progress++;
            Program.FileHandler.ConfigurationFileIcs3.SettingsToWrite.Reset();
            WriteSettings_Ics3_HandleSetting(form, actionSucceeded, actionFailed, false);
        }

        /// <summary>
        /// Walks SettingsToWrite one entry per callback, recursing from each completion.
        /// anythingWritten becomes true once any write succeeds and is carried to the final step.
        /// When the enumerator is exhausted, it either takes the quick path or rewrites the
        /// parameter lists.
        /// </summary>
        private void WriteSettings_Ics3_HandleSetting(LorvatixProgressForm form, Action<bool> actionSucceeded,
            Action actionFailed, bool anythingWritten)
        {
            if (Program.FileHandler.ConfigurationFileIcs3.SettingsToWrite.MoveNext())
            {
                var entry = Program.FileHandler.ConfigurationFileIcs3.SettingsToWrite.Current;
                // This is the value from the configuration file, compared against values the
                // controller reports after conversion through CalculateValueFromReadSetting.
                var currentValue = entry.Value.ToInt(0);

                // If WheelchairSystem.QuickWrite is enabled and the last set of configuration values
                // that were read are compatible with the values that are about to be written, then
                // skip this "pre-check".
                if (WheelchairSystem.QuickWrite && currentValue == entry.CalculateValueFromReadSetting(entry.LastReadValue)) {
                    form.Progress++;
                    // Skipping still advances progress, so the bar reaches the same total as when
                    // the value is read.
                    WriteSettings_Ics3_HandleSetting(form, actionSucceeded, actionFailed, anythingWritten);
                    return;
                }

                // Id, X and Y identify the setting on the controller; X and Y are cast to bytes,
                // so values above 255 wrap.
                ConnectionHandler.RnetCommunicationHandler.ReadSettingInt((SettingId) entry.Id, (byte) entry.X, (byte) entry.Y,
                    readValue =>
                    {
                        // A write happens only when the converted controller value differs, and it
                        // sends a value derived from the read value, not the raw file value.
                        if (currentValue != entry.CalculateValueFromReadSetting(readValue))
                            ConnectionHandler.RnetCommunicationHandler.WriteSettingInt(
                                (SettingId) entry.Id,
                                entry.CalculateValueToWriteFromReadSetting(readValue),
                                (byte) entry.X,
                                (byte) entry.Y,
                                () =>
                                {
                                    form.Progress++;
                                    WriteSettings_Ics3_HandleSetting(form, actionSucceeded, actionFailed, true);
                                },
                                () =>
                                {
                                    // Every failure clears QuickWrite, so the next write reads and
                                    // compares each setting again instead of trusting the
                                    // last-read values.
                                    WheelchairSystem.QuickWrite = false;
                                    ShowMessage(form, TranslationKeys.MessageConnectionFailed, actionFailed);
                                });
                        else
                        {
                            form.Progress++;
                            WriteSettings_Ics3_HandleSetting(form, actionSucceeded, actionFailed, anythingWritten);
                        }
                    },
                    () =>
                    {
                        WheelchairSystem.QuickWrite = false;
                        ShowMessage(form, TranslationKeys.MessageConnectionFailed, actionFailed);
                    });
            }
            else
            {
                // If WheelchairSystem.QuickWrite is enabled and all the functionnodes are up to date then :
                // Reading the currentWheelchair parameter with master doesn't contain enough info (only last modifs)
                // So we have to see if all the descriptions are the same
                if (WheelchairSystem.QuickWrite && Program.FileHandler.ConfigurationFileIcs3.ParametersList.All(p => !p.NodeChanged)) {
                    // Progress jumps by two per parameter list, matching the two steps that each
                    // list entry adds in WriteSettings_Ics3_HandleWriteParameterList.
                    form.Progress += Program.FileHandler.ConfigurationFileIcs3.ParametersList.Count * 2;
                    WriteSettings_Ics3_WriteStoredConfigFile(form, actionSucceeded, actionFailed, anythingWritten);
                    return;
                }
                // Clearing the list and then writing an empty Node checks which header size the
                // controller accepts before any real entry is written.
                RnetCommunicationHandler.ClearParameterList(
                    () => WriteSettings_Ics3_HandleClearParameterList_16(form, actionSucceeded, actionFailed),
                    () =>
                    {
                        WheelchairSystem.QuickWrite = false;
                        ShowMessage(form, TranslationKeys.MessageConnectionFailed, actionFailed);
                    });
            }
        }

        /// <summary>
        /// Tries header size 16 first; if that write fails, it falls back to 14, and whichever size
        /// succeeds is used for every parameter entry written afterwards.
        /// </summary>
        private void WriteSettings_Ics3_HandleClearParameterList_16(LorvatixProgressForm form,
            Action<bool> actionSucceeded, Action actionFailed)
        {
            RnetCommunicationHandler.WriteParameterListEntry(new Node(), 16,
                () => WriteSettings_Ics3_HandleHeaderSize(form, actionSucceeded, actionFailed, 16),
                () => WriteSettings_Ics3_HandleClearParameterList_14(form, actionSucceeded, actionFailed));
        }

        private void WriteSettings_Ics3_HandleClearParameterList_14(LorvatixProgressForm form,
            Action<bool> actionSucceeded, Action actionFailed)
        {
            // If size 14 also fails, no size remains to try and the write ends with a connection
            // failure.
            RnetCommunicationHandler.WriteParameterListEntry(new Node(), 14,
                () => WriteSettings_Ics3_HandleHeaderSize(form, actionSucceeded, actionFailed, 14),
                () =>
                {
                    WheelchairSystem.QuickWrite = false;
                    ShowMessage(form, TranslationKeys.MessageConnectionFailed, actionFailed);
                });
        }

        private void WriteSettings_Ics3_HandleHeaderSize(LorvatixProgressForm form, Action<bool> actionSucceeded,
            Action actionFailed, int headerSize)
        {
            form.Progress++;
            // The list is cleared again so that the empty probe entry does not stay ahead of the
            // real entries.
            RnetCommunicationHandler.ClearParameterList(
                () =>
                {
                    // Resets the Parameters enumerator so that the entry loop starts from the
                    // first parameter.
                    Program.FileHandler.ConfigurationFileIcs3.Parameters.Reset();
                    WriteSettings_Ics3_HandleWriteParameterList(form, actionSucceeded, actionFailed, headerSize);
                },
                () =>
                {
                    WheelchairSystem.QuickWrite = false;
                    ShowMessage(form, TranslationKeys.MessageConnectionFailed, actionFailed);
                });
        }

        /// <summary>
        /// Writes one parameter Node per callback with the header size found earlier, recursing
        /// until the enumerator is exhausted. Reaching this point always counts as something
        /// written, because the list was cleared and rebuilt.
        /// </summary>
        private void WriteSettings_Ics3_HandleWriteParameterList(LorvatixProgressForm form, Action<bool> actionSucceeded,
            Action actionFailed, int headerSize)
        {
            if (Program.FileHandler.ConfigurationFileIcs3.Parameters.MoveNext())
            {
                var parameter = Program.FileHandler.ConfigurationFileIcs3.Parameters.Current;

                RnetCommunicationHandler.WriteParameterListEntry(parameter.Node, headerSize,
                    () =>
                    {
                        form.Progress += 2;
                        WriteSettings_Ics3_HandleWriteParameterList(form, actionSucceeded, actionFailed, headerSize);
                    },
                    () =>
                    {
                        WheelchairSystem.QuickWrite = false;
                        ShowMessage(form, TranslationKeys.MessageConnectionFailed, actionFailed);
                    });
            }
            else
                WriteSettings_Ics3_WriteStoredConfigFile(form, actionSucceeded, actionFailed, true);
        }

        /// <summary>
        /// Final ICS 3 steps in order: set the settings-downloaded flag to 1, store the
        /// configuration file's name, then leave configuration mode. Only after that is QuickWrite
        /// set and the caller notified.
        /// </summary>
        private void WriteSettings_Ics3_WriteStoredConfigFile(LorvatixProgressForm form, Action<bool> actionSucceeded,
            Action actionFailed, bool anythingWritten)
        {
// Write stored config file name
            RnetCommunicationHandler.WriteSettingsDownloaded(1,
                () => RnetCommunicationHandler.WriteStoredConfigFile(Program.FileHandler.ConfigurationFileIcs3.FilePath.FileGetName(false),
                    () => RnetCommunicationHandler.WriteConfigurationMode(false, () =>
                    {
                        LogHandler.Log("Written to ICS");
                        WheelchairSystem.QuickWrite = true;
                        InvokeCloseAndDispose(form);
                        // With no success callback, the form is reset instead.
                        if (actionSucceeded != null)
                            actionSucceeded.Execute(anythingWritten);
                        else
                            Reset(false, false, null);
                    }),
                    () =>
                    {
                        WheelchairSystem.QuickWrite = false;
                        ShowMessage(form,
                            TranslationKeys.MessageConnectionFailed,
                            actionFailed);
                    }),
                () =>
                {
                    WheelchairSystem.QuickWrite = false;
                    ShowMessage(form,
                        TranslationKeys.MessageConnectionFailed,
                        actionFailed);
                });
        }

        #endregion

        #region Write Settings ICS 4
        
        /// <summary>
        /// Enters configuration mode first, because every exit path inside it, failure included,
        /// switches the mode off again so that the controller does not stay in configuration mode.
        /// </summary>
        private void WriteSettings_Ics4_EnterConfigurationMode(LorvatixDialogResultForm form, Action<bool> actionSucceeded,
            Action actionFailed)
        {
            RnetCommunicationHandler.WriteConfigurationMode(active: true,
                modeChanged =>
                {
                    Program.FileHandler.ConfigurationFileIcs4.SettingsToWrite.Reset();
                    var parameters = new List<TlvEntry>();

                    // Settings with no id definition, or with a read-only one, are skipped. Only a
                    // setting that fails conversion aborts the whole write, before anything is
                    // sent.
                    foreach (var setting in Program.FileHandler.ConfigurationFileIcs4.SettingsToWriteElements)
                    {
                        var idDefinition = EnvironmentHandler.IdSettings.GetIdDefinition(setting.Id);

                        if (idDefinition != null && !idDefinition.ReadOnly
                                                 && !WriteSettings_Ics4_GetSetting(idDefinition, setting, parameters))
                        {
                            RnetCommunicationHandler.WriteConfigurationMode(active: false, () =>
                                ShowMessage(form, TranslationKeys.MessageConnectionFailed, actionFailed));
                            return;
                        }
                    }
                    
                    // All TLV entries go in one batch, so a failure part-way reports once through
                    // the failure callback.
                    ConnectionHandler.RnetFtdiHandler.WriteParameters(parameters,
                        () => RnetCommunicationHandler.WriteConfigurationMode(active: false, () =>
                        {
                            LogHandler.Log("Written to ICS");
                            WheelchairSystem.QuickWrite = true;
                            InvokeCloseAndDispose(form);
                            actionSucceeded?.Execute(true);
                        }),
                        (message, dongleNotConnected) =>
                        {
                            LogHandler.Log("Could not write settings");

                            // Attempt to reset the configuration mode so the ICS does not get stuck in configuration mode
                            RnetCommunicationHandler.WriteConfigurationMode(active: false, () =>
                            {
                                // The dongle flag picks the message: a disconnected dongle gets
                                // its own text instead of the generic connection failure.
                                ShowMessage(form,
                                    dongleNotConnected
                                        ? TranslationKeys.MessageErrorDongleDisconnected
                                        : TranslationKeys.MessageConnectionFailed,
                                    actionFailed);
                            });
                        });
                },
                () => ShowMessage(form, TranslationKeys.MessageConnectionFailed, actionFailed));
        }

        /// <summary>
        /// Appends one TLV entry built from the definition's id and type and from the setting's
        /// values, and returns false without adding anything when the shapes do not match or the
        /// type is unknown.
        /// </summary>
        private bool WriteSettings_Ics4_GetSetting(IdDefinition idDefinition, SettingElement setting, List<TlvEntry> entries)
        {
            if (idDefinition == null || setting == null || entries == null) return false;

            switch (idDefinition.Type)
            {
                case MiriRio.RnetFtdiHandler.ParameterTypes.Uint8:
                case MiriRio.RnetFtdiHandler.ParameterTypes.Uint16:
                case MiriRio.RnetFtdiHandler.ParameterTypes.Uint32:
                case MiriRio.RnetFtdiHandler.ParameterTypes.Int8:
                case MiriRio.RnetFtdiHandler.ParameterTypes.Int16:
                case MiriRio.RnetFtdiHandler.ParameterTypes.Int32:
                case MiriRio.RnetFtdiHandler.ParameterTypes.Boolean:
                    // Scalar types need exactly one value in both the definition and the setting;
                    // a setting with two values returns false.
                    if (idDefinition.Values.Count != 1 || setting.Values.Count != 1) return false;
                     
                    entries.Add(TlvEntry.CreateParameterTlv(idDefinition.Id, idDefinition.Type, setting.Values[0].Value));
                    return true;
                
                case MiriRio.RnetFtdiHandler.ParameterTypes.Uint8Array:
                case MiriRio.RnetFtdiHandler.ParameterTypes.Uint16Array:
                case MiriRio.RnetFtdiHandler.ParameterTypes.Uint32Array:
                case MiriRio.RnetFtdiHandler.ParameterTypes.Int8Array:
                case MiriRio.RnetFtdiHandler.ParameterTypes.Int16Array:
                case MiriRio.RnetFtdiHandler.ParameterTypes.Int32Array:
                case MiriRio.RnetFtdiHandler.ParameterTypes.ArrayBoolean:
                    // Arrays need the same number of values as the definition; for example, an
                    // Int16Array definition of 4 values with a setting of 3 returns false.
                    if (idDefinition.Values.Count != setting.Values.Count) return false;

                    entries.Add(TlvEntry.CreateParameterArrayTlv(idDefinition.Id, idDefinition.Type,
                        setting.Values.Select(v => v.Value).ToArray()));
                    return true;

                case MiriRio.RnetFtdiHandler.ParameterTypes.Uint8Matrix:
                case MiriRio.RnetFtdiHandler.ParameterTypes.Uint16Matrix:
                case MiriRio.RnetFtdiHandler.ParameterTypes.Uint32Matrix:
                case MiriRio.RnetFtdiHandler.ParameterTypes.Int8Matrix:
                case MiriRio.RnetFtdiHandler.ParameterTypes.Int16Matrix:
                case MiriRio.RnetFtdiHandler.ParameterTypes.Int32Matrix:
                case MiriRio.RnetFtdiHandler.ParameterTypes.MatrixBoolean:
                    // Matrices check the flat value count against the definition. Rows and columns
                    // come from the definition and are passed on to shape the values.
                    if (idDefinition.Values.Count != setting.Values.Count) return false;

                    entries.Add(TlvEntry.CreateParameterMatrixTlv(idDefinition.Id, idDefinition.Type,
                        idDefinition.Rows, idDefinition.Columns, setting.Values.Select(v => v.Value).ToArray()));
                    return true;
                default:
                    // An unknown type returns false, which makes the caller abort the ICS 4 write.
                    return false;
            }
        }

        #endregion
        
        #region Read Settings

        /// <summary>
        /// Checks, in order, that a configuration file is loaded, that live-value reading may stop,
        /// and that a connection exists; any refusal runs actionFailed. It then picks the ICS 3 or
        /// ICS 4 read path by which configuration file is present, ICS 3 first.
        /// </summary>
        private void ReadSettings_ButtonClick(Action actionSucceeded, Action actionFailed = null,
            bool reloadScreens = true)
        {
            LogHandler.LogNewSection("ReadFromIcs");

            if (Program.FileHandler.ConfigurationFileIcs3 == null && Program.FileHandler.ConfigurationFileIcs4 == null)
            {
                LogHandler.Log("No config file loaded");
                actionFailed?.Execute();
                return;
            }

            if (!AskForReadLiveValuesStop())
            {
                actionFailed?.Execute();
                return;
            }

            if (!VerifyConnection())
            {
                actionFailed?.Execute();
                return;
            }

            // When we read from ICS we want it to define the screen
            WheelchairSystem.QuickWrite = false;

            if (Program.FileHandler.ConfigurationFileIcs3 != null)
            {
                // ICS 3 uses a progress form, whose Total and Progress are driven by the read
                // steps below.
                var form = new LorvatixProgressForm(this, false,
                    TranslationKeys.MessageReading.Translate(), false,
                    TranslationKeys.ButtonCancel, false);

                ExecuteActionWhenFormIsShown(form,
                    () =>
                        ConnectToPortAndExecuteAction(
                            message => ShowMessage(form, message, actionFailed),
                            () => ReadSettings_Ics3_EnterConfigurationMode(form, actionSucceeded, actionFailed,
                                reloadScreens), true));
            }
            else
            {
                var form = new LorvatixDialogResultForm(this, false,
                    TranslationKeys.MessageReading.Translate(),
                    TranslationKeys.ButtonOk, TranslationKeys.ButtonOk,
                    false, TranslationKeys.ButtonCancel);

                // The read starts only after the form is shown, and a connection error message is
                // routed through the same form.
                ExecuteActionWhenFormIsShown(form,
                    () =>
                        ConnectToPortAndExecuteAction(
                            message => ShowMessage(form, message, actionFailed),
                            () => ReadSettings_Ics4_ReadStatusInfo(form, actionSucceeded, actionFailed), true));
            }
        }
        
        /// <summary>
        /// Returns true when settings were already read, or when the user confirms continuing
        /// without reading. Confirming sets ReadFromIcs, so the question is not asked again.
        /// </summary>
        private bool VerifyReadFromIcs()
        {
            if (WheelchairSystem.ReadFromIcs) return true;

            if (ShowQuestion(
                new List<string> {TranslationKeys.MessageNotReadFromIcsYet.Translate(), TranslationKeys.MessageContinueAnyway.Translate()}))
            {
                WheelchairSystem.ReadFromIcs = true;
                LogHandler.Log("Not read from ICS yet, but continuing anyway");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Marks the data as read and enables QuickWrite, so the next ICS 3 write can skip settings
        /// whose last read value already matches. Screens are reloaded behind a dialog only when
        /// asked.
        /// </summary>
        private void ReadSettings_ReloadSettings(Action actionSucceeded, bool reloadScreens)
        {
            WheelchairSystem.ReadFromIcs = true;
            WheelchairSystem.QuickWrite = true;

            if (reloadScreens)
            {
                var form = new LorvatixDialogResultForm(this, false,
                    TranslationKeys.MessageLoadingScreens.Translate(),
                    TranslationKeys.ButtonOk, TranslationKeys.ButtonOk,
                    false, TranslationKeys.ButtonCancel);

                ExecuteActionWhenFormIsShown(form, () =>
                {
                    Settings_ReloadAll();
                    InvokeCloseAndDispose(form);
                    actionSucceeded?.Execute();
                });
            }
            else
                actionSucceeded?.Execute();
        }

        private void ReadSettings_Ics3_EnterConfigurationMode(LorvatixProgressForm form, Action actionSucceeded, Action actionFailed,
            bool reloadScreens)
        {
            // More than 28 parameter lists stop the read before configuration mode is entered.
            if (Program.FileHandler.ConfigurationFileIcs3.ParametersList.Count > 28)
            {
                LogHandler.Log("There are more than 28 parameter lists defined in the config file");
                ShowMessage(form, TranslationKeys.MessageMoreThanTwentyEightParametersListDefined.Translate(),
                    actionFailed);
            }
            else
            {
                // The total is one step per setting to read, two per parameter list, and seven
                // fixed steps; for example, 100 settings and 5 lists give 100 + 10 + 7 = 117.
                form.Total = Program.FileHandler.ConfigurationFileIcs3.SettingsToReadEntries.Count
                             + Program.FileHandler.ConfigurationFileIcs3.ParametersList.Count*2 + 7;
                form.Progress++;
                RnetCommunicationHandler.WriteConfigurationMode(true,
                    modeChanged => ReadSettings_Ics3_HandleEnterConfigurationMode(form, actionSucceeded, actionFailed,
                        reloadScreens),
                    () => ShowMessage(form, TranslationKeys.MessageConnectionFailed, actionFailed));
            }
        }

        /// <summary>
        /// After configuration mode is entered, the serial number is read next and handed to the
        /// handler that continues the ICS 3 read chain.
        /// </summary>
        private void ReadSettings_Ics3_HandleEnterConfigurationMode(LorvatixProgressForm form, Action actionSucceeded,
            Action actionFailed, bool reloadScreens)
        {
            RnetCommunicationHandler.ReadWheelchairSerialNumber(serial
                    => ReadSettings_Ics3_HandleWheelchairSerialNumber(form, actionSucceeded, actionFailed,
                        reloadScreens, serial),
                () => ShowMessage(form, TranslationKeys.MessageConnectionFailed, actionFailed));
        }

        #endregion
    }
}
