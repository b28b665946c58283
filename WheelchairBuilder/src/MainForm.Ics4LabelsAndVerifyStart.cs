/*
 * Updates ICS4 master firmware and seat-plugin code through a bootloader, uploads plug-and-play
 * data and firmware packages over the configuration link, and starts the system verification
 * chain. For an update, a label click stores the chosen path in shared fields, attaches the two
 * bootloader handlers, opens the bootloader and resets the master module. The auto-baudrate
 * handler then either programs the files on a worker thread or retries the reset. The programming
 * handler moves the progress bar and tears everything down when programming ends. Verification
 * checks its preconditions, connects, and then runs either the ICS3 chain or the ICS4 status read.
 * The ICS3 chain is a series of asynchronous reads: each step starts the next one from its success
 * callback, every failure goes to one shared failure method, and all options are passed down as
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using MiriRio;

namespace WheelchairBuilder
{
    public partial class MainForm : LorvatixMainForm
    {
        /// <summary>
        /// Handles the result of each auto-baudrate attempt. When the baudrate is set and a path is
        /// selected, it programs on a worker thread. When the baudrate is not set, or both paths
        /// are empty, it uses up one of the attempts that the label clicks set to 3. It retries
        /// until the count reaches zero and then gives up. Starting from 3, the first failure
        /// leaves 2 and the second leaves 1, so both reset again; the third failure leaves 0 and
        /// runs the teardown.
        /// </summary>
        private void BootloaderHandler_AutoBaudrateEvent(bool autoBaudrateSet)
        {
            if (autoBaudrateSet == true)
            {
                if (_ics4SelectedProgramFile1.IsNotNullOrEmpty() == true || _ics4SelectedProgramFile2.IsNotNullOrEmpty() == true)
                {
                    // Programming runs on its own named thread, so the event callback returns
                    // without waiting for the conversion or the transfer.
                    var programThread = new Thread(() =>
                    {
                        // A path ending in .hex, in any letter case, is replaced by the path that
                        // ConvertToBinFile returns, so the later check and ProgramBinFiles see the
                        // converted file.
                        if (_ics4SelectedProgramFile1.EndsWith(".hex", StringComparison.InvariantCultureIgnoreCase) == true)
                        {
                            _ics4SelectedProgramFile1 = HexFile.ConvertToBinFile(false, _ics4SelectedProgramFile1);
                        }
                        if (_ics4SelectedProgramFile2.EndsWith(".hex", StringComparison.InvariantCultureIgnoreCase) == true)
                        {
                            _ics4SelectedProgramFile2 = HexFile.ConvertToBinFile(false, _ics4SelectedProgramFile2);
                        }
                        // The paths are checked again after conversion because the fields have
                        // just been overwritten with the conversion results; only a non-empty path
                        // is programmed.
                        if (_ics4SelectedProgramFile1.IsNotNullOrEmpty() == true || _ics4SelectedProgramFile2.IsNotNullOrEmpty() == true)
                        {
                            BootloaderHandler.ProgramBinFiles(false, _ics4SelectedProgramFile1, _ics4SelectedProgramFile2, true);
                        }
                    })
                    {
                        Name = "ProgramBinFile"
                    };
                    programThread.Start();
                }
                else
                {
                    // Reached when the baudrate was set but both paths are empty; this still
                    // counts as a failed attempt.
                    _bootloaderAttempts--;
                    if (_bootloaderAttempts > 0)
                    {
                        // Waits 500 ms and then resets the master with the same arguments the
                        // label clicks use to start the first attempt.
                        Thread.Sleep(500);
                        FtdiHandler.Ics4MasterModuleHandler.Reset(true, true);
                    }
                    else
                    {
                        // Final failure: closes the bootloader and detaches both handlers, so
                        // later bootloader events no longer reach this form. It then resets the
                        // master with its first flag false, where the attempts used true, and
                        // empties both paths so the next update starts clean.
                        BootloaderHandler.Close();
                        BootloaderHandler.AutoBaudrateEvent -= BootloaderHandler_AutoBaudrateEvent;
                        BootloaderHandler.ProgrammingEvent -= BootloaderHandler_ProgrammingEvent;
                        FtdiHandler.Ics4MasterModuleHandler.Reset(false, true);
                        _ics4SelectedProgramFile1 = string.Empty;
                        _ics4SelectedProgramFile2 = string.Empty;
                        LogHandler.Log("Auto baudrate not set");
                        ShowMessage(_ics4UpdateForm, TranslationKeys.MasterModeNotActive);
                    }
                }
            }
            else
            {
                // The baudrate was not set, so this uses the same countdown and retry as the
                // empty-path case above.
                _bootloaderAttempts--;
                if (_bootloaderAttempts > 0)
                {
                    Thread.Sleep(500);
                    FtdiHandler.Ics4MasterModuleHandler.Reset(true, true);
                }
                else
                {
                    BootloaderHandler.Close();
                    BootloaderHandler.AutoBaudrateEvent -= BootloaderHandler_AutoBaudrateEvent;
                    BootloaderHandler.ProgrammingEvent -= BootloaderHandler_ProgrammingEvent;
                    FtdiHandler.Ics4MasterModuleHandler.Reset(false, true);
                    _ics4SelectedProgramFile1 = string.Empty;
                    _ics4SelectedProgramFile2 = string.Empty;
                    LogHandler.Log("Auto baudrate not set");
                    ShowMessage(_ics4UpdateForm, TranslationKeys.MasterModeNotActive);
                }
            }
        }

        /// <summary>
        /// The label clicks set the form's Total to 200, so programming and verification each fill
        /// half of the bar. For example, programming at 100 and verification at 50 shows 150 of
        /// 200.
        /// </summary>
        private void BootloaderHandler_ProgrammingEvent(uint progressErasing, uint progressProgramming, uint progressVerification, bool done)
        {
            if (done == false)
            {
                _ics4UpdateForm.Progress = (int)(progressProgramming + progressVerification);
                // The title switches to the verifying text at the point where programming has
                // reached 100 and verification is still 0.
                if (progressProgramming == 100 && progressVerification == 0)
                {
                    InvokeSetText(_ics4UpdateForm.Title, TranslationKeys.PleaseWaitVerifying);
                }
            }
            else
            {
                // When done, this runs the same teardown as a final auto-baudrate failure,
                // whatever the outcome. Only programming and verification both at 100 close the
                // progress form; any other end shows the error message on it.
                BootloaderHandler.Close();
                BootloaderHandler.AutoBaudrateEvent -= BootloaderHandler_AutoBaudrateEvent;
                BootloaderHandler.ProgrammingEvent -= BootloaderHandler_ProgrammingEvent;
                FtdiHandler.Ics4MasterModuleHandler.Reset(false, true);
                _ics4SelectedProgramFile1 = string.Empty;
                _ics4SelectedProgramFile2 = string.Empty;
                if (progressProgramming == 100 && progressVerification == 100)
                {
                    InvokeCloseAndDispose(_ics4UpdateForm);
                }
                else
                {
                    ShowMessage(_ics4UpdateForm, TranslationKeys.MasterModeNotActive);
                }
            }
        }

        /// <summary>
        /// Does anything only while connected to an ICS4 whose master reports a serial number. It
        /// resolves the master firmware path from the ICS4 configuration, asks the user to confirm
        /// it, and then arms the bootloader once the progress form is shown.
        /// </summary>
        private void Ics4_FirmwareVersion_labelClick()
        {
            LogHandler.LogNewSection("FirmwareVersion");
            if (ConnectionHandler.ConnectedToIcs4 == true && FtdiHandler.Ics4MasterModuleHandler.SerialNumber.IsNotNullOrEmpty() == true)
            {
                // GetFirmwarePath returns a pair whose Key is used as the file path; an empty Key
                // leads to the could-not-find-file message.
                var mainFile = GetFirmwarePath(Program.FileHandler.ConfigurationFileIcs4.Wheelchair.Master.FirmwareFile, Program.FileHandler.ConfigurationFileIcs4.Wheelchair.Master.Firmware, Program.FileHandler.ConfigurationFileIcs4.Wheelchair.Master.Firmware);
                if (mainFile.Key.IsNotNullOrEmpty() == true)
                {
                    if (ShowQuestion(string.Format("MasterMain: {0}", mainFile.Key)) == true)
                    {
                        // The form is kept in _ics4UpdateForm because both bootloader handlers
                        // later update it, show messages on it and close it.
                        _ics4UpdateForm = new LorvatixProgressForm(this, false, TranslationKeys.Ics4SoftwareUpdate, false, TranslationKeys.Abort);
                        ExecuteActionWhenFormIsShown(_ics4UpdateForm, () =>
                        {
                            _ics4UpdateForm.Total = 200;

                            // Only the first slot is used here. The second is emptied so that a
                            // path left over from an earlier run is not programmed as well.
                            _ics4SelectedProgramFile1 = mainFile.Key;
                            _ics4SelectedProgramFile2 = string.Empty;

                            // Each handler is removed before it is added, so repeated clicks never
                            // attach it twice. Both handlers are attached before Open and the
                            // reset, and the attempt count is set before the reset, so the first
                            // auto-baudrate result already finds the handlers and a count of 3.
                            BootloaderHandler.AutoBaudrateEvent -= BootloaderHandler_AutoBaudrateEvent;
                            BootloaderHandler.AutoBaudrateEvent += BootloaderHandler_AutoBaudrateEvent;
                            BootloaderHandler.ProgrammingEvent -= BootloaderHandler_ProgrammingEvent;
                            BootloaderHandler.ProgrammingEvent += BootloaderHandler_ProgrammingEvent;
                            BootloaderHandler.Open();
                            _bootloaderAttempts = 3;
                            FtdiHandler.Ics4MasterModuleHandler.Reset(true, true);
                        });
                    }
                }
                else
                {
                    ShowMessage(TranslationKeys.CouldNotFindFile);
                }
            }
        }

        /// <summary>
        /// Follows the same flow as the firmware label, but uses the seat-plugin file named in the
        /// master section of the ICS4 configuration.
        /// </summary>
        private void Ics4_SeatPluginVersion_labelClick()
        {
            LogHandler.LogNewSection("SeatPluginVersion");
            if (ConnectionHandler.ConnectedToIcs4 == true && FtdiHandler.Ics4MasterModuleHandler.SerialNumber.IsNotNullOrEmpty() == true)
            {
                var seatPluginFile = GetFirmwarePath(Program.FileHandler.ConfigurationFileIcs4.Wheelchair.Master.SeatPluginFile, Program.FileHandler.ConfigurationFileIcs4.Wheelchair.Master.SeatPlugin, Program.FileHandler.ConfigurationFileIcs4.Wheelchair.Master.SeatPlugin);
                if (seatPluginFile.Key.IsNotNullOrEmpty() == true)
                {
                    if (ShowQuestion(string.Format("SeatPlugin: {0}", seatPluginFile.Key)) == true)
                    {
                        _ics4UpdateForm = new LorvatixProgressForm(this, false, TranslationKeys.Ics4SoftwareUpdate, false, TranslationKeys.Abort);
                        ExecuteActionWhenFormIsShown(_ics4UpdateForm, () =>
                        {
                            _ics4UpdateForm.Total = 200;

                            _ics4SelectedProgramFile1 = seatPluginFile.Key;
                            _ics4SelectedProgramFile2 = string.Empty;

                            BootloaderHandler.AutoBaudrateEvent -= BootloaderHandler_AutoBaudrateEvent;
                            BootloaderHandler.AutoBaudrateEvent += BootloaderHandler_AutoBaudrateEvent;
                            BootloaderHandler.ProgrammingEvent -= BootloaderHandler_ProgrammingEvent;
                            BootloaderHandler.ProgrammingEvent += BootloaderHandler_ProgrammingEvent;
                            BootloaderHandler.Open();
                            _bootloaderAttempts = 3;
                            FtdiHandler.Ics4MasterModuleHandler.Reset(true, true);
                        });
                    }
                }
                else
                {
                    ShowMessage(TranslationKeys.CouldNotFindFile);
                }
            }
        }

        /// <summary>
        /// Once the dialog is shown, switches the wheelchair into configuration mode and then
        /// writes the output of ConvertPnp as the FileMaster file. On success it resets the master
        /// and reports completion. Failure to enter configuration mode and failure to write both
        /// show the communication error.
        /// </summary>
        private void Ics4_PlugAndPlayFile_LabelClick()
        {
            LogHandler.LogNewSection("PlugAndPlayFile");
            var form = new LorvatixDialogResultForm(this, false, TranslationKeys.UploadingNewSystemDataToTheWheelchair, TranslationKeys.NoEmergency, TranslationKeys.NoEmergency, false, TranslationKeys.Abort);
            ExecuteActionWhenFormIsShown(form, () =>
            {
                ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(true, modeChanged =>
                {
                    ConnectionHandler.RnetFtdiHandler.WriteFile(RnetFtdiHandler.IcsFiles.FileMaster, Program.FileHandler.ConfigurationFileIcs4.ConvertPnp(), () =>
                    {
                        FtdiHandler.Ics4MasterModuleHandler.Reset(false, true);
                        ShowMessage(form, TranslationKeys.TransferringCompletedNotification);
                    }, () =>
                    {
                        ShowMessage(form, TranslationKeys.CouldNotOpenWheelchairCommunication);
                    });
                }, () =>
                {
                    ShowMessage(form, TranslationKeys.CouldNotOpenWheelchairCommunication);
                });
            });
        }

        /// <summary>
        /// The user picks files from the firmware directory through a hex filter. Nothing happens
        /// if the selection is empty.
        /// </summary>
        private void Ics4_FirmwareFile_labelClick()
        {
            LogHandler.LogNewSection("FirmwareFile");
            var files = OpenFileDialog(TranslationKeys.SelectTheCalibrationFile, EnvironmentHandler.FirmwareDirectory, string.Format("{0}|{1}", TranslationKeys.FilterHex, Filters.Hex), true);
            if (files.IsNotNullOrEmpty() == true)
            {
                var form = new LorvatixDialogResultForm(this, false, TranslationKeys.UploadingAFirmwareFileToTheWheelchair, TranslationKeys.NoEmergency, TranslationKeys.NoEmergency, false, TranslationKeys.Abort);
                ExecuteActionWhenFormIsShown(form, () =>
                {
                    // The files are bundled into a package and the package is turned into TLV
                    // data. A null result at either stage shows a plain-text error and stops
                    // before any communication. Otherwise the TLV data is written as the
                    // FileMasterLower file after entering configuration mode.
                    var firmwarePackage = FirmwarePackage.CreatePackage(files);
                    if (firmwarePackage != null)
                    {
                        var tlv = FirmwarePackage.ConvertPackageToTlv(firmwarePackage);
                        if (tlv != null)
                        {
                            ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(true, modeChanged =>
                            {
                                ConnectionHandler.RnetFtdiHandler.WriteFile(RnetFtdiHandler.IcsFiles.FileMasterLower, tlv, () =>
                                {
                                    FtdiHandler.Ics4MasterModuleHandler.Reset(false, true);
                                    ShowMessage(form, TranslationKeys.TransferringCompletedNotification);
                                }, () =>
                                {
                                    ShowMessage(form, TranslationKeys.CouldNotOpenWheelchairCommunication);
                                });
                            }, () =>
                            {
                                ShowMessage(form, TranslationKeys.CouldNotOpenWheelchairCommunication);
                            });
                        }
                        else
                        {
                            ShowMessage(form, "Could not create the tlv");
                        }
                    }
                    else
                    {
                        ShowMessage(form, "Could not create the package");
                    }
                });
            }
        }

        /// <summary>
        /// Returns early through actionFailed when neither an ICS3 nor an ICS4 configuration is
        /// loaded, when the user does not agree to stop live reading, or when VerifyConnection
        /// fails. Otherwise, on the shown dialog it clears the status info and, if
        /// clearWriteSettings is set, unchecks the write-settings box. It then connects to the port
        /// and continues.
        /// </summary>
        private void Verify_ButtonClick(bool clearWriteSettings, bool onlyVerifyMaster = false, Action actionSucceeded = null, Action actionFailed = null, bool log = true, bool writeSettingsIfRequired = false)
        {
            LogHandler.LogNewSection("VerifySystem");
            if (Program.FileHandler.ConfigurationFileIcs3 == null && Program.FileHandler.ConfigurationFileIcs4 == null)
            {
                LogHandler.Log("No config file loaded");
                actionFailed.Execute();
                return;
            }
            if (AskForReadLiveValuesStop() == false)
            {
                actionFailed.Execute();
                return;
            }
            if (VerifyConnection() == false)
            {
                actionFailed.Execute();
                return;
            }
            var form = new LorvatixDialogResultForm(this, false, TranslationKeys.VerifyingTheSystem, TranslationKeys.NoEmergency, TranslationKeys.NoEmergency, false, TranslationKeys.Abort);
            ExecuteActionWhenFormIsShown(form, () =>
            {
                Status_ClearInfo();
                if (clearWriteSettings == true)
                {
                    InvokeSetChecked(_statusCheckBoxWriteSettings, false);
                }

                // The first callback handles a failed connection and ignores its message. The
                // second runs once connected; an ICS3 configuration takes precedence if both are
                // loaded, and only that chain receives the verify options.
                ConnectToPortAndExecuteAction(message =>
                {
                    VerifyWheelchair_Failed(form, actionFailed);
                }, () =>
                {
                    if (Program.FileHandler.ConfigurationFileIcs3 != null)
                    {
                        Verify_Ics3_EnterConfigurationMode(form, clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, log, writeSettingsIfRequired);
                    }
                    else
                    {
                        Verify_Ics4_ReadStatusInfo(form, actionSucceeded, actionFailed);
                    }
                }, true);
            });
        }

        /// <summary>
        /// The single failure target for every step of the chain: clears the status info, then
        /// shows the communication error on the form, with actionFailed passed on to ShowMessage.
        /// </summary>
        private void VerifyWheelchair_Failed(LorvatixDialogResultForm form, Action actionFailed)
        {
            Status_ClearInfo();
            ShowMessage(form, TranslationKeys.CouldNotOpenWheelchairCommunication, actionFailed);
        }

        /// <summary>
        /// Entering configuration mode is the first step of the ICS3 chain; every later read runs
        /// from the previous step's success callback.
        /// </summary>
        private void Verify_Ics3_EnterConfigurationMode(LorvatixDialogResultForm form, bool clearWriteSettings, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, bool log, bool writeSettingsIfRequired)
        {
            ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(true,
                modeChanged => Verify_Ics3_HandleEnterConfigurationMode(form, clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, log, writeSettingsIfRequired),
                () => VerifyWheelchair_Failed(form, actionFailed));
        }

        /// <summary>
        /// Reads the wheelchair serial number, a string that is separate from the master's numeric
        /// serial read later in the chain.
        /// </summary>
        private void Verify_Ics3_HandleEnterConfigurationMode(LorvatixDialogResultForm form, bool clearWriteSettings, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, bool log, bool writeSettingsIfRequired)
        {
            ConnectionHandler.RnetCommunicationHandler.ReadWheelchairSerialNumber(serial =>
                Verify_Ics3_HandleWheelchairSerialNumber(form, clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, log, writeSettingsIfRequired, serial),
                () => VerifyWheelchair_Failed(form, actionFailed));
        }

        /// <summary>
        /// A serial is valid only if it parses as a long and passes IsValidSerialNumber; for
        /// example, "abc" fails the parse and is shown in red. An invalid serial never stops
        /// verification: every branch below eventually calls the _Continue step.
        /// </summary>
        private void Verify_Ics3_HandleWheelchairSerialNumber(LorvatixDialogResultForm form, bool clearWriteSettings, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, bool log, bool writeSettingsIfRequired, string serialNumber)
        {
            var validSerial = long.TryParse(serialNumber, out var serial) == true &&
                EnvironmentHandler.GlobalSettings.IsValidSerialNumber(serial) == true;
            InvokeSetTextBackColorAndIsEnabled(_startInfoControlWheelchairSerialNumber.LabelValue, validSerial == true ? LorvatixColors.Green : LorvatixColors.Red, true, serialNumber);
            if (validSerial == true)
            {
                Verify_Ics3_HandleWheelchairSerialNumber_Continue(form, clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, log, writeSettingsIfRequired);
            }
            else
            {
                // A positive Program.ProvidedSerialNumber is written without asking and shown in
                // green; the return skips the dialog.
                if (Program.ProvidedSerialNumber > 0)
                {
                    ConnectionHandler.RnetCommunicationHandler.WriteWheelchairSerialNumber(Program.ProvidedSerialNumber.ToString(), () =>
                    {
                        InvokeSetTextAndBackColor(_startInfoControlWheelchairSerialNumber.LabelValue, LorvatixColors.Green, Program.ProvidedSerialNumber.ToString());
                        Verify_Ics3_HandleWheelchairSerialNumber_Continue(form, clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, log, writeSettingsIfRequired);
                    });
                    return;
                }

                var input = new DialogResults.Generic<long>(0);
                var result = InvokeShowDialog(new LorvatixWheelchairSerialNumberForm(this, input, EnvironmentHandler.RunningOnDevelopmentPc || EnvironmentHandler.RunningOnCoDevelopmentPc));
                if (result == DialogResult.OK)
                {
                    ConnectionHandler.RnetCommunicationHandler.WriteWheelchairSerialNumber(input.Value.ToString(), () =>
                    {
                        // The entered value is checked again after writing, so an entry that fails
                        // IsValidSerialNumber is still written and shown in red.
                        validSerial = EnvironmentHandler.GlobalSettings.IsValidSerialNumber(input.Value);
                        InvokeSetTextAndBackColor(_startInfoControlWheelchairSerialNumber.LabelValue, validSerial == true ? LorvatixColors.Green : LorvatixColors.Red, input.Value.ToString());
                        Verify_Ics3_HandleWheelchairSerialNumber_Continue(form, clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, log, writeSettingsIfRequired);
                    });
                }
                else
                {
                    // A cancelled dialog continues with the serial label left red.
                    Verify_Ics3_HandleWheelchairSerialNumber_Continue(form, clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, log, writeSettingsIfRequired);
                }
            }
        }

        /// <summary>
        /// All the serial-number outcomes meet here and resume the chain by reading the seating
        /// type.
        /// </summary>
        private void Verify_Ics3_HandleWheelchairSerialNumber_Continue(LorvatixDialogResultForm form, bool clearWriteSettings, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, bool log, bool writeSettingsIfRequired)
        {
            ConnectionHandler.RnetCommunicationHandler.ReadSeatingType(
                seatingType => Verify_Ics3_Master_HandleSeatingType(form, clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, seatingType, log, writeSettingsIfRequired),
                () => VerifyWheelchair_Failed(form, actionFailed));
        }

        /// <summary>
        /// Stores the seat type in WheelchairSystem.Master and shows its name. If it differs from
        /// the ICS3 configuration, the label turns red and the write-settings box is checked; the
        /// chain still carries on.
        /// </summary>
        private void Verify_Ics3_Master_HandleSeatingType(LorvatixDialogResultForm form, bool clearWriteSettings, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, ushort seatingType, bool log, bool writeSettingsIfRequired)
        {
            WheelchairSystem.Master.SeatType = seatingType;
            InvokeSetText(_statusInfoControlSeatType.LabelValue, EnvironmentHandler.GlobalSettings.GetSeatName(seatingType));
            if (Program.FileHandler.ConfigurationFileIcs3.Type.SeatType != seatingType)
            {
                InvokeSetTextAndBackColor(_statusInfoControlSeatType.LabelValue, LorvatixColors.Red, EnvironmentHandler.GlobalSettings.GetSeatName(seatingType));
                InvokeSetChecked(_statusCheckBoxWriteSettings, true);
            }

            ConnectionHandler.RnetCommunicationHandler.ReadChassisType(
                chassisType => Verify_Ics3_Master_HandleChassisType(form, clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, chassisType, log, writeSettingsIfRequired),
                () => VerifyWheelchair_Failed(form, actionFailed));
        }

        /// <summary>
        /// Works like the seat-type check: stores and shows the chassis type, and on a mismatch
        /// with the configuration marks the label red and checks the write-settings box.
        /// </summary>
        private void Verify_Ics3_Master_HandleChassisType(LorvatixDialogResultForm form, bool clearWriteSettings, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, ushort chassisType, bool log, bool writeSettingsIfRequired)
        {
            WheelchairSystem.Master.ChassisType = chassisType;
            InvokeSetText(_statusInfoControlChassisType.LabelValue, EnvironmentHandler.GlobalSettings.GetChassisName(chassisType));
            if (Program.FileHandler.ConfigurationFileIcs3.Type.ChassisType != chassisType)
            {
                InvokeSetBackColor(_statusInfoControlChassisType.LabelValue, LorvatixColors.Red);
                InvokeSetChecked(_statusCheckBoxWriteSettings, true);
            }

            ConnectionHandler.RnetCommunicationHandler.ReadNodeType(16,
                nodeType => Verify_Ics3_Master_HandleNodeType(form, clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, nodeType, log, writeSettingsIfRequired),
                () => VerifyWheelchair_Failed(form, actionFailed));
        }

        /// <summary>
        /// Node type 10 or 14 sets Extended, and only 14 also sets TiArmNode. So 14 gives both
        /// true, 10 gives Extended only, and any other value gives neither. NodeTypeId keeps the
        /// raw value.
        /// </summary>
        private void Verify_Ics3_Master_HandleNodeType(LorvatixDialogResultForm form, bool clearWriteSettings, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, ushort nodeType, bool log, bool writeSettingsIfRequired)
        {
            WheelchairSystem.Master.Extended = nodeType == 10 || nodeType == 14;
            WheelchairSystem.Master.TiArmNode = nodeType == 14;
            WheelchairSystem.Master.NodeTypeId = nodeType;

            ConnectionHandler.RnetCommunicationHandler.ReadSerialNumber(
                serialNumber => Verify_Ics3_Master_HandleSerialNumber(form, clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, serialNumber, log, writeSettingsIfRequired),
                () => VerifyWheelchair_Failed(form, actionFailed));
        }

        /// <summary>
        /// A master serial of 0 is shown in red and the user is asked for a number. On OK, the
        /// entered number is written and then passed on; a failed write ends the chain through the
        /// failure handler. On cancel, or with a non-zero serial, the chain continues with the
        /// value as read.
        /// </summary>
        private void Verify_Ics3_Master_HandleSerialNumber(LorvatixDialogResultForm form, bool clearWriteSettings, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, uint serialNumber, bool log, bool writeSettingsIfRequired)
        {
            if (serialNumber == 0)
            {
                InvokeSetTextAndBackColor(_statusInfoControlSerialNumber.LabelValue, LorvatixColors.Red, serialNumber.ToString());
                var input = new DialogResults.Generic<long>(0);
                var dialogResult = InvokeShowDialog(new LorvatixNumericInputForm(this, new List<string> { TranslationKeys.Labels_SerialNumber.Translate(), TranslationKeys.Manual.Translate() }, input, EnvironmentHandler.RunningOnDevelopmentPc));
                if (dialogResult == DialogResult.OK)
                {
                    var newSerialNumber = (uint)input.Value;
                    ConnectionHandler.RnetCommunicationHandler.WriteSerialNumber(newSerialNumber, () =>
                    {
                        Verify_Ics3_Master_HandleSerialNumber2(form, clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, newSerialNumber, log, writeSettingsIfRequired);
                    }, () =>
                    {
                        VerifyWheelchair_Failed(form, actionFailed);
                    });
                }
                else
                {
                    Verify_Ics3_Master_HandleSerialNumber2(form, clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, serialNumber, log, writeSettingsIfRequired);
                }
            }
            else
            {
                Verify_Ics3_Master_HandleSerialNumber2(form, clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, serialNumber, log, writeSettingsIfRequired);
            }
        }

        /// <summary>
        /// Stores the serial. The label keeps the normal colour when the serial is above 0 and
        /// stays red when it is still 0, which only happens after a cancelled dialog. The chain
        /// then reads the firmware revision.
        /// </summary>
        private void Verify_Ics3_Master_HandleSerialNumber2(LorvatixDialogResultForm form, bool clearWriteSettings, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, uint serialNumber, bool log, bool writeSettingsIfRequired)
        {
            WheelchairSystem.Master.SerialNumber = serialNumber;
            InvokeSetTextAndBackColor(_statusInfoControlSerialNumber.LabelValue, serialNumber > 0 ? LorvatixColors.DefaultBackColor : LorvatixColors.Red, serialNumber.ToString());
            ConnectionHandler.RnetCommunicationHandler.ReadFirmwareRevision(
                firmwareRevision => Verify_Ics3_Master_HandleFirmwareRevision(form, clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, firmwareRevision, log, writeSettingsIfRequired),
                () => VerifyWheelchair_Failed(form, actionFailed));
        }
    }
}
