/*
 * Finishes the wheelchair verification flow and runs the master reset sequence. For ICS3 systems,
 * each node's status bits are checked against an error mask to set its status text and color in
 * the node table, its button parameter may then be read, and the chain moves on to the next node;
 * when verification ends, settings may be written and verification run again. For ICS4 systems,
 * status and configuration information are read one after the other, stored on the master and
 * shown in several status tables. The device's plug-and-play file is then compared byte by byte
 * with one built from the loaded configuration. Reset resets the master, polls its firmware
 * revision until it answers, and can reset a second time. Every step is chained through success
 * and failure callbacks, not return values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MiriRio;

namespace WheelchairBuilder
{
    public partial class MainForm
    {
        /// <summary>
        /// Applies the error mask just read for a node and updates its status row when the node's
        /// function type has a position parameter. It then continues the node chain, either through
        /// a button read or directly with the next node. The mask filters only the sensor, no-load
        /// and over-current bits; inhibit and stall are reported whatever the mask holds.
        /// </summary>
        private void Verify_Ics3_Node_HandleNodeErrorsMask(LorvatixDialogResultForm form, Action actionSucceeded, Action actionFailed, WheelchairNode node, Dictionary<short, KeyValuePair<short, short>> positions, ushort nodeErrorsMask, bool log)
        {
            // Stored on the node so the bit tests below, and any later reader of the node, use the
            // same mask.
            node.NodeErrorsMask = nodeErrorsMask;

            // Without a function node both lookups yield a fresh NodeTypeParameter, so whether the
            // status block runs then depends on what IsValid reports for a default instance.
            var sensors = node.FunctionNode != null ? EnvironmentHandler.GlobalSettings.GetParameterPosition(node.FunctionNode.NodeTypeId) : new NodeTypeParameter();
            var sensors1 = node.FunctionNode != null ? EnvironmentHandler.GlobalSettings.GetParameterPosition1(node.FunctionNode.NodeTypeId) : new NodeTypeParameter();
            // Either position parameter being valid is enough to evaluate the status bits held in
            // node.Position.Value.
            if (sensors.IsValid || sensors1.IsValid)
            {
                // Each bit check below can overwrite Status and StatusColor, so when several bits
                // apply the last matching check wins; e.g. a value of 5 with a mask of 5 ends as
                // over current, not as sensor failure.
                if ((node.Position.Value & 1) > 0) // Sensor problem
                {
                    // ANDing with the mask means a set bit is reported only if the mask also has
                    // it; with value 1 and mask 0, only the "ignored" log line is written and the
                    // status stays as it was.
                    if ((node.Position.Value & 1 & node.NodeErrorsMask) > 0)
                    {
                        // Node types 9 and 12 get an orange sensor warning; every other type is
                        // shown as no load in red.
                        node.Status = node.NodeTypeId == 9 || node.NodeTypeId == 12 ? TranslationKeys.Fault_Sensor_Warning : TranslationKeys.NoLoad;
                        node.StatusColor = node.NodeTypeId == 9 || node.NodeTypeId == 12 ? LorvatixColors.Orange : LorvatixColors.Red;
                        LogHandler.Log("Node {0} sensor failure", node.SystemId);
                    }
                    else
                    {
                        LogHandler.Log("Node {0} sensor failure, ignored", node.SystemId);
                    }
                }
                if ((node.Position.Value & 2) > 0) // No load
                {
                    if ((node.Position.Value & 2 & node.NodeErrorsMask) > 0)
                    {
                        node.Status = TranslationKeys.NoLoad;
                        node.StatusColor = LorvatixColors.Red;
                        LogHandler.Log("Node {0} no load", node.SystemId);
                    }
                    else
                    {
                        LogHandler.Log("Node {0} no load, ignored", node.SystemId);
                    }
                }
                if ((node.Position.Value & 4) > 0) // Over current
                {
                    if ((node.Position.Value & 4 & node.NodeErrorsMask) > 0)
                    {
                        node.Status = TranslationKeys.OverCurrent;
                        node.StatusColor = LorvatixColors.Red;
                        LogHandler.Log("Node {0} over current", node.SystemId);
                    }
                    else
                    {
                        LogHandler.Log("Node {0} over current, ignored", node.SystemId);
                    }
                }
                // There is no mask test here, so a set inhibit bit always sets the status.
                if ((node.Position.Value & 8) > 0) // Inhibit
                {
                    node.Status = TranslationKeys.Inhibit;
                    node.StatusColor = LorvatixColors.Red;
                    LogHandler.Log("Node {0} inhibit", node.SystemId);
                }
                // Like inhibit, a stall bit is not filtered by the mask, and because it is checked
                // last it overrides any earlier status.
                if ((node.Position.Value & 16) > 0) // Stall
                {
                    node.Status = TranslationKeys.Stall;
                    node.StatusColor = LorvatixColors.Red;
                    LogHandler.Log("Node {0} stall", node.SystemId);
                }

                // The error column shows the position key, and the status column gets the
                // translated status and color from above; if no bit applied, both show whatever
                // the node already held.
                InvokeSetText(_statusTableNodes[NodesStatusError, node.SystemId], node.Position.Key.ToString());
                InvokeSetTextAndBackColor(_statusTableNodes[NodesStatus, node.SystemId], node.StatusColor, node.Status);
            }

            // A valid buttons parameter adds one more asynchronous read before the chain
            // continues; if that read fails, the whole verification is aborted through
            // VerifyWheelchair_Failed.
            var buttons = node.FunctionNode != null ? EnvironmentHandler.GlobalSettings.GetParameterButtons(node.FunctionNode.NodeTypeId) : new NodeTypeParameter();
            if (buttons.IsValid)
            {
                // The parameter id is narrowed to a byte and the node's system id is cast to
                // SystemId for the bus request.
                ConnectionHandler.RnetCommunicationHandler.ReadParameter2BytesAsInt((SystemId)(node.SystemId), (byte)(buttons.Id), delegate(ushort nodeButtons)
                {
                    Verify_Ics3_Node_HandleParameterButtons(form, actionSucceeded, actionFailed, node, positions, nodeButtons, log);

                }, () => VerifyWheelchair_Failed(form, actionFailed));
            }
            else
            {
                // Without a buttons parameter the next node starts right away, so both branches
                // end in Verify_Ics3_Node_HandleNextNode.
                Verify_Ics3_Node_HandleNextNode(form, actionSucceeded, actionFailed, positions, log);
            }
        }

        /// <summary>
        /// Writes the decoded button state into column 6 of the node table, then hands over to the
        /// next node, in the same order as the branch without buttons.
        /// </summary>
        private void Verify_Ics3_Node_HandleParameterButtons(LorvatixDialogResultForm form, Action actionSucceeded, Action actionFailed, WheelchairNode node, Dictionary<short, KeyValuePair<short, short>> positions, ushort buttons, bool log)
        {
            InvokeSetText(_statusTableNodes[6, node.SystemId], node.GetButtonState(buttons));

            Verify_Ics3_Node_HandleNextNode(form, actionSucceeded, actionFailed, positions, log);
        }

        /// <summary>
        /// Final step of an ICS3 verification. When settings are required and the master firmware
        /// revision is acceptable, the dialog is closed and settings are written; on success
        /// verification starts again, so this method runs once more from that new pass. Otherwise
        /// the tables are logged and the log file may be refreshed. The dialog is then closed with
        /// success, unless an automatic restart had failed.
        /// </summary>
        private void Verify_Ics3_Succeeded(LorvatixDialogResultForm form, Action actionSucceeded, Action actionFailed, bool log, bool settingsRequired)
        {
            if (settingsRequired)
            {
                // If the firmware revision is not acceptable, the settings step is skipped and the
                // method falls through to the normal completion below.
                if (WheelchairSystem.Master.FirmwareRevisionOk)
                {
                    InvokeCloseAndDispose(form);
                    // A rerun follows every successful write callback, whatever anythingWritten
                    // holds. If the write fails, the status info is cleared and actionFailed runs.
                    WriteSettings_ButtonClick(false, (anythingWritten) => Verify_ButtonClick(true, false, actionSucceeded, actionFailed, true, false), () =>
                    {
                        LogHandler.Log("Could not write to ICS");
                        Status_ClearInfo();
                        actionFailed.Execute();
                    });
                    // Returning here keeps the completion path below from running while the write
                    // and the rerun are still pending.
                    return;
                }
                    
            }
            if (log)
            {
                LogHandler.LogNewSection(_statusInfoControlGroupMaster.ToString());
                LogHandler.Log(_statusTableNodes.ToString());
            }
            // When this flag is set, the definition file log is updated and written, and node
            // status is checked, after every verification.
            if (_writeLogAfterEveryVerify)
            {
                DefFile_UpdateLog(true);
                DefFile_WriteLogFile();
                DefFile_VerifyNodeStatus(null);
            }
            // A failed automatic restart turns an otherwise finished verification into a failure:
            // the message is shown with actionFailed as its follow-up, and the form is not closed
            // here.
            if (_systemRestartNeededFailed)
            {
                LogHandler.Log("Automatically restarting failed. System might be wrongly configured.");
                ShowMessage(form, TranslationKeys.RestartSystemFailed, actionFailed);
            }
            else
            {
                InvokeCloseAndDispose(form);
                actionSucceeded.Execute();
            }
        }

        /// <summary>
        /// Reads the ICS4 status information and then the configuration information, storing each
        /// on the master before the display step. If either read fails, a message is shown and
        /// actionFailed is passed along, so the display step only runs once both reads have
        /// succeeded.
        /// </summary>
        private void Verify_Ics4_ReadStatusInfo(LorvatixDialogResultForm form, Action actionSucceeded, Action actionFailed)
        {
            ConnectionHandler.RnetFtdiHandler.ReadStatusInfo(delegate(Ics4StatusInformation status)
            {
                WheelchairSystem.Master.StatusInformation = status;

                ConnectionHandler.RnetFtdiHandler.ReadConfigurationInfo(delegate(Ics4ConfigurationInformation configuration)
                {
                    WheelchairSystem.Master.ConfigurationInformation = configuration;

                    Verify_Ics4_HandleInformation(form, actionSucceeded, actionFailed);
                }, () => ShowMessage(form, "Could not read the configuration info.", actionFailed));
            }, () => ShowMessage(form, "Could not read the status info.", actionFailed));
        }

        /// <summary>
        /// Fills the ICS4 status controls and tables from the stored status and configuration
        /// information and compares versions against the loaded configuration file. It then reads
        /// the plug-and-play file from the device; success is reported only after that read
        /// completes.
        /// </summary>
        private void Verify_Ics4_HandleInformation(LorvatixDialogResultForm form, Action actionSucceeded, Action actionFailed)
        {
            InvokeSetText(_statusInfoControlIcs4DongleConnected.LabelValue, WheelchairSystem.Master.StatusInformation.DongleConnected ? TranslationKeys.Yes : TranslationKeys.No);
            InvokeSetText(_statusInfoControlIcs4SerialNumber.LabelValue, WheelchairSystem.Master.ConfigurationInformation.SerialNumber.ToString());
            InvokeSetText(_statusInfoControlIcs4OrganisationId.LabelValue, WheelchairSystem.Master.ConfigurationInformation.OrganisationId.ToHexString(true, 4));
            InvokeSetText(_statusInfoControlIcs4ProductId.LabelValue, WheelchairSystem.Master.ConfigurationInformation.ProductId.ToHexString(true, 4));
            InvokeSetText(_statusInfoControlIcs4CommandProtocolVersion.LabelValue, WheelchairSystem.Master.ConfigurationInformation.CommandProtocolVersion.ToString());
            // The firmware version is green only when it equals the firmware in the loaded ICS4
            // configuration file, and red otherwise; the seat plugin version and type follow the
            // same rule.
            InvokeSetTextBackColorAndIsEnabled(_statusInfoControlIcs4FirmwareVersion.LabelValue, WheelchairSystem.Master.ConfigurationInformation.Version == Program.FileHandler.ConfigurationFileIcs4.Wheelchair.Master.Firmware ? LorvatixColors.Green : LorvatixColors.Red, true, WheelchairSystem.Master.ConfigurationInformation.Version.ToDoubleString());
            InvokeSetToolTip(_statusInfoControlIcs4FirmwareVersion.LabelValue, TranslationKeys.Loaded);
            InvokeSetTextBackColorAndIsEnabled(_statusInfoControlIcs4SeatPluginVersion.LabelValue, WheelchairSystem.Master.ConfigurationInformation.SeatPluginVersion == Program.FileHandler.ConfigurationFileIcs4.Wheelchair.Master.SeatPlugin ? LorvatixColors.Green : LorvatixColors.Red, true, WheelchairSystem.Master.ConfigurationInformation.SeatPluginVersion.ToDoubleString());
            InvokeSetToolTip(_statusInfoControlIcs4SeatPluginVersion.LabelValue, TranslationKeys.Loaded);
            InvokeSetTextAndBackColor(_statusInfoControlIcs4SeatPluginType.LabelValue, WheelchairSystem.Master.ConfigurationInformation.SeatPluginType == Program.FileHandler.ConfigurationFileIcs4.Wheelchair.Master.SeatPluginType ? LorvatixColors.Green : LorvatixColors.Red, EnvironmentHandler.GlobalSettings.GetSeatPluginName(WheelchairSystem.Master.ConfigurationInformation.SeatPluginType));

            // Table rows are addressed from 1 and list items from 0, so row i shows item i - 1;
            // e.g. the third error code lands on row 3.
            for (int i = 1; i <= WheelchairSystem.Master.StatusInformation.ErrorCodes.Count; i++)
            {
                var error = WheelchairSystem.Master.StatusInformation.ErrorCodes[i - 1];
                InvokeSetText(_statusTableErrorCodes[ErrorCodesId, i], error.Key.ToHexString(true, 2));
                InvokeSetText(_statusTableErrorCodes[ErrorCodesString, i], Ics4StatusInformation.TranslateErrorCode(error.Key));
                // An error value of 0 is shown as "No" with the default color; any other value is
                // shown as "Yes" in red.
                InvokeSetTextAndBackColor(_statusTableErrorCodes[ErrorCodesStatus, i], error.Value == 0 ? LorvatixColors.DefaultBackColor : LorvatixColors.Red, error.Value == 0 ? TranslationKeys.No : TranslationKeys.Yes);
            }
            for (int i = 1; i <= WheelchairSystem.Master.StatusInformation.SeatStatus.Count; i++)
            {
                var seat = WheelchairSystem.Master.StatusInformation.SeatStatus[i - 1];
                InvokeSetText(_statusTableSeatStatus[SeatStatusId, i], seat.Id.ToString());
                InvokeSetText(_statusTableSeatStatus[SeatStatusIdString, i], seat.IdString);
                InvokeSetText(_statusTableSeatStatus[SeatStatusStatus, i], seat.Status.ToHexString(true, 2));
                InvokeSetToolTip(_statusTableSeatStatus[SeatStatusStatus, i], seat.StatusString);
                InvokeSetText(_statusTableSeatStatus[SeatStatusPosition, i], seat.Position.ToString());
                InvokeSetText(_statusTableSeatStatus[SeatStatusSpeed, i], seat.Speed.ToString());
                InvokeSetText(_statusTableSeatStatus[SeatStatusSpeedMin, i], seat.SpeedMin.ToString());
                InvokeSetText(_statusTableSeatStatus[SeatStatusSpeedMinLimiter, i], seat.SpeedMinLimiter.ToString());
                InvokeSetText(_statusTableSeatStatus[SeatStatusSpeedMax, i], seat.SpeedMax.ToString());
                InvokeSetText(_statusTableSeatStatus[SeatStatusSpeedMaxLimiter, i], seat.SpeedMaxLimiter.ToString());
            }
            for (int i = 1; i <= WheelchairSystem.Master.StatusInformation.ActuatorStatus.Count; i++)
            {
                var actuator = WheelchairSystem.Master.StatusInformation.ActuatorStatus[i - 1];
                InvokeSetText(_statusTableActuators[ActuatorStatusId, i], actuator.Id.ToString());
                InvokeSetText(_statusTableActuators[ActuatorStatusPosition, i], actuator.Position.ToString());
                InvokeSetText(_statusTableActuators[ActuatorStatusStatus, i], actuator.Status.ToHexString(true, 2));
                InvokeSetToolTip(_statusTableActuators[ActuatorStatusStatus, i], actuator.StatusString);
                // The actuator's label comes from the configuration file entry matched by id,
                // function and node type. Without a matching node configuration the tooltip is
                // left untouched; with a configuration but no file entry it reads "Unknown".
                var nodeC = WheelchairSystem.Master.ConfigurationInformation.NodeConfigurations.FirstOrDefault(n => n.Id == actuator.Id);
                if (nodeC != null)
                {
                    var nodeF = Program.FileHandler.ConfigurationFileIcs4.GetNode(nodeC.Id, nodeC.FunctionId, nodeC.NodeType);
                    InvokeSetToolTip(_statusTableActuators[ActuatorStatusId, i], nodeF != null ? nodeF.Label : "Unknown");
                }
            }
            for (int i = 1; i <= WheelchairSystem.Master.StatusInformation.SwitchboxStatus.Count; i++)
            {
                var switchbox = WheelchairSystem.Master.StatusInformation.SwitchboxStatus[i - 1];
                InvokeSetText(_statusTableSwitchboxes[SwitchboxStatusId, i], switchbox.Id.ToString());
                InvokeSetText(_statusTableSwitchboxes[SwitchboxStatusButtons, i], switchbox.Buttons.ToHexString(true, 2));
                // Switchboxes get their tooltip label by the same lookup as actuators above.
                var nodeC = WheelchairSystem.Master.ConfigurationInformation.NodeConfigurations.FirstOrDefault(n => n.Id == switchbox.Id);
                if (nodeC != null)
                {
                    var nodeF = Program.FileHandler.ConfigurationFileIcs4.GetNode(nodeC.Id, nodeC.FunctionId, nodeC.NodeType);
                    InvokeSetToolTip(_statusTableSwitchboxes[SwitchboxStatusId, i], nodeF != null ? nodeF.Label : "Unknown");
                }
            }
            // Writes one row per node configuration reported by the device. The type and function
            // cells turn red when the global settings don't know the value, and the label cell
            // turns red when the configuration file has no matching node.
            for (int i = 1; i <= WheelchairSystem.Master.ConfigurationInformation.NodeConfigurations.Count; i++)
            {
                var node = WheelchairSystem.Master.ConfigurationInformation.NodeConfigurations[i - 1];
                var nodeFirmwares = WheelchairSystem.Master.ConfigurationInformation.NodeFirmwareInformations.Where(f => f.NodeType == node.NodeType).ToList();
                var nodeFile = Program.FileHandler.ConfigurationFileIcs4.GetNode(node.Id, node.FunctionId, node.NodeType);
                var nodeType = EnvironmentHandler.GlobalSettings.GetNodeType(node.NodeType);
                InvokeSetText(_statusTableNodeConfiguration[NodeConfigurationNodeId, i], node.Id.ToString());
                InvokeSetText(_statusTableNodeConfiguration[NodeConfigurationNodeLinBus, i], node.LinBus.ToString());
                InvokeSetTextAndBackColor(_statusTableNodeConfiguration[NodeConfigurationNodeType, i], nodeType != null ? LorvatixColors.DefaultBackColor : LorvatixColors.Red, node.NodeType.ToString());
                InvokeSetToolTip(_statusTableNodeConfiguration[NodeConfigurationNodeType, i], nodeType != null ? nodeType.Name : string.Empty);
                InvokeSetText(_statusTableNodeConfiguration[NodeConfigurationNodeActuatorType, i], node.ActuatorType.ToString());
                InvokeSetTextAndBackColor(_statusTableNodeConfiguration[NodeConfigurationFunctionId, i], EnvironmentHandler.GlobalSettings.Functions.Any(f => f.Id == node.FunctionId) ? LorvatixColors.DefaultBackColor : LorvatixColors.Red, node.FunctionId.ToString());
                InvokeSetToolTip(_statusTableNodeConfiguration[NodeConfigurationFunctionId, i], EnvironmentHandler.GlobalSettings.GetFunctionName(node.FunctionId));
                InvokeSetTextAndBackColor(_statusTableNodeConfiguration[NodeConfigurationLabel, i], nodeFile != null ? LorvatixColors.DefaultBackColor : LorvatixColors.Red, nodeFile == null ? string.Empty : nodeFile.Label);
                // The version is green only if it lies between the file's MinFirmware and
                // MaxFirmware, inclusive, and a firmware of that node type with exactly that
                // version is available. For example, min 3, max 5 and version 4 with only version
                // 5 available gives red. Without a file entry the cell keeps the default color.
                InvokeSetTextAndBackColor(_statusTableNodeConfiguration[NodeConfigurationSoftwareVersion, i], nodeFile != null ? node.SoftwareVersion >= nodeFile.MinFirmware && node.SoftwareVersion <= nodeFile.MaxFirmware && nodeFirmwares.Any(f => f.SoftwareVersion == node.SoftwareVersion) ? LorvatixColors.Green : LorvatixColors.Red : LorvatixColors.DefaultBackColor, node.SoftwareVersion.ToString());
                InvokeSetToolTip(_statusTableNodeConfiguration[NodeConfigurationSoftwareVersion, i], nodeFile != null ? string.Format("Min: {0}\r\nMax: {1}\r\nAvailable: {2}", nodeFile.MinFirmware, nodeFile.MaxFirmware, WheelchairSystem.Master.ConfigurationInformation.FirmwaresString(node.NodeType)) : string.Empty);
                InvokeSetText(_statusTableNodeConfiguration[NodeConfigurationSerialNumber, i], node.SerialNumber.ToString());
            }

            // Stops at the first node configuration whose node type and version pair has no
            // matching firmware entry; with no node configurations the result stays true and the
            // control shows Ok.
            var firmwaresOk = true;
            foreach (var configuration in WheelchairSystem.Master.ConfigurationInformation.NodeConfigurations)
            {
                if (!WheelchairSystem.Master.ConfigurationInformation.NodeFirmwareInformations.Any(firmware => firmware.NodeType == configuration.NodeType && firmware.SoftwareVersion == configuration.SoftwareVersion))
                {
                    firmwaresOk = false;
                    break;
                }
            }
            InvokeSetTextBackColorAndIsEnabled(_statusInfoControlIcs4FirmwareFile.LabelValue, firmwaresOk ? LorvatixColors.Green : LorvatixColors.Red, true, firmwaresOk ? TranslationKeys.Ok : TranslationKeys.Labels_Error);
            InvokeSetToolTip(_statusInfoControlIcs4FirmwareFile.LabelValue, TranslationKeys.FirmwareInformation);

            // Shown in yellow as reading while the asynchronous file read is pending.
            InvokeSetTextAndBackColor(_statusInfoControlIcs4PlugAndPlayFile.LabelValue, LorvatixColors.Yellow, TranslationKeys.Labels_Reading);
            ConnectionHandler.RnetFtdiHandler.ReadFile(RnetFtdiHandler.IcsFiles.PlugAndPlay, delegate(List<byte> pnp)
            {
                // The expected plug-and-play bytes are produced from the loaded configuration
                // file, to be compared with those read back from the device.
                var pnpFile = Program.FileHandler.ConfigurationFileIcs4.ConvertPnp(null);

                // A length mismatch fails at once; otherwise the loop stops at the first differing
                // byte. Two empty lists compare as Ok.
                var pnpOk = pnpFile.Count == pnp.Count;
                if (pnpOk)
                {
                    for (int i = 0; i < pnp.Count && pnpOk != false; i++)
                    {
                        if (pnpFile[i] != pnp[i])
                        {
                            pnpOk = false;
                        }
                    }
                }
                InvokeSetTextBackColorAndIsEnabled(_statusInfoControlIcs4PlugAndPlayFile.LabelValue, pnpOk ? LorvatixColors.Green : LorvatixColors.Red, true, pnpOk ? TranslationKeys.Ok : TranslationKeys.Labels_Error);
                InvokeSetToolTip(_statusInfoControlIcs4PlugAndPlayFile.LabelValue, TranslationKeys.PnpInformation);

                // Both verified flags are set once the read completes, whether or not the
                // comparison matched; a mismatch shows only as red in the control, and
                // actionSucceeded still runs.
                WheelchairSystem.MasterVerified = true;
                WheelchairSystem.NodesVerified = true;
                LogHandler.Log(_statusInfoControlGroupIcs4SystemStatus.ToString());
                LogHandler.Log(_statusTableErrorCodes.ToString());
                LogHandler.Log(_statusTableSeatStatus.ToString());
                LogHandler.Log(_statusTableActuators.ToString());
                LogHandler.Log(_statusTableSwitchboxes.ToString());
                LogHandler.Log(_statusTableNodeConfiguration.ToString());
                InvokeCloseAndDispose(form);
                actionSucceeded.Execute();

            }, delegate
            {
                // A failed read closes the form and reports failure; the verified flags are not
                // set on this path.
                InvokeSetTextBackColorAndIsEnabled(_statusInfoControlIcs4PlugAndPlayFile.LabelValue, LorvatixColors.Red, true, TranslationKeys.Labels_Error);
                InvokeCloseAndDispose(form);
                actionFailed.Execute();
            });
        }

        #region Reset

        /// <summary>
        /// Resets the master under a progress dialog, waits until the master answers again, and may
        /// reset once more. The second reset happens unconditionally when extraReset is set, or
        /// when the system status read below has the tested bit. The second argument of each
        /// Reset_CheckConnection call is what runs once the master responds.
        /// </summary>
        private void Reset(bool extraReset, bool checkRestartRequired, Action actionAfterReset = null)
        {
            var form = new LorvatixProgressForm(this, false, TranslationKeys.Progress_Initializing.Translate(), false, TranslationKeys.WaitingForReset, false) {Total = 100};
            // Work starts only once the form is shown, so the progress dialog is visible before
            // the first reset request goes out.
            ExecuteActionWhenFormIsShown(form, delegate
            {
                form.StartProgress(250);
                // A failed reset request still ends in Reset_Succeeded, so callers continue after
                // a failed reset just as after a successful one.
                ConnectionHandler.RnetCommunicationHandler.ResetMaster(true, delegate
                {
                    Reset_CheckConnection(form, delegate
                    {
                        if (extraReset)
                        {
                            form.RestartProgress(250);
                            // The second reset uses the same connection check with a fresh count
                            // of 15; if this reset request fails, the flow also ends in
                            // Reset_Succeeded.
                            ConnectionHandler.RnetCommunicationHandler.ResetMaster(true, () => Reset_CheckConnection(form, () => Reset_Succeeded(form, actionAfterReset), actionAfterReset, 15), () => Reset_Succeeded(form, actionAfterReset));
                            return;
                        }

                        var param = EnvironmentHandler.GlobalSettings.GetParameterSystemStatus();
                        // Status is read only when the caller asked for the restart check and the
                        // global settings define a valid system status parameter.
                        if (checkRestartRequired && param.IsValid)
                        {
                            ConnectionHandler.RnetCommunicationHandler.ReadParameter2BytesAsInt(SystemId.Master, (byte) param.Id, delegate(ushort status)
                            {
                                // Only the bit with value 2 is tested; e.g. a status of 6 has it
                                // and triggers another reset, while a status of 5 does not.
                                if ((status & 2) == 2)
                                {
                                    form.RestartProgress(250);
                                    ConnectionHandler.RnetCommunicationHandler.ResetMaster(true, () => Reset_CheckConnection(form, () => Reset_Succeeded(form, actionAfterReset), actionAfterReset, 15), () => Reset_Succeeded(form, actionAfterReset));
                                }
                                else
                                {
                                    Reset_Succeeded(form, actionAfterReset);
                                }
                            }, () => Reset_Succeeded(form, actionAfterReset));
                        }
                        else
                        {
                            Reset_Succeeded(form, actionAfterReset);
                        }

                    }, () => actionAfterReset.Execute());
                }, () => Reset_Succeeded(form, actionAfterReset));
            });
        }

        /// <summary>
        /// Polls the master's firmware revision until it returns a non-zero value, then runs
        /// action. Each unsuccessful try, whether a zero revision or a failed read, sleeps 3
        /// seconds on the current thread and retries with count - 1. The default of 15 therefore
        /// allows 16 reads and about 45 seconds of waiting. When count reaches 0, the CantConnect
        /// message is shown.
        /// </summary>
        private void Reset_CheckConnection(LorvatixProgressForm form, Action action, Action actionAfterReset, int count = 15)
        {
            ConnectionHandler.RnetCommunicationHandler.ReadFirmwareRevision(delegate(ushort version)
            {
                // A revision of 0 is treated the same as no answer.
                if (version > 0)
                {
                    action.Execute();
                }
                else
                {
                    if (count > 0)
                    {
                        Thread.Sleep(3000);
                        // Each retry adds one level of recursion, bounded by count.
                        Reset_CheckConnection(form, action, actionAfterReset, count - 1);
                    }
                    else
                    {
                        // Giving up does not stop the flow: action is passed as the message's
                        // follow-up.
                        ShowMessage(form, TranslationKeys.CantConnect, () => action.Execute());
                    }
                }
            }, delegate
            {
                if (count > 0)
                {
                    Thread.Sleep(3000);
                    Reset_CheckConnection(form, action, actionAfterReset, count - 1);
                }
                else
                {
                    // The read-failure path ends the same way as the zero-revision path above.
                    ShowMessage(form, TranslationKeys.CantConnect, () => action.Execute());
                }
            });
        }

        #endregion
    }
}
