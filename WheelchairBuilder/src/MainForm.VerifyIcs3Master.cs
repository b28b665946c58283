/*
 * Verifies the connected master module through a chain of asynchronous reads: firmware revision,
 * model revision, UI revision, system status, then URIB version (skipped for Pilot Plus), current,
 * voltage, charge sense, brake release, inhibit out, light status and settings-downloaded. Each
 * handler stores its value in WheelchairSystem.Master, updates one or more status labels, and
 * starts the next read, passing its arguments on. A parameter definition that is not valid, or a
 * read that fails, ends the chain through VerifyWheelchair_Failed; the one exception is the URIB
 * version read, whose failure still continues. The fields _systemRestartNeededCounter and
 * _systemRestartNeededFailed carry restart-retry state across reruns of Verify_ButtonClick. The
 * chain ends by leaving configuration mode and calling Verify_Ics3_Succeeded, or by handing over
 * to the actuator reads.
 */
using MiriRio;
using System;
using System.Collections.Generic;

namespace WheelchairBuilder
{
    public partial class MainForm : LorvatixMainForm
    {
        #region Verify Ics3

        /// <summary>
        /// First step of the chain, called with the master's firmware revision. It judges that
        /// revision against the ICS3 configuration file and looks for a newer firmware file. Then
        /// it colours the firmware label and requests the model revision.
        /// </summary>
        private void Verify_Ics3_Master_HandleFirmwareRevision(LorvatixDialogResultForm form, bool clearWriteSettings, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, ushort firmwareRevision, bool log, bool writeSettingsIfRequired)
        {
            WheelchairSystem.Master.FirmwareRevision = firmwareRevision;
            // The second argument is true only when the update option is
            // UpdateOrDowngradeToRequired. ValidFirmware decides how that changes the check.
            WheelchairSystem.Master.FirmwareRevisionOk = Program.FileHandler.ConfigurationFileIcs3.ValidFirmware(firmwareRevision, Program.PublicSettings.MasterUpdateOption == UpdateOptions.UpdateOrDowngradeToRequired);
            // Cleared on every verification so that a value from an earlier run cannot remain. It
            // becomes true again only if a firmware path is found below.
            WheelchairSystem.Master.FirmwareUpdateAvailable = false;

            // The code treats function 0, node 1 as the master's entry in the wheelchair
            // definition. If either lookup returns null, the master's file names are left as they
            // were, no update is flagged, and the chain still continues.
            var function = Program.FileHandler.ConfigurationFileIcs3.WheelchairDefinition.GetFunction(0);
            if (function != null)
            {
                var node = function.GetNode(1);
                if (node != null)
                {
                    // Check so that NodeTypeId is correct...
                    if (WheelchairSystem.Master.NodeTypeId != node.NodeTypeId)
                    {
                        // When the definition's node type differs from the connected master's, the
                        // in-memory definition entry is rewritten with that node type's default
                        // firmware file and revision. The file names copied below then match the
                        // actual hardware.
                        var nodeType = EnvironmentHandler.GlobalSettings.GetNodeType(WheelchairSystem.Master.NodeTypeId);
                        node.FirmwareFileName = nodeType.DefaultFirmwareFileName;
                        node.FirmwareRevision = (int) nodeType.DefaultFirmwareRevision;
                        node.NodeTypeId = WheelchairSystem.Master.NodeTypeId;
                    }

                    WheelchairSystem.Master.FirmwareFileName = node.FirmwareFileName;
                    WheelchairSystem.Master.ModelFileName = node.ModelFileName;
                    WheelchairSystem.Master.UiFileName = node.UiFileName;

                    // Passes the current revision plus one as the comparison revision. For
                    // example, a master reporting 12 passes 13. The sum is an int, so a ushort
                    // revision of 65535 becomes 65536 rather than wrapping to 0.
                    var firmwarePath = GetFirmwarePath(node.FirmwareFileName, node.FirmwareRevision, WheelchairSystem.Master.FirmwareRevision + 1, true); // + 1 for comparison

                    // A non-empty Key means a firmware file was found. Even then, an update is
                    // offered only if the definition type's firmware revision is at least
                    // WheelchairSystem.OldVersion.
                    if (firmwarePath.Key.IsNotNullOrEmpty())
                    {
                        WheelchairSystem.Master.FirmwareUpdateAvailable =
                            Program.FileHandler.ConfigurationFileIcs3.Type.FirmwareRevision >= WheelchairSystem.OldVersion;
                    }
                }
            }

            // The label is red when the revision is not valid. Otherwise it is light green when an
            // update is available and green when none is.
            InvokeSetTextAndBackColor(_statusInfoControlFirmware.LabelValue, WheelchairSystem.Master.FirmwareRevisionOk ? (WheelchairSystem.Master.FirmwareUpdateAvailable ? LorvatixColors.LightGreen : LorvatixColors.Green) : LorvatixColors.Red, firmwareRevision.ToString());

            // Invalid firmware ticks the write-settings box. Nothing in this chain unticks it.
            if (!WheelchairSystem.Master.FirmwareRevisionOk)
            {
                InvokeSetChecked(_statusCheckBoxWriteSettings, true);
            }

            // Every argument is forwarded unchanged to the model revision step. A failed read ends
            // the verification through VerifyWheelchair_Failed.
            ConnectionHandler.RnetCommunicationHandler.ReadModelRevision(modelRevision => { Verify_Ics3_Master_HandleModelRevision(form, clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, modelRevision, log, writeSettingsIfRequired); }, () => { VerifyWheelchair_Failed(form, actionFailed); });
        }

        /// <summary>
        /// The model revision counts as OK only on exact equality with the configuration type's
        /// ModelRevision. Then the UI revision is requested.
        /// </summary>
        private void Verify_Ics3_Master_HandleModelRevision(LorvatixDialogResultForm form, bool clearWriteSettings, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, ushort modelRevision, bool log, bool writeSettingsIfRequired)
        {
            WheelchairSystem.Master.ModelRevision = modelRevision;
            WheelchairSystem.Master.ModelRevisionOk = Program.FileHandler.ConfigurationFileIcs3.Type.ModelRevision == modelRevision;
            InvokeSetTextAndBackColor(_statusInfoControlModelRevision.LabelValue, WheelchairSystem.Master.ModelRevisionOk ? LorvatixColors.Green : LorvatixColors.Red, modelRevision.ToString());

            ConnectionHandler.RnetCommunicationHandler.ReadUiRevision(uiRevision => { Verify_Ics3_Master_HandleUiRevision(form, clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, uiRevision, log, writeSettingsIfRequired); }, () => { VerifyWheelchair_Failed(form, actionFailed); });
        }

        /// <summary>
        /// The UI revision is checked by exact equality, like the model revision. Then the system
        /// status parameter is read.
        /// </summary>
        private void Verify_Ics3_Master_HandleUiRevision(LorvatixDialogResultForm form, bool clearWriteSettings, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, ushort uiRevision, bool log, bool writeSettingsIfRequired)
        {
            WheelchairSystem.Master.UiRevision = uiRevision;
            WheelchairSystem.Master.UiRevisionOk = Program.FileHandler.ConfigurationFileIcs3.Type.UiRevision == uiRevision;
            InvokeSetTextAndBackColor(_statusInfoControlUiRevision.LabelValue, WheelchairSystem.Master.UiRevisionOk ? LorvatixColors.Green : LorvatixColors.Red, uiRevision.ToString());
            
            // The parameter's Id comes from global settings. When that definition is not valid, no
            // read is sent: the system status label shows Failed and the chain stops.
            var systemStatus = EnvironmentHandler.GlobalSettings.GetParameterSystemStatus();

            if (!systemStatus.IsValid)
            {
                InvokeSetTextAndBackColor(_statusInfoControlSystemStatus.LabelValue, LorvatixColors.Red, TranslationKeys.Labels_Failed);
                VerifyWheelchair_Failed(form, actionFailed);
                return;
            }

            // The parameter Id is narrowed to a byte for the read, so only its low eight bits
            // reach the request.
            ConnectionHandler.RnetCommunicationHandler.ReadParameter2BytesAsInt(SystemId.Master, (byte)systemStatus.Id, status => { Verify_Ics3_Master_HandleSystemStatus(form, clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, status, log, writeSettingsIfRequired); }, () => { VerifyWheelchair_Failed(form, actionFailed); });
        }

        /// <summary>
        /// Handles the system status word. A URIB restart request stops here. A general restart
        /// request triggers up to two automatic resets. Otherwise the URIB label is set and the
        /// chain moves on to the URIB version, or straight to the current for Pilot Plus.
        /// </summary>
        private void Verify_Ics3_Master_HandleSystemStatus(LorvatixDialogResultForm form, bool clearWriteSettings, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, ushort status, bool log, bool writeSettingsIfRequired)
        {
            WheelchairSystem.Master.SystemStatus = status;
            // Cleared on each status read. It is set only when the automatic restart retries are
            // used up during this call.
            _systemRestartNeededFailed = false;

            // A URIB restart cannot be done automatically. The user is told to restart, and the
            // verification ends here. Only when a definition file was provided and the user
            // answers the continue question does verification start again from Verify_ButtonClick.
            if (WheelchairSystem.Master.UribRestartNeeded)
            {
                // The retry counter is cleared so that, after a manual URIB restart, a later
                // general restart request gets its full two retries.
                _systemRestartNeededCounter = 0;

                InvokeSetTextAndBackColor(_statusInfoControlUribFirmware.LabelValue, LorvatixColors.Red, TranslationKeys.Labels_Updated);
                InvokeSetTextAndBackColor(_statusInfoControlSystemStatus.LabelValue, LorvatixColors.Red, TranslationKeys.Labels_RestartRequired);

                LogHandler.Log("URIB restart required");
                Console.WriteLine(@"URIB restart required");
                ShowMessage(form, new List<string> { TranslationKeys.RestartURIBSystem.Translate(), TranslationKeys.RestartURIBSystem2.Translate() });
                if (Program.DefFileProvided && ShowQuestion(TranslationKeys.ContinueQuestion))
                {
                    Verify_ButtonClick(clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, log, writeSettingsIfRequired);
                }
                return;
            }
            // Automatic restart retry. The counter starts at 0. The first and second requests
            // reset the system and rerun Verify_ButtonClick, taking the counter to 1 and then 2.
            // On a third request the counter is 2, so _systemRestartNeededFailed is set and the
            // chain continues with the label left at Updated.
            if (WheelchairSystem.Master.SystemNeedRestart)
            {
                InvokeSetTextAndBackColor(_statusInfoControlSystemStatus.LabelValue, LorvatixColors.Red, TranslationKeys.Labels_Updated);

                if (_systemRestartNeededCounter < 2)
                {
                    _systemRestartNeededCounter++;

                    // The dialog is closed before Reset because the rerun of Verify_ButtonClick
                    // works through its own path.
                    InvokeCloseAndDispose(form);
                    Reset(false, true, () => { Verify_ButtonClick(clearWriteSettings, onlyVerifyMaster, actionSucceeded, actionFailed, log, writeSettingsIfRequired); });
                    return;
                }
                _systemRestartNeededFailed = true;
            }

            // The counter is reset once no restart is needed or the retries are used up, so a
            // later restart request starts again from zero.
            _systemRestartNeededCounter = 0;

            // The URIB label shows P+ for a Pilot Plus system and Ok when SystemUribOk is set.
            // Otherwise it shows Failed, and the raw status is logged for diagnosis.
            if (WheelchairSystem.Master.SystemPilotPlus)
            {
                InvokeSetTextAndBackColor(_statusInfoControlUribFirmware.LabelValue, LorvatixColors.Green, "P+");
            }
            else if (WheelchairSystem.Master.SystemUribOk)
            {
                InvokeSetTextAndBackColor(_statusInfoControlUribFirmware.LabelValue, LorvatixColors.Green, TranslationKeys.Ok);
            }
            else
            {
                LogHandler.Log("System status: {0}", status);
                InvokeSetTextAndBackColor(_statusInfoControlUribFirmware.LabelValue, LorvatixColors.Red, TranslationKeys.Labels_Failed);
            }

            // When the retries were used up, the Updated text set above is kept. Otherwise the
            // label shows Ok only if firmware, model and UI revisions are all OK, and
            // RestartNeeded if any of them is not.
            if (!_systemRestartNeededFailed)
            {
                var systemRestartReady = WheelchairSystem.Master.FirmwareRevisionOk && WheelchairSystem.Master.ModelRevisionOk && WheelchairSystem.Master.UiRevisionOk;
                InvokeSetTextAndBackColor(_statusInfoControlSystemStatus.LabelValue, systemRestartReady ? LorvatixColors.Green : LorvatixColors.Red, systemRestartReady ? TranslationKeys.Ok : TranslationKeys.RestartNeeded);
            }

            // A Pilot Plus system has no URIB version to read, so it goes straight to the current
            // reading.
            if (WheelchairSystem.Master.SystemPilotPlus)
            {
                Verify_Ics3_Master_GetCurrent(form, onlyVerifyMaster, actionSucceeded, actionFailed, log, writeSettingsIfRequired);
                return;
            }

            var uribVersion = EnvironmentHandler.GlobalSettings.GetParameterUribVersion();

            if (!uribVersion.IsValid)
            {
                InvokeSetTextAndBackColor(_statusInfoControlUribFirmware.LabelValue, LorvatixColors.Red, TranslationKeys.Labels_Failed);
                VerifyWheelchair_Failed(form, actionFailed);
                return;
            }

            // A failed URIB version read does not stop the verification; it continues with the
            // current reading. From here on, clearWriteSettings is no longer passed along.
            ConnectionHandler.RnetCommunicationHandler.ReadUribVersion((byte) uribVersion.Id, version => { Verify_Ics3_Master_HandleUribVersion(form, onlyVerifyMaster, actionSucceeded, actionFailed, version, log, writeSettingsIfRequired); }, () => { Verify_Ics3_Master_GetCurrent(form, onlyVerifyMaster, actionSucceeded, actionFailed, log, writeSettingsIfRequired); });
        }

        /// <summary>
        /// Replaces the URIB label text with the version number. For example, a value that formats
        /// as 1,5 under a comma-decimal culture is shown as 1.5. The background colour set in the
        /// status step is kept unless UribVersionOk is false, which turns it red.
        /// </summary>
        private void Verify_Ics3_Master_HandleUribVersion(LorvatixDialogResultForm form, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, double firmware, bool log, bool writeSettingsIfRequired)
        {
            WheelchairSystem.Master.UribVersion = firmware;
            InvokeSetText(_statusInfoControlUribFirmware.LabelValue, WheelchairSystem.Master.UribVersion.ToString().Replace(',', '.'));
            if (!WheelchairSystem.Master.UribVersionOk)
            {
                LogHandler.Log("Invalid URIB version {0}", WheelchairSystem.Master.UribVersion);
                InvokeSetBackColor(_statusInfoControlUribFirmware.LabelValue, LorvatixColors.Red);
            }

            Verify_Ics3_Master_GetCurrent(form, onlyVerifyMaster, actionSucceeded, actionFailed, log, writeSettingsIfRequired);
        }

        /// <summary>
        /// Looks up the current parameter and reads it from the master. An invalid definition or a
        /// failed read ends the chain.
        /// </summary>
        private void Verify_Ics3_Master_GetCurrent(LorvatixDialogResultForm form, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, bool log, bool writeSettingsIfRequired)
        {
            var current = EnvironmentHandler.GlobalSettings.GetParameterCurrent();

            if (!current.IsValid)
            {
                InvokeSetTextAndBackColor(_statusInfoControlCurrent.LabelValue, LorvatixColors.Red, TranslationKeys.Labels_Failed);
                VerifyWheelchair_Failed(form, actionFailed);
                return;
            }

            ConnectionHandler.RnetCommunicationHandler.ReadParameter2BytesAsInt(SystemId.Master, (byte)current.Id, current2 => { Verify_Ics3_Master_HandleCurrent(form, onlyVerifyMaster, actionSucceeded, actionFailed, current2, log, writeSettingsIfRequired); }, () => { VerifyWheelchair_Failed(form, actionFailed); });
        }

        private void Verify_Ics3_Master_HandleCurrent(LorvatixDialogResultForm form, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, ushort current, bool log, bool writeSettingsIfRequired)
        {
            WheelchairSystem.Master.Current = current;
            // The raw reading is shown with an mA suffix, so 350 appears as 350mA.
            InvokeSetText(_statusInfoControlCurrent.LabelValue, $@"{WheelchairSystem.Master.Current}mA");

            var voltage = EnvironmentHandler.GlobalSettings.GetParameterVoltage();

            if (!voltage.IsValid)
            {
                InvokeSetTextAndBackColor(_statusInfoControlVoltage.LabelValue, LorvatixColors.Red, TranslationKeys.Labels_Failed);
                VerifyWheelchair_Failed(form, actionFailed);
                return;
            }

            ConnectionHandler.RnetCommunicationHandler.ReadParameter2BytesAsInt(SystemId.Master, (byte)voltage.Id, voltage2 => { Verify_Ics3_Master_HandleVoltage(form, onlyVerifyMaster, actionSucceeded, actionFailed, voltage2, log, writeSettingsIfRequired); }, () => { VerifyWheelchair_Failed(form, actionFailed); });
        }

        private void Verify_Ics3_Master_HandleVoltage(LorvatixDialogResultForm form, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, ushort voltage, bool log, bool writeSettingsIfRequired)
        {
            // Stores the unscaled reading. The label shows Master.ScaledVoltage, so the conversion
            // lives in the Master type.
            WheelchairSystem.Master.UnScaledVoltage = voltage;
            InvokeSetText(_statusInfoControlVoltage.LabelValue, $@"{WheelchairSystem.Master.ScaledVoltage}V");

            var charging = EnvironmentHandler.GlobalSettings.GetParameterChargeSense();

            if (!charging.IsValid)
            {
                InvokeSetTextAndBackColor(_statusInfoControlCharging.LabelValue, LorvatixColors.Red, TranslationKeys.Labels_Failed);
                VerifyWheelchair_Failed(form, actionFailed);
                return;
            }

            ConnectionHandler.RnetCommunicationHandler.ReadParameter2BytesAsInt(SystemId.Master, (byte)charging.Id, charging2 => { Verify_Ics3_Master_HandleCharging(form, onlyVerifyMaster, actionSucceeded, actionFailed, charging2, log, writeSettingsIfRequired); }, () => { VerifyWheelchair_Failed(form, actionFailed); });
        }

        private void Verify_Ics3_Master_HandleCharging(LorvatixDialogResultForm form, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, ushort charging, bool log, bool writeSettingsIfRequired)
        {
            WheelchairSystem.Master.Charging = charging;
            // The label's name and value depend on SystemPilotPlus. Pilot Plus shows
            // ChargingForward with Active or Inactive; other systems show Charging with ChargingOn
            // or ChargingOff. ChargingOk selects the first text of each pair.
            InvokeSetText(_statusInfoControlCharging.LabelName, WheelchairSystem.Master.SystemPilotPlus ? TranslationKeys.ChargingForward : TranslationKeys.Labels_Charging);
            InvokeSetText(_statusInfoControlCharging.LabelValue, WheelchairSystem.Master.ChargingOk ? (WheelchairSystem.Master.SystemPilotPlus ? TranslationKeys.Active : TranslationKeys.ChargingOn) : (WheelchairSystem.Master.SystemPilotPlus ? TranslationKeys.Inactive : TranslationKeys.ChargingOff));

            // Brake release is read next, with the same invalid-definition and read-failure
            // handling as the earlier parameters.
            var brakeRelease = EnvironmentHandler.GlobalSettings.GetParameterBrakeRelease();

            if (!brakeRelease.IsValid)
            {
                InvokeSetTextAndBackColor(_statusInfoControlBrakeRelease.LabelValue, LorvatixColors.Red, TranslationKeys.Labels_Failed);
                VerifyWheelchair_Failed(form, actionFailed);
                return;
            }

            ConnectionHandler.RnetCommunicationHandler.ReadParameter2BytesAsInt(SystemId.Master, (byte)brakeRelease.Id, brakeRelease2 => { Verify_Ics3_Master_HandleBrakeRelease(form, onlyVerifyMaster, actionSucceeded, actionFailed, brakeRelease2, log, writeSettingsIfRequired); }, () => { VerifyWheelchair_Failed(form, actionFailed); });
        }

        private void Verify_Ics3_Master_HandleBrakeRelease(LorvatixDialogResultForm form, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, ushort brakeRelease, bool log, bool writeSettingsIfRequired)
        {
            WheelchairSystem.Master.BrakeRelease = brakeRelease;
            // Same four-way choice as charging. Pilot Plus shows BrakeReleaseForward with Released
            // or Locked; other systems show BrakeRelease with BrakeReleaseOn or BrakeReleaseOff,
            // chosen by BrakeReleaseOk.
            InvokeSetText(_statusInfoControlBrakeRelease.LabelName, WheelchairSystem.Master.SystemPilotPlus ? TranslationKeys.BrakeReleaseForward : TranslationKeys.Labels_BrakeRelease);
            InvokeSetText(_statusInfoControlBrakeRelease.LabelValue, WheelchairSystem.Master.BrakeReleaseOk ? (WheelchairSystem.Master.SystemPilotPlus ? TranslationKeys.Released : TranslationKeys.BrakeReleaseOn) : (WheelchairSystem.Master.SystemPilotPlus ? TranslationKeys.Locked : TranslationKeys.BrakeReleaseOff));

            var inhibitOut = EnvironmentHandler.GlobalSettings.GetParameterInhibitOut();

            if (!inhibitOut.IsValid)
            {
                InvokeSetTextAndBackColor(_statusInfoControlInhibitOut.LabelValue, LorvatixColors.Red, TranslationKeys.Labels_Failed);
                VerifyWheelchair_Failed(form, actionFailed);
                return;
            }
            // Inhibit out is read as a single byte, unlike the two-byte reads around it, and its
            // handler takes a byte.
            ConnectionHandler.RnetCommunicationHandler.ReadParameterByte(SystemId.Master, (byte)inhibitOut.Id, inhibitOut2 => { Verify_Ics3_Master_HandleInhibitOut(form, onlyVerifyMaster, actionSucceeded, actionFailed, inhibitOut2, log, writeSettingsIfRequired); }, () => { VerifyWheelchair_Failed(form, actionFailed); });
        }

        private void Verify_Ics3_Master_HandleInhibitOut(LorvatixDialogResultForm form, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, byte inhibitOut, bool log, bool writeSettingsIfRequired)
        {
            WheelchairSystem.Master.InhibitOut = inhibitOut;
            // The display text comes from Master.InhibitOutText, which is derived from the stored
            // byte.
            InvokeSetText(_statusInfoControlInhibitOut.LabelValue, WheelchairSystem.Master.InhibitOutText);

            var lightStatus = EnvironmentHandler.GlobalSettings.GetParameterLightStatus();

            // One light status parameter feeds three labels. An invalid definition therefore marks
            // all three as Failed before the chain stops.
            if (!lightStatus.IsValid)
            {
                InvokeSetTextAndBackColor(_statusInfoControlLight.LabelValue, LorvatixColors.Red, TranslationKeys.Labels_Failed);
                InvokeSetTextAndBackColor(_statusInfoControlRightIndicator.LabelValue, LorvatixColors.Red, TranslationKeys.Labels_Failed);
                InvokeSetTextAndBackColor(_statusInfoControlLeftIndicator.LabelValue, LorvatixColors.Red, TranslationKeys.Labels_Failed);
                VerifyWheelchair_Failed(form, actionFailed);
                return;
            }

            ConnectionHandler.RnetCommunicationHandler.ReadParameter2BytesAsInt(SystemId.Master, (byte)lightStatus.Id, lightStatus2 => { Verify_Ics3_Master_HandleLightStatus(form, onlyVerifyMaster, actionSucceeded, actionFailed, lightStatus2, log, writeSettingsIfRequired); }, () => { VerifyWheelchair_Failed(form, actionFailed); });
        }

        private void Verify_Ics3_Master_HandleLightStatus(LorvatixDialogResultForm form, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, ushort lightStatus, bool log, bool writeSettingsIfRequired)
        {
            // The single status word is stored once. Master then exposes the light, right
            // indicator and left indicator flags, each shown as On or Off.
            WheelchairSystem.Master.LightStatus = lightStatus;
            InvokeSetText(_statusInfoControlLight.LabelValue, WheelchairSystem.Master.LightOn ? TranslationKeys.On : TranslationKeys.Off);
            InvokeSetText(_statusInfoControlRightIndicator.LabelValue, WheelchairSystem.Master.RightIndicatorOn ? TranslationKeys.On : TranslationKeys.Off);
            InvokeSetText(_statusInfoControlLeftIndicator.LabelValue, WheelchairSystem.Master.LeftIndicatorOn ? TranslationKeys.On : TranslationKeys.Off);
            
            // Settings-downloaded is the last master read, and its handler decides how the
            // verification ends.
            ConnectionHandler.RnetCommunicationHandler.ReadSettingsDownloaded(settingsDownloaded => { Verify_Ics3_Master_HandleSettingsDownloaded(form, onlyVerifyMaster, actionSucceeded, actionFailed, settingsDownloaded, log, writeSettingsIfRequired); }, () => { VerifyWheelchair_Failed(form, actionFailed); });
        }

        private void Verify_Ics3_Master_HandleSettingsDownloaded(LorvatixDialogResultForm form, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, ushort settingsDownloaded, bool log, bool writeSettingsIfRequired)
        {
            // The master is marked verified before the settings bit is checked, so it counts as
            // verified even when settings are missing.
            WheelchairSystem.MasterVerified = true;

            // Serial number editing through the label is enabled only when the public settings
            // allow it.
            if (Program.PublicSettings.AllowSerialNumberChange)
            {
                InvokeSetIsEnabled(_statusInfoControlSerialNumber.LabelValue, true);
                InvokeSetToolTip(_statusInfoControlSerialNumber.LabelValue, TranslationKeys.ClickToChangeSerialNumber);
            }

            InvokeSetIsEnabled(_statusInfoControlFirmware.LabelValue, true);
            // The model and UI revision labels become clickable, with a change tooltip, only when
            // the revision does not match. The firmware label is always enabled, with the
            // ShowChair tooltip.
            InvokeSetIsEnabled(_statusInfoControlModelRevision.LabelValue, !WheelchairSystem.Master.ModelRevisionOk);
            InvokeSetIsEnabled(_statusInfoControlUiRevision.LabelValue, !WheelchairSystem.Master.UiRevisionOk);

            InvokeSetToolTip(_statusInfoControlFirmware.LabelValue, TranslationKeys.ShowChair);
            InvokeSetToolTip(_statusInfoControlModelRevision.LabelValue, WheelchairSystem.Master.ModelRevisionOk ? TranslationKeys.None : TranslationKeys.ClickToChangeModelRevision);
            InvokeSetToolTip(_statusInfoControlUiRevision.LabelValue, WheelchairSystem.Master.UiRevisionOk ? TranslationKeys.None : TranslationKeys.ClickToChangeUiRevision);

            // Bit 0 clear means settings have not been downloaded. For example, 0x0002 has bit 0
            // clear, so settings are needed, while 0x0003 has it set.
            if ((settingsDownloaded & 0x01) != 0x01)
            {
                // The label is compared with the translated RestartNeeded text so that a restart
                // message set in the status step is not replaced by SettingsNeeded.
                if (InvokeGetText(_statusInfoControlSystemStatus.LabelValue) != TranslationKeys.RestartNeeded.Translate()) // Allow for SystemRestart...
                {
                    InvokeSetTextAndBackColor(_statusInfoControlSystemStatus.LabelValue, LorvatixColors.Red, TranslationKeys.SettingsNeeded);
                }

                // With settings missing, the write-settings box is ticked and verification
                // finishes after leaving configuration mode. The actuators are not read, and
                // writeSettingsIfRequired is passed on unchanged.
                InvokeSetChecked(_statusCheckBoxWriteSettings, true);

                ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(false, () => { Verify_Ics3_Succeeded(form, actionSucceeded, actionFailed, log, writeSettingsIfRequired); });
                return;
            }

            // When only the master is verified, configuration mode is left and success is reported
            // with writeSettingsIfRequired forced to false. The actuator reads are skipped.
            if (onlyVerifyMaster)
            {
                ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(false, () => { Verify_Ics3_Succeeded(form, actionSucceeded, actionFailed, log, false); });
                return;
            }

            // A failed actuator read ends in VerifyWheelchair_Failed, like the other reads in
            // this chain.
            ConnectionHandler.RnetCommunicationHandler.ReadPositionAndErrorsFromActuators(positions => { Verify_Ics3_Node_HandleNextNode(form, actionSucceeded, actionFailed, positions, log); }, () => { VerifyWheelchair_Failed(form, actionFailed); });
        }

        #endregion
    }
}
