/*
 * Runs the ICS3 master update and the master verification as chains of asynchronous callbacks.
 * Each step starts a read or programming call and passes two lambdas: a success one that calls the
 * next step, and a failure one that shows a message and runs actionFailed. The update path enters
 * configuration mode, programs the UI revision file when versions are unknown, then the firmware
 * file, rewrites the wheelchair and master serial numbers, and continues in
 * Update_HandleMasterFirmwareUpdated; nodes are handled one system ID at a time. Verification
 * reads state, firmware, model, UI revision, system status, URIB version and brake release in that
 * order, colouring a status label per value, then checks optional nodes, the master line breaker,
 * battery voltage, password and compatibility group. The steps share _progressFormForProgramming,
 * which each programming callback closes or reports on and then sets to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MiriRio;
using static MiriRio.DialogResults;

namespace WheelchairBuilder
{
    public partial class MainForm : MiriRio.LorvatixMainForm
    {
        #region Program update

        #region Update master

        /// <summary>
        /// Entry point of the update chain. The system is verified first; only its success callback
        /// opens the port. A connection message is shown over the verify form and ends in
        /// actionFailed. A successful connection enters configuration mode, and only then does
        /// Update_HandleEnterConfigurationMode carry onlyUpdateMaster and both actions forward.
        /// </summary>
        private void Update_ButtonClick(bool onlyUpdateMaster, Action actionSucceeded, Action actionFailed)
        {
            // The form handed to this callback is the one every later message in this method is
            // shown over.
            VerifySystem((form) =>
            {
                ConnectToPortAndExecuteAction((message) =>
                {
                    ShowMessage(form, message, actionFailed);
                }, () =>
                {
                    // Cleared before the configuration-mode write that starts the update steps.
                    WheelchairSystem.QuickWrite = false;

                    // The modeChanged argument is ignored, so the update continues on every
                    // success callback whatever value it carries.
                    ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(true, (modeChanged) =>
                    {
                        Update_HandleEnterConfigurationMode(form, onlyUpdateMaster, actionSucceeded, actionFailed);
                    }, () =>
                    {
                        // A failed configuration-mode write ends the update here with the
                        // not-successful message and actionFailed.
                        ShowMessage(form, TranslationKeys.MESSAGES__UPDATE_NOT_SUCCESSFUL, actionFailed);
                    });
                }, true);
            },
            () =>
            {
                // Failed verification is only logged here; no message box is shown by this method
                // before actionFailed runs.
                LogHandler.Log("Could not verify the system");

                actionFailed.Execute();
            });
        }

        /// <summary>
        /// Gets the wheelchair serial number and then calls
        /// Update_HandleWheelchairSerialNumber_Continue. In Parameters read mode the serial number
        /// in Program.ProvidedSerialNumber is shown directly. Every other read mode, including
        /// Default, Live, Sd and unknown values, falls through to an input dialog.
        /// </summary>
        private void Update_HandleWheelchairSerialNumber(LorvatixDialogResultForm form, bool onlyUpdateMaster, Action actionSucceeded, Action actionFailed)
        {
            // Written by the validation lambda below; nothing after the dialog reads it.
            bool validSerial = false;
            switch (Program.ProvidedReadMode)
            {
                case Program.ReadMode.Default:
                    break;
                case Program.ReadMode.Live:
                    break;
                case Program.ReadMode.Parameters:
                    // The provided serial number is shown green without going through
                    // IsValidSerialNumber.
                    InvokeSetTextAndBackColor(_startInfoControlWheelchairSerialNumber.LabelValue, LorvatixColors.Green, Program.ProvidedSerialNumber.ToString());

                    Update_HandleWheelchairSerialNumber_Continue(form, onlyUpdateMaster, actionSucceeded, actionFailed);
                    // Returning here keeps the input dialog from opening in Parameters mode.
                    return;
                case Program.ReadMode.Sd:
                    break;
                default:
                    break;
            }
            // The dialog's InputValidation callback does all further work, so the update resumes
            // only when the user enters a value.
            LorvatixWindow window = new LorvatixWindow(this, TranslationKeys.DIALOGS__CURRENT_WHEELCHAIR_SERIES_ID, true);
            window.InputValidation = (input) =>
            {
                // The result sets both the label colour and the error level returned to the
                // window.
                validSerial = EnvironmentHandler.GlobalSettings.IsValidSerialNumber(input.Value);
                ErrorLevel errorLevel = new ErrorLevel();
                if (!validSerial)
                    errorLevel = ErrorLevel.Error;
                else
                    errorLevel = ErrorLevel.None;

                // The entered value is shown even when invalid, only coloured red instead of
                // green.
                InvokeSetTextAndBackColor(_startInfoControlWheelchairSerialNumber.LabelValue, validSerial ? LorvatixColors.Green : LorvatixColors.Red, input.Value.ToString());

                // Runs for valid and invalid input alike; validity only shows in the label colour
                // and the returned error level.
                Update_HandleWheelchairSerialNumber_Continue(form, onlyUpdateMaster, actionSucceeded, actionFailed);

                return errorLevel;
            };
            window.Select();
            window.Show(DialogTypes.GenericDialog, DialogId.HandleWheelchairDialogWithInt);
        }

        /// <summary>
        /// When the configuration type reports unknown versions, programs the UI revision file into
        /// the master. On success it shows the UI revision green, closes the progress form and
        /// shows a success dialog. Once that dialog is displayed, it moves on to
        /// Update_HandleMasterUiUpdated with firstAttempt set to true. When versions are known it
        /// skips straight to that step with no form and the caller's firstAttempt.
        /// settingsDownloaded is passed along unchanged.
        /// </summary>
        private void Update_HandleMasterModelUpdated(LorvatixDialogResultForm form, bool onlyUpdateMaster, Action actionSucceeded, Action actionFailed, ushort settingsDownloaded, bool firstAttempt)
        {
            if (Program.FileHandler.ConfigurationFileIcs3.Type.VersionsAreUnknown)
            {
                // Each path is folder plus file name. A null part concatenates as empty, so a path
                // is empty only when both its parts are null or empty.
                string uiRevisionFile = EnvironmentHandler.ProgramFilesMasterFolder_Ui + Program.FileHandler.ConfigurationFileIcs3.Type.UiRevisionFile,
                    firmwareRevisionFile = EnvironmentHandler.ProgramFilesMasterFolder_Firmware + Program.FileHandler.ConfigurationFileIcs3.Type.FirmwareRevisionFile;
                if (!string.IsNullOrEmpty(uiRevisionFile)
                    && !string.IsNullOrEmpty(firmwareRevisionFile))
                {
                    // Only the UI file path is logged before programming; the firmware path built
                    // above is used just for the emptiness check.
                    LogHandler.Log(uiRevisionFile);

                    ConnectionHandler.RnetCommunicationHandler.ProgramMaster(uiRevisionFile, () =>
                    {
                        InvokeSetTextAndBackColor(_statusInfoControlUiRevision.LabelValue, LorvatixColors.Green, Program.FileHandler.ConfigurationFileIcs3.Type.UiRevision.ToString());

                        // The progress form is closed and the field cleared before the success
                        // dialog, so no later step reuses a disposed form.
                        InvokeCloseAndDispose(_progressFormForProgramming);
                        _progressFormForProgramming = null;

                        // The local form is replaced by the success dialog; the next step receives
                        // it and closes it before any firmware programming.
                        form = new LorvatixDialogResultForm(this, false, TranslationKeys.CAPTION__INFO, TranslationKeys.MESSAGES__UPDATE_SUCCESSFUL, TranslationKeys.MESSAGES__UPDATE_SUCCESSFUL, false, TranslationKeys.Ok);
                        ExecuteActionWhenFormIsShown(form, () =>
                        {
                            // The next step starts only after the dialog is shown, so the success
                            // message is on screen while firmware selection runs.
                            Update_HandleMasterUiUpdated(form, onlyUpdateMaster, actionSucceeded, actionFailed, settingsDownloaded, true);
                        });
                    }, () =>
                    {
                        InvokeSetTextAndBackColor(_statusInfoControlUiRevision.LabelValue, LorvatixColors.Red, TranslationKeys.COMMUNICATION__NO_RESPONSE);

                        // The failure message is shown over the progress form, and the field is
                        // cleared afterwards so the next programming run starts without it.
                        ShowMessage(_progressFormForProgramming, TranslationKeys.MESSAGES__UPDATE_NOT_SUCCESSFUL, actionFailed);
                        _progressFormForProgramming = null;
                    });
                }
            }
            else
                Update_HandleMasterUiUpdated(null, onlyUpdateMaster, actionSucceeded, actionFailed, settingsDownloaded, firstAttempt);
        }

        /// <summary>
        /// Picks a firmware file for the master and, if one is chosen, programs it. The firmware
        /// programming is wrapped between reading the wheelchair serial number and writing it back
        /// together with the master's serial number. Then it shows a success dialog and continues
        /// in Update_HandleMasterFirmwareUpdated. With no file chosen it hands the incoming form
        /// straight to that step.
        /// </summary>
        private void Update_HandleMasterUiUpdated(LorvatixDialogResultForm form, bool onlyUpdateMaster, Action actionSucceeded, Action actionFailed, ushort settingsDownloaded, bool firstAttempt)
        {
            // The default pair has a null key, which the check below treats as "no firmware to
            // program".
            KeyValuePair<string, int> file = new KeyValuePair<string, int>();

            // A file is chosen only when the configured FirmwareRevision is at or below
            // MinimumFirmwareRevision and the firmware folder is set. MicroRevision then picks
            // which file. Example: FirmwareRevision 5, minimum 5, MicroRevision 0 gives
            // FirmwareRevisionFile; MicroRevision 2 gives MicroRevisionFile; FirmwareRevision 6
            // gives no file.
            if (Program.FileHandler.ConfigurationFileIcs3.Type.FirmwareRevision <= Program.FileHandler.ConfigurationFileIcs3.Type.MinimumFirmwareRevision
                && Program.FileHandler.ConfigurationFileIcs3.Type.MicroRevision <= 0
                && EnvironmentHandler.ProgramFilesMasterFolder_Firmware != null)
                file = new KeyValuePair<string, int>(EnvironmentHandler.ProgramFilesMasterFolder_Firmware + Program.FileHandler.ConfigurationFileIcs3.Type.FirmwareRevisionFile, Program.FileHandler.ConfigurationFileIcs3.Type.FirmwareRevision);
            else if (Program.FileHandler.ConfigurationFileIcs3.Type.FirmwareRevision <= Program.FileHandler.ConfigurationFileIcs3.Type.MinimumFirmwareRevision
                && Program.FileHandler.ConfigurationFileIcs3.Type.MicroRevision > 0
                && EnvironmentHandler.ProgramFilesMasterFolder_Firmware != null)
                file = new KeyValuePair<string, int>(EnvironmentHandler.ProgramFilesMasterFolder_Firmware + Program.FileHandler.ConfigurationFileIcs3.Type.MicroRevisionFile, Program.FileHandler.ConfigurationFileIcs3.Type.FirmwareRevision);

            // Everything inside this branch runs through callbacks, so the method returns before
            // any programming finishes.
            if (!string.IsNullOrEmpty(file.Key))
            {
                // Closes the success dialog left by the UI step before the long firmware run
                // starts.
                InvokeCloseAndDispose(form);
                form = null;

                LogHandler.Log(file.Key);

                // The wheelchair serial number is read before programming so that exactly this
                // value can be written back once the firmware is in place.
                ConnectionHandler.RnetCommunicationHandler.ReadWheelchairSerialNumber((wheelchairSerial) =>
                {
                    ConnectionHandler.RnetCommunicationHandler.ProgramMaster(file.Key, () =>
                    {
                        // The label shows the configured FirmwareRevision stored in the pair's
                        // value, not a revision read back from the master.
                        InvokeSetTextAndBackColor(_statusInfoControlFirmware.LabelValue, LorvatixColors.Green, file.Value.ToString());

                        // Ticks the write-settings box once new firmware is on the master.
                        InvokeSetChecked(_statusCheckBoxWriteSettings, true);

                        // Both serial-number writes are given only a success callback here, so
                        // their failure paths are left to RnetCommunicationHandler.
                        ConnectionHandler.RnetCommunicationHandler.WriteWheelchairSerialNumber(wheelchairSerial, () =>
                        {
                            ConnectionHandler.RnetCommunicationHandler.WriteSerialNumber(WheelchairSystem.Master.SerialNumber, () =>
                            {
                                InvokeCloseAndDispose(_progressFormForProgramming);
                                _progressFormForProgramming = null;

                                form = new LorvatixDialogResultForm(this, false, TranslationKeys.CAPTION__INFO, TranslationKeys.MESSAGES__UPDATE_SUCCESSFUL, TranslationKeys.MESSAGES__UPDATE_SUCCESSFUL, false, TranslationKeys.Ok);
                                ExecuteActionWhenFormIsShown(form, () =>
                                {
                                    // Continues with firstAttempt set to true after a firmware was
                                    // programmed, whatever value came in.
                                    Update_HandleMasterFirmwareUpdated(form, onlyUpdateMaster, actionSucceeded, actionFailed, settingsDownloaded, true);
                                });
                            });
                        });
                    }, () =>
                    {
                        InvokeSetTextAndBackColor(_statusInfoControlFirmware.LabelValue, LorvatixColors.Red, TranslationKeys.COMMUNICATION__NO_RESPONSE);

                        ShowMessage(_progressFormForProgramming, TranslationKeys.MESSAGES__UPDATE_NOT_SUCCESSFUL, actionFailed);
                        _progressFormForProgramming = null;
                    });
                }, () =>
                {
                    // A failed serial-number read is reported on the firmware label and ends the
                    // update like a failed programming run.
                    InvokeSetTextAndBackColor(_statusInfoControlFirmware.LabelValue, LorvatixColors.Red, TranslationKeys.COMMUNICATION__NO_RESPONSE);

                    ShowMessage(_progressFormForProgramming, TranslationKeys.MESSAGES__UPDATE_NOT_SUCCESSFUL, actionFailed);
                    _progressFormForProgramming = null;
                });
            }
            else
                Update_HandleMasterFirmwareUpdated(form, onlyUpdateMaster, actionSucceeded, actionFailed, settingsDownloaded, firstAttempt);
        }

        #endregion

        #region Update nodes

        /// <summary>
        /// Walks system IDs from systemId up to 14 and stops at the first node that needs work. It
        /// skips a slot with no node, a node with serial number 0, and a node whose firmware or UI
        /// revision equals its minimum compatible revision. On a first attempt it offers the
        /// replacement-node program and programs it over RNET. Otherwise it offers an
        /// automatic-update file that is loaded through the ICS4 bootloader. Only one node is
        /// handled per call; later nodes are reached through the success callback.
        /// </summary>
        private void Update_HandleNextNode(LorvatixDialogResultForm form, Action actionSucceeded, Action actionFailed, int systemId, bool firstAttempt)
        {
            // The loop only advances systemId past skipped slots; the first node that passes all
            // skip checks ends it through a break.
            while (systemId < 15)
            {
                WheelchairNode node = WheelchairSystem.Master.GetNode((SystemId)systemId);

                if (node == null)
                {
                    systemId++;

                    continue;
                }
                else if (node.SerialNumber == 0)
                {
                    systemId++;

                    continue;
                }
                else if (node.FirmwareRevision == node.MinCompatibleFirmwareRevision)
                {
                    systemId++;

                    continue;
                }
                else if (node.UiRevision == node.MinCompatibleUiRevision)
                {
                    systemId++;

                    continue;
                }

                if (firstAttempt)
                {
                    // Looks up the replacement program file by node type. An empty key means there
                    // is no file for that type, and the update ends with the no-program message.
                    KeyValuePair<string, int> file = FileHandler.Ics3ProgramFilesReplacementNode.GetProgramFile(node.NodeTypeId);
                    if (!string.IsNullOrEmpty(file.Key))
                        ShowMessageWithYesNoChoice(form, () =>
                        {
                            // systemId is captured by the lambdas below. This is safe to read
                            // later because the loop breaks right after and the variable is not
                            // changed again.
                            LogHandler.Log("Programming node with system ID {0} with {1}", systemId, file.Key);

                            ConnectionHandler.RnetCommunicationHandler.ProgramNode(file.Key, (SystemId)systemId, node.NodeTypeId, () =>
                            {
                                // The new revision goes into cell 4 of the node table for this
                                // system ID.
                                InvokeSetTextAndBackColor(_statusTableNodes[4, systemId], LorvatixColors.Green, file.Value.ToString());

                                // Closing and clearing the progress form before the success dialog
                                // keeps the next node's programming from reusing it.
                                InvokeCloseAndDispose(_progressFormForProgramming);
                                _progressFormForProgramming = null;

                                form = new LorvatixDialogResultForm(this, false, TranslationKeys.CAPTION__INFO, TranslationKeys.MESSAGES__UPDATE_SUCCESSFUL, TranslationKeys.MESSAGES__UPDATE_SUCCESSFUL, false, TranslationKeys.Ok);
                                ExecuteActionWhenFormIsShown(form, () =>
                                {
                                    // Resumes at the same system ID, so the node just programmed
                                    // is checked again by the skip rules before the scan moves
                                    // past it.
                                    Update_HandleNextNode(form, actionSucceeded, actionFailed, systemId, true);
                                });
                            }, () =>
                            {
                                InvokeSetTextAndBackColor(_statusTableNodes[4, systemId], LorvatixColors.Red, TranslationKeys.COMMUNICATION__NO_RESPONSE);

                                ShowMessage(_progressFormForProgramming, TranslationKeys.MESSAGES__UPDATE_NOT_SUCCESSFUL, actionFailed);
                                _progressFormForProgramming = null;
                            });
                        }, TranslationKeys.DIALOGS__REPLACEMENT_NODE_FOUND, file.Key);
                    else
                        ShowMessage(form, TranslationKeys.MESSAGES__NO_PROGRAM_FOUND, actionFailed);

                    // Stops the scan whether or not a file was found. The rest of the work, or the
                    // failure, is driven by the dialog and programming callbacks.
                    break;
                }
                else
                {
                    // GetProgramFile2 is tried first, and GetProgramFile1 is used only when it
                    // returns no file.
                    KeyValuePair<string, int> mainFile = FileHandler.Ics3ProgramFilesUpdateAutomatic.GetProgramFile2(node.NodeTypeId);
                    if (!string.IsNullOrEmpty(mainFile.Key))
                        ShowMessageWithYesNoChoice(null, () =>
                        {
                            // The ICS4 update form and both selected-file fields are prepared
                            // before the bootloader opens; only the first file slot is used, and
                            // the second is emptied.
                            _ics4UpdateForm.Total = 200;
                            _ics4SelectedProgramFile1 = mainFile.Key;
                            _ics4SelectedProgramFile2 = string.Empty;

                            // Removing each handler before adding it keeps exactly one
                            // subscription even when this path runs again for another node.
                            BootloaderHandler.AutoBaudrateEvent -= BootloaderHandler_AutoBaudrateEvent;
                            BootloaderHandler.AutoBaudrateEvent += BootloaderHandler_AutoBaudrateEvent;
                            BootloaderHandler.ProgrammingEvent -= BootloaderHandler_ProgrammingEvent;
                            BootloaderHandler.ProgrammingEvent += BootloaderHandler_ProgrammingEvent;

                            // After opening the bootloader, the attempt counter is set to 3 and
                            // the master module is reset. Further progress arrives through the two
                            // bootloader events subscribed above.
                            BootloaderHandler.Open(null);
                            _bootloaderAttempts = 3;

                            FtdiHandler.Ics4MasterModuleHandler.Reset(true, true);
                        }, TranslationKeys.DIALOGS__NODE_UPDATE_FOUND, mainFile.Key);
                    else
                    {
                        // Fallback file for the same node type, used with the same bootloader
                        // sequence.
                        KeyValuePair<string, int> seatPluginFile = FileHandler.Ics3ProgramFilesUpdateAutomatic.GetProgramFile1(node.NodeTypeId);
                        if (!string.IsNullOrEmpty(seatPluginFile.Key))
                            ShowMessageWithYesNoChoice(null, () =>
                            {
                                _ics4UpdateForm.Total = 200;
                                _ics4SelectedProgramFile1 = seatPluginFile.Key;
                                _ics4SelectedProgramFile2 = string.Empty;

                                BootloaderHandler.AutoBaudrateEvent -= BootloaderHandler_AutoBaudrateEvent;
                                BootloaderHandler.AutoBaudrateEvent += BootloaderHandler_AutoBaudrateEvent;
                                BootloaderHandler.ProgrammingEvent -= BootloaderHandler_ProgrammingEvent;
                                BootloaderHandler.ProgrammingEvent += BootloaderHandler_ProgrammingEvent;

                                BootloaderHandler.Open(null);
                                _bootloaderAttempts = 3;

                                FtdiHandler.Ics4MasterModuleHandler.Reset(true, true);
                            }, TranslationKeys.DIALOGS__NODE_UPDATE_FOUND, seatPluginFile.Key);
                        else
                            ShowMessage(form, TranslationKeys.MESSAGES__NO_PROGRAM_FOUND, actionFailed);
                    }

                    // Like the first-attempt branch, at most one node is offered per call.
                    break;
                }
            }
        }

        #endregion

        #endregion

        #region Verification

        #region Ics3

        /// <summary>
        /// Forwards every argument unchanged to the continuation below.
        /// </summary>
        private void Verify_Ics3_Master_HandleWheelchairSerialNumber(LorvatixDialogResultForm form, bool clearWriteSettings, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, bool log, bool writeSettingsIfRequired)
        {
            Verify_Ics3_Master_HandleWheelchairSerialNumber_Continue(form, clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, log, writeSettingsIfRequired);
        }

        /// <summary>
        /// Gets the wheelchair serial number for verification, the same way the update path does,
        /// and then continues in Verify_Ics3_HandleWheelchairSerialNumber_Continue. In Parameters
        /// read mode the provided serial number is shown and used without a dialog. In all other
        /// modes the user types it into an input dialog.
        /// </summary>
        private void Verify_Ics3_Master_HandleWheelchairSerialNumber_Continue(LorvatixDialogResultForm form, bool clearWriteSettings, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, bool log, bool writeSettingsIfRequired)
        {
            switch (Program.ProvidedReadMode)
            {
                case Program.ReadMode.Default:
                    break;
                case Program.ReadMode.Live:
                    break;
                case Program.ReadMode.Parameters:
                    InvokeSetTextAndBackColor(_startInfoControlWheelchairSerialNumber.LabelValue, LorvatixColors.Green, Program.ProvidedSerialNumber.ToString());

                    Verify_Ics3_HandleWheelchairSerialNumber_Continue(form, clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, log, writeSettingsIfRequired);
                    // Return keeps the dialog from opening when the serial number came from
                    // Parameters mode.
                    return;
                case Program.ReadMode.Sd:
                    break;
                default:
                    break;
            }
            bool validSerial = false;
            LorvatixWindow window = new LorvatixWindow(this, TranslationKeys.DIALOGS__CURRENT_WHEELCHAIR_SERIES_ID, true);
            window.InputValidation = (input) =>
            {
                // Sets the label colour and the error level handed back to the window; it does not
                // stop the verification.
                validSerial = EnvironmentHandler.GlobalSettings.IsValidSerialNumber(input.Value);
                ErrorLevel errorLevel = new ErrorLevel();
                if (!validSerial)
                    errorLevel = ErrorLevel.Error;
                else
                    errorLevel = ErrorLevel.None;
                InvokeSetTextAndBackColor(_startInfoControlWheelchairSerialNumber.LabelValue, validSerial ? LorvatixColors.Green : LorvatixColors.Red, input.Value.ToString());

                // Verification continues on each validated input, valid or not.
                Verify_Ics3_HandleWheelchairSerialNumber_Continue(form, clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, log, writeSettingsIfRequired);

                return errorLevel;
            };
            window.Show(DialogTypes.GenericDialog, DialogId.HandleWheelchairDialogWithInt);
        }

        /// <summary>
        /// Reads device state 0 and compares its serial number with
        /// WheelchairSystem.Master.SerialNumber. A differing number is passed on as
        /// newSerialNumber, while a match or a null state passes 0. Example: master 1234, read 1234
        /// gives 0 and verification continues; read 5678 gives 5678 and verification stops.
        /// </summary>
        private void Verify_Ics3_Master_HandleSerialNumber(LorvatixDialogResultForm form, bool clearWriteSettings, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, bool log, bool writeSettingsIfRequired)
        {
            ReadState(0, (state) =>
            {
                if (state != null)
                {
                    if (state.SerialNumber != WheelchairSystem.Master.SerialNumber)
                        Verify_Ics3_Master_HandleSerialNumber2(form, clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, state.SerialNumber, log, writeSettingsIfRequired);
                    else
                        Verify_Ics3_Master_HandleSerialNumber2(form, clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, 0, log, writeSettingsIfRequired);
                }
                else
                    Verify_Ics3_Master_HandleSerialNumber2(form, clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, 0, log, writeSettingsIfRequired);
            }, () =>
            {
                // A failed state read ends verification through VerifyWheelchair_Failed with the
                // current form.
                VerifyWheelchair_Failed(form, actionFailed);
            });
        }

        /// <summary>
        /// Verification continues to the firmware read only when newSerialNumber is 0, meaning the
        /// state read matched the master or returned nothing. Any other value marks the serial
        /// label red and ends with actionFailed.
        /// </summary>
        private void Verify_Ics3_Master_HandleSerialNumber2(LorvatixDialogResultForm form, bool clearWriteSettings, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, uint newSerialNumber, bool log, bool writeSettingsIfRequired)
        {
            if (newSerialNumber == 0
                || (newSerialNumber == 0 && WheelchairSystem.Master.SerialNumber == EnvironmentHandler.GlobalSettings.WheelchairSettings.SerialNumber))
                ReadFirmwareRevision((firmwareRevision) =>
                {
                    Verify_Ics3_Master_HandleFirmwareRevision(form, clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, firmwareRevision, log, writeSettingsIfRequired);
                }, () =>
                {
                    VerifyWheelchair_Failed(form, actionFailed);
                });
            else
            {
                InvokeSetTextAndBackColor(_statusInfoControlSerialNumber.LabelValue, LorvatixColors.Red, TranslationKeys.MESSAGES__NO_SERIAL_NUMBER);

                ShowMessage(form, TranslationKeys.COMMUNICATION__NO_SERIAL_NUMBER_RESPONSE, actionFailed);
            }
        }

        #region RnetFirmware

        /// <summary>
        /// Colours the firmware label and always continues with the model revision read. At or
        /// below MinimumFirmwareRevision is red, equal to the configured FirmwareRevision is green,
        /// and any other value is yellow. Example: minimum 10 and configured 12 give red for 10,
        /// yellow for 11, and green for 12.
        /// </summary>
        private void Verify_Ics3_Master_HandleFirmwareRevision(LorvatixDialogResultForm form, bool clearWriteSettings, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, ushort firmwareRevision, bool log, bool writeSettingsIfRequired)
        {
            // The minimum check comes first, so a configured revision at or below the minimum
            // still shows red even on an exact match.
            if (firmwareRevision <= Program.FileHandler.ConfigurationFileIcs3.Type.MinimumFirmwareRevision)
                InvokeSetTextAndBackColor(_statusInfoControlFirmware.LabelValue, LorvatixColors.Red, firmwareRevision.ToString());
            else if (firmwareRevision == Program.FileHandler.ConfigurationFileIcs3.Type.FirmwareRevision)
                InvokeSetTextAndBackColor(_statusInfoControlFirmware.LabelValue, LorvatixColors.Green, firmwareRevision.ToString());
            else
                InvokeSetTextAndBackColor(_statusInfoControlFirmware.LabelValue, LorvatixColors.Yellow, firmwareRevision.ToString());

            ReadModelRevision((modelRevision) =>
            {
                Verify_Ics3_Master_HandleModelRevision(form, clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, modelRevision, log, writeSettingsIfRequired);
            }, () =>
            {
                VerifyWheelchair_Failed(form, actionFailed);
            });
        }

        #endregion

        #region ModelRevision

        /// <summary>
        /// Red or green by exact match with the configured ModelRevision; a mismatch is only shown
        /// and does not stop the chain.
        /// </summary>
        private void Verify_Ics3_Master_HandleModelRevision(LorvatixDialogResultForm form, bool clearWriteSettings, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, ushort modelRevision, bool log, bool writeSettingsIfRequired)
        {
            if (modelRevision != Program.FileHandler.ConfigurationFileIcs3.Type.ModelRevision)
                InvokeSetTextAndBackColor(_statusInfoControlModelRevision.LabelValue, LorvatixColors.Red, modelRevision.ToString());
            else
                InvokeSetTextAndBackColor(_statusInfoControlModelRevision.LabelValue, LorvatixColors.Green, modelRevision.ToString());

            ReadUiRevision((uiRevision) =>
            {
                Verify_Ics3_Master_HandleUiRevision(form, clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, uiRevision, log, writeSettingsIfRequired);
            }, () =>
            {
                VerifyWheelchair_Failed(form, actionFailed);
            });
        }

        #endregion

        #region UiRevision

        /// <summary>
        /// Same pattern for the UI revision: the label shows the match, and the chain always moves
        /// on to the system status read.
        /// </summary>
        private void Verify_Ics3_Master_HandleUiRevision(LorvatixDialogResultForm form, bool clearWriteSettings, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, ushort uiRevision, bool log, bool writeSettingsIfRequired)
        {
            if (uiRevision != Program.FileHandler.ConfigurationFileIcs3.Type.UiRevision)
                InvokeSetTextAndBackColor(_statusInfoControlUiRevision.LabelValue, LorvatixColors.Red, uiRevision.ToString());
            else
                InvokeSetTextAndBackColor(_statusInfoControlUiRevision.LabelValue, LorvatixColors.Green, uiRevision.ToString());

            ReadSystemStatus((status) =>
            {
                Verify_Ics3_Master_HandleSystemStatus(form, clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, status, log, writeSettingsIfRequired);
            }, () =>
            {
                VerifyWheelchair_Failed(form, actionFailed);
            });
        }

        #endregion

        #region SystemStatus

        /// <summary>
        /// Shows the system status and then reads the URIB version. Status 0x10 is shown green as
        /// normal operation. Any other value is cast to SystemStatus and shown yellow with its text
        /// from SystemStatusMessages, or the unknown-status text if it has no entry.
        /// clearWriteSettings is not passed beyond this step.
        /// </summary>
        private void Verify_Ics3_Master_HandleSystemStatus(LorvatixDialogResultForm form, bool clearWriteSettings, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, ushort status, bool log, bool writeSettingsIfRequired)
        {
            if (status == 0x10)
                InvokeSetTextAndBackColor(_generalInformationControlSystemStatusValueLabel, LorvatixColors.Green, TranslationKeys.MESSAGES__SYSTEM_NORMAL_OPERATION);
            else
            {
                SystemStatus errorId = (SystemStatus)status;
                if (Program.EnumHandler.SystemStatusMessages.ContainsKey(errorId))
                    InvokeSetTextAndBackColor(_generalInformationControlSystemStatusValueLabel, LorvatixColors.Yellow, Program.EnumHandler.SystemStatusMessages[errorId]);
                else
                    InvokeSetTextAndBackColor(_generalInformationControlSystemStatusValueLabel, LorvatixColors.Yellow, TranslationKeys.MESSAGES__SYSTEM_STATUS_UNKNOWN);
            }

            ReadUribVersion((version) =>
            {
                Verify_Ics3_Master_HandleUribVersion(form, onlyVerifyMaster, actionSucceeded, actionFailed, version, log, writeSettingsIfRequired);
            }, () =>
            {
                // A failed URIB read does not fail verification; it branches to
                // Verify_Ics3_Master_GetCurrent instead of the brake release check.
                Verify_Ics3_Master_GetCurrent(form, onlyVerifyMaster, actionSucceeded, actionFailed, log, writeSettingsIfRequired);
            });
        }

        #endregion

        #region UribVersion

        /// <summary>
        /// Compares the read URIB version with the configured one by exact double equality. A
        /// mismatch shows both values in red, logs, and ends with actionFailed. A match is shown
        /// with two decimals after a cast to decimal, for example 1.5 as "1.50", and the brake
        /// release is read next.
        /// </summary>
        private void Verify_Ics3_Master_HandleUribVersion(LorvatixDialogResultForm form, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, double version, bool log, bool writeSettingsIfRequired)
        {
            if (version != Program.FileHandler.ConfigurationFileIcs3.Type.UribVersion)
            {
                InvokeSetTextAndBackColor(_generalInformationControlUribVersionValueLabel, LorvatixColors.Red, version + " from " + Program.FileHandler.ConfigurationFileIcs3.Type.UribVersion);
                LogHandler.Log("Incorrect URIB version");
                ShowMessage(form, TranslationKeys.MESSAGES__INCORRECT_URIB_VERSION, actionFailed);
            }
            else
            {
                InvokeSetTextAndBackColor(_generalInformationControlUribVersionValueLabel, LorvatixColors.Green, ((decimal)version).ToString("0.00"));

                ReadBrakeRelease((brakeRelease) =>
                {
                    Verify_Ics3_Master_HandleBrakeRelease(form, onlyVerifyMaster, actionSucceeded, actionFailed, brakeRelease, log, writeSettingsIfRequired);
                }, () =>
                {
                    VerifyWheelchair_Failed(form, actionFailed);
                });
            }
        }

        #endregion

        #region SystemCompatibilityGroup

        /// <summary>
        /// A group accepted by Ics3UpdateHandler hands on to Verify with onlyVerifyMaster and both
        /// actions. Any other group ends with the decal-group message and actionFailed. log and
        /// writeSettingsIfRequired are not used here.
        /// </summary>
        private void Verify_Ics3_Master_HandleSystemCompatibilityGroup(LorvatixDialogResultForm form, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, ushort systemCompatibilityGroup, bool log, bool writeSettingsIfRequired)
        {
            if (Ics3UpdateHandler.IsValidSystemCompatibilityGroup(systemCompatibilityGroup))
                Verify(onlyVerifyMaster, actionSucceeded, actionFailed);
            else
                ShowMessage(form, TranslationKeys.MESSAGES__WRONG_GROUP_FOR_RTI_DECAL, actionFailed);
        }

        #endregion

        #region BrakeRelease

        /// <summary>
        /// A brake release of 0, or one that differs from the configured value, is shown red,
        /// logged, and ends verification with actionFailed. A match is shown green and, unless only
        /// the master is verified, starts the optional-node checks. Display: 255 (byte.MaxValue)
        /// shows as 2.55; any other value is divided by 100 and BrakeReleaseError is added, so 150
        /// shows as 1.50 plus that offset.
        /// </summary>
        private void Verify_Ics3_Master_HandleBrakeRelease(LorvatixDialogResultForm form, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, ushort brakeRelease, bool log, bool writeSettingsIfRequired)
        {
            if (brakeRelease > 0)
            {
                if (brakeRelease != Program.FileHandler.ConfigurationFileIcs3.Type.BrakeRelease)
                {
                    InvokeSetTextAndBackColor(_generalInformationControlBrakeReleaseValueLabel, LorvatixColors.Red, (brakeRelease == byte.MaxValue ? (decimal)2.55 : (decimal)(((decimal)brakeRelease / 100 + Ics3OptionalPagesHandler.BrakeReleaseError))).ToString("0.00"));
                    LogHandler.Log("Incorrect brake release time. Expected {0} but read {1}", EnvironmentHandler.GlobalSettings.WheelchairSettings.BrakeRelease, brakeRelease);

                    ShowMessage(form, TranslationKeys.MESSAGES__INCORRECT_BRAKE_RELEASE_TIME, actionFailed);
                }
                else
                {
                    InvokeSetTextAndBackColor(_generalInformationControlBrakeReleaseValueLabel, LorvatixColors.Green, (brakeRelease == byte.MaxValue ? (decimal)2.55 : (decimal)(((decimal)brakeRelease / 100 + Ics3OptionalPagesHandler.BrakeReleaseError))).ToString("0.00"));

                    // When only the master is verified, the chain stops after the green label.
                    if (!onlyVerifyMaster)
                        Ics3OptionalPagesHandler.IsOptionalNodesConnected(WheelchairSystem.Master,
                                        Program.FileHandler.ConfigurationFileIcs3.Type.HasControlArms, Program.FileHandler.ConfigurationFileIcs3.Type.HasPowerseat,
                                        Program.FileHandler.ConfigurationFileIcs3.Type.JoystickHighResolution, Program.FileHandler.ConfigurationFileIcs3.Type.HasFiftyHertzMode,
                                        (enabled) =>
                                        {
                                            // One enabled flag from the optional-node check
                                            // switches the password, joystick, fifty-hertz,
                                            // control-arm and powerseat controls together.
                                            InvokeSetControlEnabled(_generalInformationControlPassword, enabled);
                                            InvokeSetControlEnabled(_generalInformationControlJoystickHighResolution, enabled);
                                            InvokeSetControlEnabled(_generalInformationControlFiftyHertzMode, enabled);

                                            InvokeSetControlEnabled(_advancedOptionsControlLeftControlArmsX, enabled);
                                            InvokeSetControlEnabled(_advancedOptionsControlRightControlArmsX, enabled);
                                            InvokeSetControlEnabled(_advancedOptionsControlPowerseatAngleType, enabled);
                                            InvokeSetControlEnabled(_advancedOptionsControlPowerseatExtensionType, enabled);

                                            // Logged before the line breaker, voltage, password
                                            // and group checks that follow.
                                            LogHandler.Log("Verification process complete");

                                            Verify_Ics4_ReadMasterLineBreaker((value) =>
                                            {
                                                // The read value is rounded to a whole number before
                                                // comparison. Example: 249.6 becomes 250, which is
                                                // shown as "2.50" and is green if the configured
                                                // MasterLineBreaker is 250.
                                                ushort tweakedValue = (ushort)Math.Round((double)value.Value);

                                                LogHandler.Log("Master line breaker read as {0}", tweakedValue);

                                                // A configured value of 0 always shows the
                                                // node-missing text in red, whatever was read. The
                                                // line breaker result only colours the label and
                                                // never stops the chain.
                                                if (Program.FileHandler.ConfigurationFileIcs3.Type.MasterLineBreaker > 0)
                                                    InvokeSetTextAndBackColor(_statusMasterLineBreakerValueLabel, tweakedValue == Program.FileHandler.ConfigurationFileIcs3.Type.MasterLineBreaker ? LorvatixColors.Green : LorvatixColors.Red, ((decimal)tweakedValue / 100m).ToString("0.00"));
                                                else
                                                    InvokeSetTextAndBackColor(_statusMasterLineBreakerValueLabel, LorvatixColors.Red, TranslationKeys.MESSAGES__NODE_MISSING);

                                                Ics3VehicleBatteryVoltageHandler.GetVehicleBatteryVoltage(WheelchairSystem.Master,
                                                    Program.FileHandler.ConfigurationFileIcs3.Type.HasControlArms, Program.FileHandler.ConfigurationFileIcs3.Type.HasPowerseat,
                                                    (voltage) =>
                                                    {
                                                        // The read voltage must be at least the configured
                                                        // VehicleBatteryVoltage; anything lower ends with a
                                                        // message giving both values.
                                                        if (voltage >= Program.FileHandler.ConfigurationFileIcs3.Type.VehicleBatteryVoltage)
                                                        {
                                                            // RehabilitationInstallationProgram values 2, 3 and
                                                            // 4 finish verification here with actionSucceeded,
                                                            // skipping the password and compatibility group
                                                            // checks.
                                                            if (Program.FileHandler.ConfigurationFileIcs3.Type.RehabilitationInstallationProgram == 2
                                                                    || Program.FileHandler.ConfigurationFileIcs3.Type.RehabilitationInstallationProgram == 3
                                                                    || Program.FileHandler.ConfigurationFileIcs3.Type.RehabilitationInstallationProgram == 4)
                                                                actionSucceeded();
                                                            else
                                                            {
                                                                // For every other program value the password is
                                                                // read. A read of 0 or a failed read goes on to the
                                                                // group check; a non-zero password must equal the
                                                                // configured one.
                                                                Ics3RnetPasswordValueHandler.GetPassword(WheelchairSystem.Master,
                                                                Program.FileHandler.ConfigurationFileIcs3.Type.HasControlArms, Program.FileHandler.ConfigurationFileIcs3.Type.HasPowerseat,
                                                                    (password) =>
                                                                    {
                                                                        if (password > 0)
                                                                        {
                                                                            if (password == Program.FileHandler.ConfigurationFileIcs3.Type.Password)
                                                                                Verify_Ics3_Master_HandleSystemCompatibilityGroup(form, onlyVerifyMaster, actionSucceeded, actionFailed, WheelchairSystem.Master.SystemCompatibilityGroup, log: log, writeSettingsIfRequired: writeSettingsIfRequired);
                                                                            else
                                                                            {
                                                                                // The message is filled with the read password first
                                                                                // and the configured one second.
                                                                                Message message = new Message(TranslationKeys.MESSAGES__RNET_PASSWORD_VALUE_OUT_OF_RANGE);
                                                                                message.Parameters(password, Program.FileHandler.ConfigurationFileIcs3.Type.Password);

                                                                                ShowMessage(form, message.ToString(), actionFailed);
                                                                            }
                                                                        }
                                                                        else
                                                                            Verify_Ics3_Master_HandleSystemCompatibilityGroup(form, onlyVerifyMaster, actionSucceeded, actionFailed, WheelchairSystem.Master.SystemCompatibilityGroup, log: log, writeSettingsIfRequired: writeSettingsIfRequired);
                                                                    },
                                                                    () =>
                                                                    {
                                                                        Verify_Ics3_Master_HandleSystemCompatibilityGroup(form, onlyVerifyMaster, actionSucceeded, actionFailed, WheelchairSystem.Master.SystemCompatibilityGroup, log: log, writeSettingsIfRequired: writeSettingsIfRequired);
                                                                    }, log);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Parameters are the read voltage and the configured
                                                            // minimum, in that order.
                                                            Message message = new Message(TranslationKeys.MESSAGES__VEHICLE_BATTERY_VOLTAGE_OUT_OF_RANGE);
                                                            message.Parameters(voltage, Program.FileHandler.ConfigurationFileIcs3.Type.VehicleBatteryVoltage);

                                                            ShowMessage(form, message.ToString(), actionFailed);
                                                        }
                                                    },
                                                    () =>
                                                    {
                                                        // A failed voltage read does not stop verification;
                                                        // it goes straight to the compatibility group check,
                                                        // bypassing the password.
                                                        Verify_Ics3_Master_HandleSystemCompatibilityGroup(form, onlyVerifyMaster, actionSucceeded, actionFailed, WheelchairSystem.Master.SystemCompatibilityGroup, log: log, writeSettingsIfRequired: writeSettingsIfRequired);
                                                    }, log);
                                            },
                                            () =>
                                            {
                                                // A failed line breaker read likewise skips the
                                                // voltage and password checks and goes straight to
                                                // the compatibility group check.
                                                Verify_Ics3_Master_HandleSystemCompatibilityGroup(form, onlyVerifyMaster, actionSucceeded, actionFailed, WheelchairSystem.Master.SystemCompatibilityGroup, log: log, writeSettingsIfRequired: writeSettingsIfRequired);
                                            });
                                        });
                }
            }
            else
            {
                // A brake release of 0 takes the same red, log and failure path as a mismatch; it
                // is displayed as BrakeReleaseError alone.
                InvokeSetTextAndBackColor(_generalInformationControlBrakeReleaseValueLabel, LorvatixColors.Red, (brakeRelease == byte.MaxValue ? (decimal)2.55 : (decimal)(((decimal)brakeRelease / 100 + Ics3OptionalPagesHandler.BrakeReleaseError))).ToString("0.00"));
                LogHandler.Log("Incorrect brake release time. Expected {0} but read {1}", EnvironmentHandler.GlobalSettings.WheelchairSettings.BrakeRelease, brakeRelease);

                ShowMessage(form, TranslationKeys.MESSAGES__INCORRECT_BRAKE_RELEASE_TIME, actionFailed);
            }
        }

        #endregion

        #endregion

        #endregion
    }
}
