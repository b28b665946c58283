/*
 * Runs a wheelchair system update started from the main form, choosing a branch by which
 * configuration file is loaded. With an Ics4 configuration it looks up two firmware images and,
 * once the user confirms, writes them in turn to the connected master module from a progress form.
 * With an Ics3 configuration it runs a chain of callback-driven steps: settle the chair serial
 * number, read and clear the settings-downloaded value, program master firmware, model and UI
 * files where needed, write settings or restore that value, reset and verify, then visit node
 * system IDs and program nodes that need or may take an update. Each step hands the current form,
 * the onlyUpdateMaster flag and the success and failure callbacks to the next, and the chain
 * finishes in Update_Succeeded or by passing on or running actionFailed. Each programming step
 * keeps its status window in the shared _progressFormForProgramming field, which the message
 * callbacks log into.
 */
using MiriRio;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace WheelchairBuilder
{
    public partial class MainForm
    {
        #region -- Methods: private area --

        /// <summary>
        /// Entry point of the update. Guard checks run in order and the method returns at the first
        /// one that fails, running actionFailed. The optional callbacks default to null and are
        /// handed unchanged to the later steps.
        /// </summary>
        void Update_ButtonClick(bool onlyUpdateMaster = false, Action actionSucceeded = null, Action actionFailed = null)
        {
            LogHandler.LogNewSection("UpdateSystem");

            // With neither configuration loaded, neither update branch below could run, so the
            // update fails immediately.
            if (Program.FileHandler.ConfigurationFileIcs3 == null && Program.FileHandler.ConfigurationFileIcs4 == null)
            {
                LogHandler.Log("No config file loaded");
                actionFailed.Execute();
                return;
            }

            // Live-value reading must be stopped and the connection verified before anything is
            // read or written; refusing either one fails the update.
            if (!AskForReadLiveValuesStop())
            {
                actionFailed.Execute();
                return;
            }

            if (!VerifyConnection())
            {
                actionFailed.Execute();
                return;
            }

            // An unverified master is verified first, without forcing and without writing
            // settings. On success the whole method re-enters with the same arguments, so every
            // guard above runs again before this check is repeated; a failed verify ends in
            // actionFailed.
            if (!WheelchairSystem.MasterVerified)
            {
                bool force = false;
                bool doWriteSettings = false;

                Verify_ButtonClick(force, doWriteSettings, () =>
                {
                    Update_ButtonClick(onlyUpdateMaster, actionSucceeded, actionFailed);
                },
                () =>
                {
                    actionFailed.Execute();
                });
                return;
            }

            // The Ics4 branch is taken whenever that configuration is loaded, even if an Ics3
            // configuration is also present, and it only acts when an Ics4 master is connected and
            // reports a non-empty serial number.
            if (Program.FileHandler.ConfigurationFileIcs4 != null)
            {
                if (ConnectionHandler.ConnectedToIcs4 && FtdiHandler.Ics4MasterModuleHandler.SerialNumber.IsNotNullOrEmpty())
                {
                    // Both images are looked up by file name with the configured revision passed
                    // as both revision arguments and false as the last, the same pattern used for
                    // the exact-revision master lookup in the Ics3 branch.
                    KeyValuePair<string, List<byte>> mainFile = GetFirmwarePath(Program.FileHandler.ConfigurationFileIcs4.Wheelchair.Master.FirmwareFile, Program.FileHandler.ConfigurationFileIcs4.Wheelchair.Master.Firmware, Program.FileHandler.ConfigurationFileIcs4.Wheelchair.Master.Firmware, false);
                    KeyValuePair<string, List<byte>> seatPluginFile = GetFirmwarePath(Program.FileHandler.ConfigurationFileIcs4.Wheelchair.Master.SeatPluginFile, Program.FileHandler.ConfigurationFileIcs4.Wheelchair.Master.SeatPlugin, Program.FileHandler.ConfigurationFileIcs4.Wheelchair.Master.SeatPlugin, false);

                    // Only one of the two images has to be found for the question to appear; the
                    // question lists both keys, so an image that was not found shows with an empty
                    // name.
                    if (mainFile.Key.IsNotNullOrEmpty() || seatPluginFile.Key.IsNotNullOrEmpty())
                    {
                        List<string> texts = new List<string>();
                        texts.Add("MasterMain: " + mainFile.Key);
                        texts.Add("SeatPlugin: " + seatPluginFile.Key);
                        // Programming starts only if the user confirms; declining falls through to
                        // the return below.
                        if (ShowQuestion(texts))
                        {
                            // The progress form is kept in a field so the programming action can
                            // log to it, and that action runs only once the form is shown.
                            _ics4UpdateForm = new LorvatixProgressForm(this, false, TranslationKeys.Key_0870_Programming_sequence_1_of_4, false, TranslationKeys.Key_1086_Close, false);
                            ExecuteActionWhenFormIsShown(_ics4UpdateForm, () =>
                            {
                                Cursor = Cursors.WaitCursor;
                                // Serial number and hardware revision come from the module handler
                                // and are copied into both the in-memory system model and the
                                // loaded Ics4 configuration before anything is written.
                                WheelchairSystem.Master.SerialNumber = FtdiHandler.Ics4MasterModuleHandler.SerialNumber.ToUint();
                                Program.FileHandler.ConfigurationFileIcs4.Wheelchair.Serial = WheelchairSystem.Master.SerialNumber;
                                WheelchairSystem.Master.HardwareRevision = FtdiHandler.Ics4MasterModuleHandler.HardwareRevision;
                                Program.FileHandler.ConfigurationFileIcs4.Wheelchair.Master.HardwareRevision = WheelchairSystem.Master.HardwareRevision;

                                _ics4UpdateForm.AddLog("Connected to master module with serial [{0}]", new[] { WheelchairSystem.Master.SerialNumber });

                                // Program MasterMain and SeatPlugin in that order
                                _ics4UpdateForm.AddLog("Programming MasterMain");
                                ProgressTextReport("Programming MasterMain");
                                // WriteUpdateFile takes the image bytes and reports progress
                                // through ProgressValueReport; its boolean result gates the next
                                // write, so the SeatPlugin image is written only after MasterMain
                                // succeeded.
                                bool programmed = FtdiHandler.Ics4MasterModuleHandler.WriteUpdateFile(mainFile.Value, ProgressValueReport);
                                if (programmed)
                                {
                                    _ics4UpdateForm.AddLog("  OK");

                                    ProgressTextReport("Programming SeatPlugin");
                                    programmed = FtdiHandler.Ics4MasterModuleHandler.WriteUpdateFile(seatPluginFile.Value, ProgressValueReport);
                                    if (programmed)
                                    {
                                        _ics4UpdateForm.AddLog("  OK");

                                        _ics4UpdateForm.AddLog("Programming master module succeeded");
                                        ProgressTextReport("Programming master module succeeded");
                                    }
                                    else
                                    {
                                        _ics4UpdateForm.AddLog("Programming SeatPlugin failed");
                                        ProgressTextReport("Programming SeatPlugin failed");
                                    }
                                }
                                else
                                {
                                    _ics4UpdateForm.AddLog("Programming MasterMain failed");
                                    ProgressTextReport("Programming MasterMain failed");
                                }

                                // Progress is set to 100 and the cursor restored on every outcome,
                                // so the form ends in a finished state whether programming
                                // succeeded or not.
                                ProgressValueReport(100);
                                Cursor = Cursors.Arrow;
                            });
                        }
                    }
                    else
                    {
                        ShowMessage(TranslationKeys.Key_0272_Unable_to_find, null);
                    }
                    return;
                }
            }
            else if (Program.FileHandler.ConfigurationFileIcs3 != null)
            {
                // The Ics3 branch runs an extended verification first; a failure ends the update
                // through actionFailed.
                if (!VerifyExtended())
                {
                    actionFailed.Execute();
                    return;
                }

                // This reading form has OK disabled and is the form handed down the Ics3 chain;
                // later steps close it before opening their own progress forms.
                LorvatixDialogResultForm form = new LorvatixDialogResultForm(this, false, TranslationKeys.Key_0883_Reading_information, enableOk: false);
                ExecuteActionWhenFormIsShown(form, () =>
                {
                    // Reading the serial number is the first callback step of the chain; the value
                    // goes to Update_HandleWheelchairSerialNumber, and a failed read shows the
                    // live-values message on the form with actionFailed passed along.
                    ConnectionHandler.RnetCommunicationHandler.ReadWheelchairSerialNumber(serialNumberString =>
                    {
                        Update_HandleWheelchairSerialNumber(form, onlyUpdateMaster, actionSucceeded, actionFailed, serialNumberString);
                    },
                    () =>
                    {
                        ShowMessage(form, TranslationKeys.Key_0277_Reading_doesnt_work_while_a_Live_Values_window_is_open, actionFailed);
                    });
                });
                return;
            }
        }

        /// <summary>
        /// Repeats the serial-number read started in the Ics3 branch of Update_ButtonClick, using a
        /// form the caller supplies, and forwards the value or the failure the same way.
        /// </summary>
        void Update_HandleEnterConfigurationMode(LorvatixDialogResultForm form, bool onlyUpdateMaster, Action actionSucceeded, Action actionFailed)
        {
            ConnectionHandler.RnetCommunicationHandler.ReadWheelchairSerialNumber(serialNumberString =>
            {
                Update_HandleWheelchairSerialNumber(form, onlyUpdateMaster, actionSucceeded, actionFailed, serialNumberString);
            },
            () =>
            {
                ShowMessage(form, TranslationKeys.Key_0277_Reading_doesnt_work_while_a_Live_Values_window_is_open, actionFailed);
            });
        }

        /// <summary>
        /// Decides which serial number the chain continues with. A value read from the chair is
        /// kept if it parses as a long and passes the global validity check; otherwise a serial
        /// given to the program is written, or, failing that, the user is asked for one. Each
        /// branch continues with Update_HandleWheelchairSerialNumber_Continue once its write has
        /// completed.
        /// </summary>
        void Update_HandleWheelchairSerialNumber(LorvatixDialogResultForm form, bool onlyUpdateMaster, Action actionSucceeded, Action actionFailed, string serialNumberString)
        {
            long serialNumber;
            // TryParse fails for empty, non-numeric or out-of-range text, which counts as invalid
            // without consulting IsValidSerialNumber; for example "abc" is invalid at once, while
            // "1234" parses and then depends on that check.
            bool validSerial = long.TryParse(serialNumberString, out serialNumber) && EnvironmentHandler.GlobalSettings.IsValidSerialNumber(serialNumber);

            // The label shows the raw string as read, green when valid and red otherwise, before
            // any replacement serial is written.
            InvokeSetTextBackColorAndIsEnabled(_startInfoControlWheelchairSerialNumber.LabelValue, validSerial ? LorvatixColors.Green : LorvatixColors.Red, true, serialNumberString);
            if (validSerial)
            {
                Update_HandleWheelchairSerialNumber_Continue(form, onlyUpdateMaster, actionSucceeded, actionFailed);
            }
            else if (Program.ProvidedSerialNumber > 0)
            {
                // Program.ProvidedSerialNumber is used only when it is positive; after writing it
                // the label turns green without the validity check being run on it.
                ConnectionHandler.RnetCommunicationHandler.WriteWheelchairSerialNumber(Program.ProvidedSerialNumber.ToString(), () =>
                {
                    InvokeSetTextAndBackColor(_startInfoControlWheelchairSerialNumber.LabelValue, LorvatixColors.Green, Program.ProvidedSerialNumber.ToString());
                    Update_HandleWheelchairSerialNumber_Continue(form, onlyUpdateMaster, actionSucceeded, actionFailed);
                });
            }
            else
            {
                // The dialog starts from 0 and leaves the entered number in input; its extra flag
                // is true on development or co-development PCs.
                DialogResults.Generic<long> input = new DialogResults.Generic<long>(0);
                DialogResult dialogResult = InvokeShowDialog(new LorvatixWheelchairSerialNumberForm(this, input, EnvironmentHandler.RunningOnDevelopmentPc || EnvironmentHandler.RunningOnCoDevelopmentPc));
                if (dialogResult == DialogResult.OK)
                {
                    ConnectionHandler.RnetCommunicationHandler.WriteWheelchairSerialNumber(input.Value.ToString(), () =>
                    {
                        // The entered value is checked only after it has been written, and the
                        // result only colours the label; the chain continues either way.
                        validSerial = EnvironmentHandler.GlobalSettings.IsValidSerialNumber(input.Value);
                        InvokeSetTextAndBackColor(_startInfoControlWheelchairSerialNumber.LabelValue, validSerial ? LorvatixColors.Green : LorvatixColors.Red, input.Value.ToString());
                        Update_HandleWheelchairSerialNumber_Continue(form, onlyUpdateMaster, actionSucceeded, actionFailed);
                    });
                }
                else
                {
                    // Cancelling writes no serial and lets the chain go on with the serial as it
                    // was read.
                    Update_HandleWheelchairSerialNumber_Continue(form, onlyUpdateMaster, actionSucceeded, actionFailed);
                }
            }
        }

        /// <summary>
        /// Reads the settings-downloaded value from the chair and passes it on; the value is
        /// carried through the master steps so it can be written back later.
        /// </summary>
        void Update_HandleWheelchairSerialNumber_Continue(LorvatixDialogResultForm form, bool onlyUpdateMaster, Action actionSucceeded, Action actionFailed)
        {
            ConnectionHandler.RnetCommunicationHandler.ReadSettingsDownloaded(settingsDownloaded =>
            {
                Update_HandleGetSettingsDownloaded(form, onlyUpdateMaster, actionSucceeded, actionFailed, settingsDownloaded);
            },
            () =>
            {
                ShowMessage(form, TranslationKeys.Key_0277_Reading_doesnt_work_while_a_Live_Values_window_is_open, actionFailed);
            });
        }

        /// <summary>
        /// settingsDownloaded holds the value read before clearing and is passed on unchanged, so
        /// Update_HandleMasterUiUpdated can restore it when settings are not being written.
        /// </summary>
        void Update_HandleGetSettingsDownloaded(LorvatixDialogResultForm form, bool onlyUpdateMaster, Action actionSucceeded, Action actionFailed, ushort settingsDownloaded)
        {
            // Settings downloaded is cleared to make sure that the download flag is not set
            ConnectionHandler.RnetCommunicationHandler.WriteSettingsDownloaded(0,
            () =>
            {
                Update_HandleClearSettingsDownloaded(form, onlyUpdateMaster, actionSucceeded, actionFailed, settingsDownloaded);
            },
            () =>
            {
                ShowMessage(form, TranslationKeys.Key_0277_Reading_doesnt_work_while_a_Live_Values_window_is_open, actionFailed);
            });
        }

        /// <summary>
        /// Chooses whether the master firmware is programmed. A master with an acceptable revision
        /// is programmed only when an update exists and the option asks to update even when not
        /// required; otherwise the chain jumps to the model step with masterUpdated false. A master
        /// whose revision is not acceptable is always programmed.
        /// </summary>
        void Update_HandleClearSettingsDownloaded(LorvatixDialogResultForm form, bool onlyUpdateMaster, Action actionSucceeded, Action actionFailed, ushort settingsDownloaded)
        {
            if (WheelchairSystem.Master.FirmwareRevisionOk)
            {
                if (WheelchairSystem.Master.FirmwareUpdateAvailable && Program.PublicSettings.MasterUpdateOption == UpdateOptions.UpdateToLatestEvenIfUpdatingIsNotRequired)
                {
                    Update_ProgramMaster(form, onlyUpdateMaster, actionSucceeded, actionFailed, settingsDownloaded);
                }
                else
                {
                    Update_HandleMasterFirmwareUpdated(form, onlyUpdateMaster, actionSucceeded, actionFailed, settingsDownloaded, false);
                }
            }
            else
            {
                Update_ProgramMaster(form, onlyUpdateMaster, actionSucceeded, actionFailed, settingsDownloaded);
            }
        }

        /// <summary>
        /// Looks up and writes the master firmware image, then continues with the model step with
        /// masterUpdated true. A missing file name or image marks the firmware label red and fails
        /// the chain with a read or unable-to-find message.
        /// </summary>
        void Update_ProgramMaster(LorvatixDialogResultForm form, bool onlyUpdateMaster, Action actionSucceeded, Action actionFailed, ushort settingsDownloaded)
        {
            if (WheelchairSystem.Master.FirmwareFileName.IsNullOrEmpty())
            {
                InvokeSetTextAndBackColor(_statusInfoControlFirmware.LabelValue, LorvatixColors.Red, TranslationKeys.Key_0362_Unknown);
                LogHandler.Log("Could not determine the master firmware file name");
                ShowMessage(form, TranslationKeys.Key_0267_Read_error, actionFailed);
                return;
            }

            // The forward-only lookup applies only when the configured revision is at least
            // WheelchairSystem.OldVersion and one of the two latest-version options is chosen; it
            // passes the master's current revision plus one, so a master at 12 passes 13. Every
            // other case asks for the configured revision exactly.
            KeyValuePair<string, List<byte>> file = Program.FileHandler.ConfigurationFileIcs3.Type.FirmwareRevision >= WheelchairSystem.OldVersion && (Program.PublicSettings.MasterUpdateOption == UpdateOptions.UpdateToLatestWhenUpdatingIsRequired || Program.PublicSettings.MasterUpdateOption == UpdateOptions.UpdateToLatestEvenIfUpdatingIsNotRequired)
                                                  ? GetFirmwarePath(WheelchairSystem.Master.FirmwareFileName, Program.FileHandler.ConfigurationFileIcs3.Type.FirmwareRevision, WheelchairSystem.Master.FirmwareRevision + 1, true) // We can only go forwards
                                                  : GetFirmwarePath(WheelchairSystem.Master.FirmwareFileName, Program.FileHandler.ConfigurationFileIcs3.Type.FirmwareRevision, Program.FileHandler.ConfigurationFileIcs3.Type.FirmwareRevision, false);    // We only want exact this

            // An empty key means no image matched the request.
            if (file.Key.IsNullOrEmpty())
            {
                InvokeSetTextAndBackColor(_statusInfoControlFirmware.LabelValue, LorvatixColors.Red, TranslationKeys.Key_0362_Unknown);
                LogHandler.Log("Could not find {0}", WheelchairSystem.Master.FirmwareFileName);
                ShowMessage(form, TranslationKeys.Key_0272_Unable_to_find, actionFailed);
            }
            else
            {
                InvokeSetTextAndBackColor(_statusInfoControlFirmware.LabelValue, LorvatixColors.Yellow, TranslationKeys.Key_0515_Programming);
                // Closing the reading form here leaves the progress form as the only status window
                // while programming.
                InvokeCloseAndDispose(form);

                // We need the serial number after the programming, so we need to store it while programming
                string serialNumberString = WheelchairSystem.Master.SerialNumber.ToString();
                // The software revision is saved together with the serial so both can be put back
                // after a successful write.
                ulong softwareRevision = WheelchairSystem.Master.SoftwareRevision;

                _progressFormForProgramming = new LorvatixProgressForm(this, false, TranslationKeys.Key_0870_Programming_sequence_1_of_4, false, TranslationKeys.Key_1086_Close);
                ExecuteActionWhenFormIsShown(_progressFormForProgramming, () =>
                {
                    // ProgramMaster reports its outcome through the result callback, progress
                    // through the two report methods, and text messages through the last callback,
                    // which both logs them and adds them to the progress form.
                    Worker_Program_M3.ProgramMaster(file.Value, result =>
                    {
                        _progressFormForProgramming.AddLog(result.ResultText);
                        switch (result)
                        {
                            case ProgramMs_Result.Succeeded:
                                InvokeSetTextAndBackColor(_statusInfoControlFirmware.LabelValue, LorvatixColors.Green, WheelchairSystem.Master.FirmwareRevision.ToString());

                                // We need the serial number after the programming, so we need to restore it after programming
                                if (serialNumberString.IsNotNullOrEmpty())
                                {
                                    // Restoring these values makes the serial label and the later
                                    // steps use the numbers read before programming.
                                    WheelchairSystem.Master.SerialNumber = serialNumberString.ToUint();
                                    WheelchairSystem.Master.SoftwareRevision = softwareRevision;
                                }

                                InvokeSetTextAndBackColor(_startInfoControlWheelchairSerialNumber.LabelValue, LorvatixColors.Green, WheelchairSystem.Master.SerialNumber.ToString());
                                // The step is done: its progress form closes before the next one opens.
                                InvokeCloseAndDispose(_progressFormForProgramming);
                                Update_HandleMasterFirmwareUpdated(form, onlyUpdateMaster, actionSucceeded, actionFailed, settingsDownloaded, true);
                                break;

                            // Any result other than Succeeded counts as a write failure: the label
                            // shows the master's firmware revision in red and the chain fails.
                            default:
                                InvokeSetTextAndBackColor(_statusInfoControlFirmware.LabelValue, LorvatixColors.Red, WheelchairSystem.Master.FirmwareRevision.ToString());
                                ShowMessage(form, TranslationKeys.Key_0268_Write_error, actionFailed);
                                break;
                        }
                    },
                    ProgressValueReport,
                    ProgressTextReport,
                    message =>
                    {
                        LogHandler.Log(message);
                        _progressFormForProgramming.AddLog(message);
                    });
                });
            }
        }

        /// <summary>
        /// Model step, the second of the four programming sequences. It is skipped when the model
        /// revision is acceptable; otherwise the model file named by the master is taken from the
        /// configured model folder and sent with the configuration's model value. masterUpdated
        /// passes through unchanged, so only master firmware programming sets it.
        /// </summary>
        void Update_HandleMasterFirmwareUpdated(LorvatixDialogResultForm form, bool onlyUpdateMaster, Action actionSucceeded, Action actionFailed, ushort settingsDownloaded, bool masterUpdated)
        {
            if (WheelchairSystem.Master.ModelRevisionOk)
            {
                Update_HandleMasterModelUpdated(form, onlyUpdateMaster, actionSucceeded, actionFailed, settingsDownloaded, masterUpdated);
            }
            else if (WheelchairSystem.Master.ModelFileName.IsNullOrEmpty())
            {
                InvokeSetTextAndBackColor(_statusInfoControlModelRevision.LabelValue, LorvatixColors.Red, TranslationKeys.Key_0362_Unknown);
                LogHandler.Log("Could not determine the model firmware file name");
                ShowMessage(form, TranslationKeys.Key_0267_Read_error, actionFailed);
            }
            else
            {
                // DirCombine joins the model folder and the file name; a path with no file behind
                // it fails the chain with the unable-to-find message.
                string file = Program.PublicSettings.ModelFolder.DirCombine(WheelchairSystem.Master.ModelFileName);
                if (!file.FileExists())
                {
                    InvokeSetTextAndBackColor(_statusInfoControlModelRevision.LabelValue, LorvatixColors.Red, TranslationKeys.Key_0362_Unknown);
                    LogHandler.Log("Could not find {0}", WheelchairSystem.Master.ModelFileName);
                    ShowMessage(form, TranslationKeys.Key_0272_Unable_to_find, actionFailed);
                }
                else
                {
                    InvokeSetTextAndBackColor(_statusInfoControlModelRevision.LabelValue, LorvatixColors.Yellow, TranslationKeys.Key_0515_Programming);
                    InvokeCloseAndDispose(form);

                    _progressFormForProgramming = new LorvatixProgressForm(this, false, TranslationKeys.Key_0872_Programming_sequence_2_of_4, false, TranslationKeys.Key_1086_Close);
                    ExecuteActionWhenFormIsShown(_progressFormForProgramming, () =>
                    {
                        // ProgramFromPcToMaster takes the file path and the configuration's model
                        // value; its result and messages are handled as in the master firmware
                        // step.
                        Worker_Program_M3.ProgramFromPcToMaster(file, Program.FileHandler.ConfigurationFileIcs3.WheelchairDefinition.Model, result =>
                        {
                            _progressFormForProgramming.AddLog(result.ResultText);
                            switch (result)
                            {
                                case ProgramMs_Result.Succeeded:
                                    InvokeSetTextAndBackColor(_statusInfoControlModelRevision.LabelValue, LorvatixColors.Green, Program.FileHandler.ConfigurationFileIcs3.Type.VersionString);
                                    InvokeCloseAndDispose(_progressFormForProgramming);
                                    Update_HandleMasterModelUpdated(form, onlyUpdateMaster, actionSucceeded, actionFailed, settingsDownloaded, masterUpdated);
                                    break;

                                default:
                                    // Formatting with "0.0" shows one decimal place, so a revision
                                    // of 3 appears as "3.0".
                                    InvokeSetTextAndBackColor(_statusInfoControlModelRevision.LabelValue, LorvatixColors.Red, WheelchairSystem.Master.ModelRevision.ToString("0.0"));
                                    ShowMessage(form, TranslationKeys.Key_0268_Write_error, actionFailed);
                                    break;
                            }
                        },
                        ProgressValueReport,
                        ProgressTextReport,
                        message =>
                        {
                            LogHandler.Log(message);
                            _progressFormForProgramming.AddLog(message);
                        });
                    });
                }
            }
        }

        /// <summary>
        /// UI step, the third sequence, built like the model step but with the UI folder, the UI
        /// file name and the configuration's UI model revision. On success it closes the progress
        /// form and moves on without recolouring the UI label; on failure the label shows the UI
        /// revision in red.
        /// </summary>
        void Update_HandleMasterModelUpdated(LorvatixDialogResultForm form, bool onlyUpdateMaster, Action actionSucceeded, Action actionFailed, ushort settingsDownloaded, bool masterUpdated)
        {
            if (WheelchairSystem.Master.UiRevisionOk)
            {
                Update_HandleMasterUiUpdated(form, onlyUpdateMaster, actionSucceeded, actionFailed, settingsDownloaded, masterUpdated);
            }
            else if (WheelchairSystem.Master.UiFileName.IsNullOrEmpty())
            {
                InvokeSetTextAndBackColor(_statusInfoControlUiRevision.LabelValue, LorvatixColors.Red, TranslationKeys.Key_0362_Unknown);
                LogHandler.Log("Could not determine the UI firmware file name");
                ShowMessage(form, TranslationKeys.Key_0267_Read_error, actionFailed);
            }
            else
            {
                string file = Program.PublicSettings.UiFolder.DirCombine(WheelchairSystem.Master.UiFileName);
                if (!file.FileExists())
                {
                    InvokeSetTextAndBackColor(_statusInfoControlUiRevision.LabelValue, LorvatixColors.Red, TranslationKeys.Key_0362_Unknown);
                    LogHandler.Log("Could not find {0}", WheelchairSystem.Master.UiFileName);
                    ShowMessage(form, TranslationKeys.Key_0272_Unable_to_find, actionFailed);
                }
                else
                {
                    InvokeSetTextAndBackColor(_statusInfoControlUiRevision.LabelValue, LorvatixColors.Yellow, TranslationKeys.Key_0515_Programming);
                    InvokeCloseAndDispose(form);

                    _progressFormForProgramming = new LorvatixProgressForm(this, false, TranslationKeys.Key_0873_Programming_sequence_3_of_4, false, TranslationKeys.Key_1086_Close);
                    ExecuteActionWhenFormIsShown(_progressFormForProgramming, () =>
                    {
                        Worker_Program_M3.ProgramFromPcToMaster(file, Program.FileHandler.ConfigurationFileIcs3.WheelchairDefinition.UiModelRevision, result =>
                        {
                            _progressFormForProgramming.AddLog(result.ResultText);
                            switch (result)
                            {
                                case ProgramMs_Result.Succeeded:
                                    InvokeCloseAndDispose(_progressFormForProgramming);
                                    Update_HandleMasterUiUpdated(form, onlyUpdateMaster, actionSucceeded, actionFailed, settingsDownloaded, masterUpdated);
                                    break;

                                default:
                                    InvokeSetTextAndBackColor(_statusInfoControlUiRevision.LabelValue, LorvatixColors.Red, WheelchairSystem.Master.UiRevision.ToString("0.0"));
                                    ShowMessage(form, TranslationKeys.Key_0268_Write_error, actionFailed);
                                    break;
                            }
                        },
                        ProgressValueReport,
                        ProgressTextReport,
                        message =>
                        {
                            LogHandler.Log(message);
                            _progressFormForProgramming.AddLog(message);
                        });
                    });
                }
            }
        }

        /// <summary>
        /// Last master step. If the write-settings box is checked, settingsDownloaded stays cleared
        /// and settings are written next; otherwise the saved value is written back to the chair
        /// first. In both branches a reset that writes settings runs only when master firmware was
        /// programmed in this chain.
        /// </summary>
        void Update_HandleMasterUiUpdated(LorvatixDialogResultForm form, bool onlyUpdateMaster, Action actionSucceeded, Action actionFailed, ushort settingsDownloaded, bool masterUpdated)
        {
            if (InvokeGetChecked(_statusCheckBoxWriteSettings))
            {
                InvokeCloseAndDispose(form);

                if (masterUpdated)
                {
                    bool force = false;
                    bool doWriteSettings = true;

                    // Reset runs with force false and doWriteSettings true before settings are
                    // written, because the master firmware changed in this chain.
                    Reset(force, doWriteSettings, () =>
                    {
                        Update_HandleMasterWriteSettings(form, onlyUpdateMaster, actionSucceeded, actionFailed);
                    });
                }
                else
                {
                    Update_HandleMasterWriteSettings(form, onlyUpdateMaster, actionSucceeded, actionFailed);
                }
            }
            else
            {
                // Writing back the value read earlier undoes the clearing done in
                // Update_HandleGetSettingsDownloaded before the chain goes on.
                ConnectionHandler.RnetCommunicationHandler.WriteSettingsDownloaded(settingsDownloaded,
                () =>
                {
                    InvokeCloseAndDispose(form);

                    if (masterUpdated)
                    {
                        bool force = false;
                        bool doWriteSettings = true;

                        Reset(force, doWriteSettings, () =>
                        {
                            Update_HandleMasterFinished(form, onlyUpdateMaster, actionSucceeded, actionFailed);
                        });
                    }
                    else
                    {
                        Update_HandleMasterFinished(form, onlyUpdateMaster, actionSucceeded, actionFailed);
                    }
                },
                () =>
                {
                    ShowMessage(form, TranslationKeys.Key_0277_Reading_doesnt_work_while_a_Live_Values_window_is_open, actionFailed);
                });
            }
        }

        /// <summary>
        /// Writes settings, then clears the system ID and resets before the finishing step. A new
        /// reading form replaces the one passed in, and that new form is what
        /// Update_HandleMasterFinished receives.
        /// </summary>
        void Update_HandleMasterWriteSettings(LorvatixDialogResultForm form, bool onlyUpdateMaster, Action actionSucceeded, Action actionFailed)
        {
            WriteSettings_ButtonClick(false, anythingWritten =>
            {
                form = new LorvatixDialogResultForm(this, false, TranslationKeys.Key_0883_Reading_information, enableOk: false);
                ExecuteActionWhenFormIsShown(form, () =>
                {
                    ConnectionHandler.RnetCommunicationHandler.ClearSystemId(success =>
                    {
                        InvokeCloseAndDispose(form);

                        bool force = false;
                        bool doWriteSettings = true;

                        // After settings are written and the system ID is cleared, a reset with
                        // force false and writing settings runs before the final verify.
                        Reset(force, doWriteSettings, () =>
                        {
                            Update_HandleMasterFinished(form, onlyUpdateMaster, actionSucceeded, actionFailed);
                        });
                    },
                    () =>
                    {
                        ShowMessage(form, TranslationKeys.Key_0277_Reading_doesnt_work_while_a_Live_Values_window_is_open, actionFailed);
                    });
                });
            },
            () =>
            {
                // A failed settings write logs, closes the current form and ends the chain through
                // actionFailed.
                LogHandler.Log("Could not write to ICS");
                InvokeCloseAndDispose(form);

                actionFailed.Execute();
            });
        }

        /// <summary>
        /// Verifies the whole system with force set, then either finishes at once when only the
        /// master was to be updated or starts the node loop with a fresh reading form.
        /// </summary>
        void Update_HandleMasterFinished(LorvatixDialogResultForm form, bool onlyUpdateMaster, Action actionSucceeded, Action actionFailed)
        {
            // We need to do a verify to make sure we have the correct settingsDownloaded value for the nodes that we are about to upgrade
            bool force = true;
            bool doWriteSettings = false;

            Verify_ButtonClick(force, doWriteSettings, () =>
            {
                // With onlyUpdateMaster set, the chain ends here before any node is looked at.
                if (onlyUpdateMaster)
                {
                    Update_Succeeded(null, actionSucceeded);
                }
                else
                {
                    LogHandler.LogNewSection("Updating nodes");

                    form = new LorvatixDialogResultForm(this, false, TranslationKeys.Key_0883_Reading_information, enableOk: false);
                    ExecuteActionWhenFormIsShown(form, () =>
                    {
                        int systemId = 0;
                        bool anyNodeUpdated = false;

                        // The loop starts from 0 because Update_HandleNextNode increments before
                        // use, so system ID 1 is the first node examined.
                        Update_HandleNextNode(form, actionSucceeded, actionFailed, systemId, anyNodeUpdated);
                    });
                }
            },
            () =>
            {
                LogHandler.Log("Could not verify the system");
                InvokeCloseAndDispose(form);

                actionFailed.Execute();
            }, false, true);
        }

        /// <summary>
        /// Visits node system IDs one at a time, recursing directly for skipped nodes and through
        /// callbacks after a node is programmed. systemId is the ID handled last, and
        /// anyNodeUpdated records whether any node has been programmed so far; only
        /// Update_ProgramNode sets it to true.
        /// </summary>
        void Update_HandleNextNode(LorvatixDialogResultForm form, Action actionSucceeded, Action actionFailed, int systemId, bool anyNodeUpdated)
        {
            // Incrementing first means IDs run from 1 to one less than the number of configured
            // functions; with 5 functions, IDs 1 to 4 are checked, and the call with 4 as previous
            // ID ends the loop.
            systemId++;
            if (systemId < Program.FileHandler.ConfigurationFileIcs3.WheelchairDefinition.Functions.Count)
            {
                // A null node means the ID is not present in this system; it is logged and
                // skipped.
                WheelchairNode node = WheelchairSystem.Node(systemId);
                if (node != null)
                {
                    // A node is programmable only when its function node index is positive, it has
                    // a function node, it is not missing and its type has been verified; any other
                    // node is skipped.
                    if (node.FunctionNodeIndex > 0 && node.FunctionNode != null && !node.IsMissing && node.NodeTypeVerified)
                    {
                        // Nodes with an acceptable revision follow the same rule as the master:
                        // they are reprogrammed only when an update exists and the node option
                        // asks to update even when not required. The up-to-date message is logged
                        // before that choice is made.
                        if (node.FirmwareRevisionOk)
                        {
                            LogHandler.Log("Node with system ID {0} is up to date", systemId);

                            if (node.FirmwareUpdateAvailable && Program.PublicSettings.NodeUpdateOption == UpdateOptions.UpdateToLatestEvenIfUpdatingIsNotRequired)
                            {
                                Update_ProgramNode(form, actionSucceeded, actionFailed, systemId, node);
                            }
                            else
                            {
                                Update_HandleNextNode(form, actionSucceeded, actionFailed, systemId, anyNodeUpdated);
                            }
                        }
                        else
                        {
                            Update_ProgramNode(form, actionSucceeded, actionFailed, systemId, node);
                        }
                    }
                    else
                    {
                        LogHandler.Log("Node with system ID {0} is not updateable", systemId);
                        Update_HandleNextNode(form, actionSucceeded, actionFailed, systemId, anyNodeUpdated);
                    }
                }
                else
                {
                    LogHandler.Log("Node with system ID {0} is not in the system", systemId);
                    Update_HandleNextNode(form, actionSucceeded, actionFailed, systemId, anyNodeUpdated);
                }
            }
            else
            {
                // After the last ID, a loop that programmed any node clears the system ID, closes
                // the form, resets with force and settings writing, and verifies with force before
                // reporting success. A loop that programmed nothing only leaves configuration mode
                // and reports success with the form to close.
                if (anyNodeUpdated)
                {
                    ConnectionHandler.RnetCommunicationHandler.ClearSystemId(success =>
                    {
                        InvokeCloseAndDispose(form);

                        Reset(true, true, () =>
                        { // Force, DoWriteSettings
                            Verify_ButtonClick(true, false, () =>
                            {
                                Update_Succeeded(null, actionSucceeded);
                            },
                            () =>
                            {
                                LogHandler.Log("Could not verify ICS");
                                InvokeCloseAndDispose(form);

                                actionFailed.Execute();
                            });
                        });
                    },
                    () =>
                    {
                        ShowMessage(form, TranslationKeys.Key_0277_Reading_doesnt_work_while_a_Live_Values_window_is_open, actionFailed);
                    });
                }
                else
                {
                    ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(false, () =>
                    {
                        Update_Succeeded(form, actionSucceeded);
                    });
                }
            }
        }

        /// <summary>
        /// Finds and writes the firmware image for one node, then continues the loop with
        /// anyNodeUpdated true. A missing image or a failed write ends the chain through
        /// actionFailed, so later nodes are not examined.
        /// </summary>
        void Update_ProgramNode(LorvatixDialogResultForm form, Action actionSucceeded, Action actionFailed, int systemId, WheelchairNode node)
        {
            // We need to get the path again, since we might not have the latest version of the file
            KeyValuePair<string, List<byte>> file = GetFirmwarePath(node.FunctionNode.FirmwareFileName, node.FunctionNode.FirmwareRevision, 0, Program.PublicSettings.NodeUpdateOption == UpdateOptions.UpdateToLatestWhenUpdatingIsRequired || Program.PublicSettings.NodeUpdateOption == UpdateOptions.UpdateToLatestEvenIfUpdatingIsNotRequired);

            // The lookup passes 0 as the third number and true as the last when either
            // latest-version node option is chosen; an empty key means nothing matched.
            if (file.Key.IsNullOrEmpty())
            {
                // Column 4 of _statusTableNodes, in the row given by systemId, is the cell this
                // method colours for the node's status.
                InvokeSetTextAndBackColor(_statusTableNodes[4, systemId], LorvatixColors.Red, TranslationKeys.Key_0362_Unknown);
                LogHandler.Log("Could not find the {0} node firmware", node.FunctionNode.FirmwareFileName);
                ShowMessage(form, TranslationKeys.Key_0272_Unable_to_find, actionFailed);
            }
            else
            {
                InvokeSetTextAndBackColor(_statusTableNodes[4, systemId], LorvatixColors.Yellow, TranslationKeys.Key_0515_Programming);

                // Column 2 of the same row supplies the function name, lowercased, for the
                // progress form title.
                string functionName = _statusTableNodes[2, systemId].Text.ToLower();

                InvokeCloseAndDispose(form);

                _progressFormForProgramming = new LorvatixProgressForm(this, false, string.Format(MiriRio.ExtensionMethods.Translate(TranslationKeys.Key_0874_Programming_0), functionName), false, TranslationKeys.Key_1086_Close, false);
                ExecuteActionWhenFormIsShown(_progressFormForProgramming, () =>
                {
                    // The system ID is cast to byte for ProgramFunction, and the result callback
                    // receives a single success flag instead of a result value.
                    Worker_Program_M3.ProgramFunction(ConnectionHandler.RnetCommunicationHandler, (byte)systemId, node, file.Value,
                    success =>
                    {
                        _progressFormForProgramming.AddLog(success ? "OK" : "Fail");
                        if (success)
                        {
                            bool masterDownloaded = false;
                            bool anyNodeUpdated = true;
                            InvokeCloseAndDispose(_progressFormForProgramming);
                            // After a successful node write, false is written as the
                            // master-downloaded value before the loop moves on to the next ID.
                            ConnectionHandler.RnetCommunicationHandler.WriteMasterDownloaded(masterDownloaded, false, () =>
                            {
                                Update_HandleNextNode(form, actionSucceeded, actionFailed, systemId, anyNodeUpdated);
                            });
                        }
                        else
                        {
                            // A failed node write marks the node's cell red and ends the chain;
                            // the remaining IDs are not visited.
                            InvokeSetTextAndBackColor(_statusTableNodes[4, systemId], LorvatixColors.Red, TranslationKeys.Key_0362_Unknown);
                            ShowMessage(form, TranslationKeys.Key_0268_Write_error, actionFailed);
                        }
                    },
                    ProgressValueReport,
                    ProgressTextReport,
                    message =>
                    {
                        LogHandler.Log(message);
                        _progressFormForProgramming.AddLog(message);
                    });
                });
            }
        }

        /// <summary>
        /// Writes the master status group and the node table to the log as text, closes the given
        /// form and runs actionSucceeded; both the master-only path and the end of the node loop
        /// finish here.
        /// </summary>
        void Update_Succeeded(LorvatixDialogResultForm form, Action actionSucceeded)
        {
            LogHandler.LogNewSection(_statusInfoControlGroupMaster.ToString());
            LogHandler.Log(_statusTableNodes.ToString());

            InvokeCloseAndDispose(form);
            actionSucceeded.Execute();
        }
        #endregion
    }
}
