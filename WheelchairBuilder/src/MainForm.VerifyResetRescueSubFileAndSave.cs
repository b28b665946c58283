/*
 * Runs the wheelchair-side steps of verification, reset polling, master and node rescue, subfile
 * parameter writing and config saving as chains of asynchronous callbacks through
 * RnetCommunicationHandler. Each step starts a read or write and names the next method in its
 * success and failure callbacks, passing the dialog form, the caller's success and failure actions
 * and the log flag down the chain. Master verification runs from inhibit-out to master settings,
 * then optionally walks WheelchairSystem.Nodes one node at a time, reading info, serial number and
 * parameter buttons before taking the next. Node and LIN parameter lists are consumed from the
 * front as they are processed, so a completed walk leaves them empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MiriRio;
using static MiriRio.ConnectionHandler;
using static MiriRio.DialogResults;

namespace WheelchairBuilder
{
    public partial class MainForm : LorvatixMainForm
    {
        /// <summary>
        /// First step of master verification once the inhibit-out value is known. The status cell
        /// turns red for zero and green otherwise. A nonzero value continues to the master settings
        /// read; zero shows a warning and then fails verification through VerifyWheelchair_Failed.
        /// </summary>
        private void Verify_Ics3_Master_HandleInhibitOut(LorvatixDialogResultForm form, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, byte inhibitOut, bool log, bool writeSettingsIfRequired)
        {
            InvokeSetTextBackColorAndIsEnabled(_statusTableCanNode.LabelValue, inhibitOut == 0 ? LorvatixColors.Red : LorvatixColors.Green, true, inhibitOut);

            // If contactors are closed, verify wheelchair master continue with verification
            if (inhibitOut > 0)
            {
                // Both outcomes of the settings read stay inside the chain: the count of
                // downloaded settings goes to the next handler, and a read failure fails the whole
                // verification.
                RnetCommunicationHandler.ReadMasterSettings(new Action<ushort>(settingsDownloaded => Verify_Ics3_Master_HandleSettingsDownloaded(form, onlyVerifyMaster, actionSucceeded, actionFailed, settingsDownloaded, log, writeSettingsIfRequired)), new Action(() => VerifyWheelchair_Failed(form, actionFailed)));
            }
            else // Show failed and verify wheelchair master again (will come into this method again)
            {
                ShowMessage(form, TranslationKeys.INHIBIT_OUT_WARNING, new Action(() => VerifyWheelchair_Failed(form, actionFailed)));
            }
        }

        /// <summary>
        /// A positive settingsDownloaded counts as a readable master. With onlyVerifyMaster the
        /// chain ends here. Otherwise node verification starts, with DefaultNodeCentres passed
        /// along as the positions for every node handler. Zero fails verification.
        /// </summary>
        private void Verify_Ics3_Master_HandleSettingsDownloaded(LorvatixDialogResultForm form, bool onlyVerifyMaster, Action actionSucceeded, Action actionFailed, ushort settingsDownloaded, bool log, bool writeSettingsIfRequired)
        {
            // If the master settings can be read the profile is readable, contactors closed - verification is succeeded
            if (settingsDownloaded > 0)
            {
                // This has to happen before Verify_Ics3_Succeeded, because that method diffs
                // Profile.Current.MasterSettings against the loaded configuration.
                Profile.Current.MasterSettings = WheelchairSystem.Master.Settings;

                if (onlyVerifyMaster)
                {
                    WheelchairSystem.MasterVerified = true;
                    Verify_Ics3_Succeeded(form, actionSucceeded, actionFailed, log, writeSettingsIfRequired);
                }
                else
                {
                    WheelchairSystem.MasterVerified = true;
                    Verify_Ics3_Node_HandleNextNode(form, actionSucceeded, actionFailed, DefaultNodeCentres, log);
                }
            }
            else
            {
                VerifyWheelchair_Failed(form, actionFailed);
            }
        }

        /// <summary>
        /// Common end of a successful verification. It marks the status green, optionally writes
        /// the read master settings back into the loaded configuration, closes the form and runs
        /// actionSucceeded. The node walk always passes writeSettingsIfRequired as false, so the
        /// configuration is only updated on the master-only path.
        /// </summary>
        private void Verify_Ics3_Succeeded(LorvatixDialogResultForm form, Action actionSucceeded, Action actionFailed, bool log, bool writeSettingsIfRequired)
        {
            InvokeSetTextBackColorAndIsEnabled(_statusInfoControlIcs3Verification.LabelValue, LorvatixColors.Green, true, TranslationKeys.VERIFIED_SUCCESSFULLY);
            // When using Verify when opening the tool this should be skipped as we want to download the settings without modifying the configuration
            if (Program.PublicSettings.Ics3UpdateMasterSettingsConfiguration && writeSettingsIfRequired)
            {
                // Compares the profile's master settings with the configuration file's master
                // settings. The flag passed as the second argument depends on hasPdf.
                var changes = Profile.Current.MasterSettings.GetSettingsDifferences(Program.FileHandler.ConfigurationFileIcs3.ConfigurationMasterSettings, !hasPdf);
                if (Program.PublicSettings.Ics3UpdateMasterSettingsConfiguration && changes.Any())
                {
                    // The configuration receives a Copy() of the profile's settings rather than
                    // the profile's own instance, and the file path is then marked as edited. If
                    // no difference was found, the configuration and edit state are left alone.
                    Program.FileHandler.ConfigurationFileIcs3.ConfigurationMasterSettings = Profile.Current.MasterSettings.Copy();
                    SetCurrentFilePathToEdited();
                }
            }

            // The form is closed before actionSucceeded runs, so that callback can open its own
            // dialogs. EndOfExecution is called only when log is false.
            InvokeCloseAndDispose(form);
            ExtensionMethods.Execute(actionSucceeded);
            if (!log)
            {
                EndOfExecution();
            }
        }

        /// <summary>
        /// Processes one node per call by taking the first entry of WheelchairSystem.Nodes. The
        /// handler then comes back here through its callbacks until the list is empty. A failed
        /// info read still goes to Verify_Ics3_Node_HandleNodeInfo, with success false and nodeInfo
        /// 0, so optional nodes can be skipped there instead of failing.
        /// </summary>
        private void Verify_Ics3_Node_HandleNextNode(LorvatixDialogResultForm form, Action actionSucceeded, Action actionFailed, Dictionary<short, KeyValuePair<short, short>> positions, bool log)
        {
            // Next node if any exist
            if (WheelchairSystem.Nodes.Any())
            {
                var node = WheelchairSystem.Nodes.First();
                // The node is removed before its info is read, so a node is never read twice.
                // After a full walk the list is empty.
                WheelchairSystem.Nodes.RemoveFirst();

                RnetCommunicationHandler.ReadNodeInfo(node, new Action<ushort>(nodeInfo => Verify_Ics3_Node_HandleNodeInfo(form, actionSucceeded, actionFailed, node, positions, true, nodeInfo, log)), new Action(() => Verify_Ics3_Node_HandleNodeInfo(form, actionSucceeded, actionFailed, node, positions, false, 0, log)));
            }
            else // All nodes are verified - wheelchair verification is succeeded
            {
                WheelchairSystem.NodesVerified = true;
                Verify_Ics3_Succeeded(form, actionSucceeded, actionFailed, log, false);
            }
        }

        /// <summary>
        /// On a successful read, records the node's firmware identifier and goes on to read its
        /// serial number. On a failed read, the else-if chain decides whether a missing node is
        /// tolerated, which means skipping to the next node, or whether verification fails with a
        /// message. Branch order matters. For example, under a TDM profile an unreadable
        /// AttendantAccessCan node reaches the TDM branch first and is skipped instead of warned
        /// about.
        /// </summary>
        private void Verify_Ics3_Node_HandleNodeInfo(LorvatixDialogResultForm form, Action actionSucceeded, Action actionFailed, WheelchairNode node, Dictionary<short, KeyValuePair<short, short>> positions, bool success, ushort nodeInfo, bool log)
        {
            // If node info can be read the node is present, the configuration is valid and compatilble with any positions - go checking the serial number
            if (success)
            {
                // 65535 is only an initial value; both branches below overwrite it.
                ushort primaryAndConfigNumber = 65535;
                // && binds tighter than ||, so nodeInfo >= 3860 restricts only the
                // ClassicDriveControl/Cdc group. The charger/Cid group and the long third group
                // are always repacked whatever nodeInfo is. The ranges rely on the numeric
                // ordering of the SystemId values.
                if ((node.SystemId == SystemId.ChargerNonCanBus || (node.SystemId >= SystemId.Cid && node.SystemId <= SystemId.Cid11))
                 || (node.SystemId == SystemId.ClassicDriveControl || (node.SystemId >= SystemId.Cdc && node.SystemId <= SystemId.Cdc03)) && nodeInfo >= 3860 ||
                 (node.SystemId == SystemId.ProfileStore || node.SystemId == SystemId.AccessoryStore || node.SystemId == SystemId.SeatingMotionManagement || node.SystemId == SystemId.SinusInductionDan || node.SystemId == SystemId.SinusInductionUpMinus || node.SystemId == SystemId.SinusInductionUpPlus || (node.SystemId >= SystemId.DriveControl && node.SystemId <= SystemId.DriveControl2) || node.SystemId == SystemId.DriveControl3 || node.SystemId == SystemId.MobilityVehicleControl || node.SystemId == SystemId.MobilityVehicleControl4Wheel || node.SystemId == SystemId.MobilityVehicleControlRearWheel || node.SystemId == SystemId.SecondaryActuatorGroup || node.SystemId == SystemId.SecondaryActuatorGroup2 || node.SystemId == SystemId.SecondaryActuatorGroup3 || node.SystemId == SystemId.SecondaryFunctionGroup || node.SystemId == SystemId.SecondaryFunctionGroup2 || (node.SystemId >= SystemId.SeatingActuatorGroup && node.SystemId <= SystemId.SeatingActuatorGroup5) || (node.SystemId >= SystemId.SeatingPositionGroup && node.SystemId <= SystemId.SeatingSpeedGroup5)))
                {
                    // nodeInfo is split into the top 5 bits as major, bits 10–8 as minor and the
                    // low byte as build. For example, 0x1A05 (6661) gives major 3, minor 2 and
                    // build 5.
                    byte major = (byte)(nodeInfo >> 11);
                    byte minor = (byte)((nodeInfo >> 8) & 7);
                    byte build = (byte)(nodeInfo & 0x00FF);

                    // Repacks the fields as round(major/4) in bits 15–11, build&7 in bits 10–8,
                    // minor in bits 7–5 and major&3 in bits 1–0, with bits 4–2 left zero. For
                    // major 3, minor 2 and build 5 this gives 1<<11 + 5<<8 + 2<<5 + 3 = 2048 +
                    // 1280 + 64 + 3 = 3395. Math.Round rounds halves to even, so major 2 gives 0
                    // and major 6 gives 2.
                    primaryAndConfigNumber = (ushort)(((byte)Math.Round(major / 4.0) & 31) << 11 | (build & 7) << 8 | (minor & 7) << 5 | (major & 3));
                    // Repacked values are recorded through WheelchairNode.GetIdString. Other node
                    // types below record nodeInfo as a plain decimal string.
                    recordedFirmwares.Add(WheelchairNode.GetIdString(primaryAndConfigNumber));
                }
                else
                {
                    primaryAndConfigNumber = nodeInfo;
                    recordedFirmwares.Add(primaryAndConfigNumber.ToString());
                }

                // Verify node serial number
                RnetCommunicationHandler.ReadNodeSerialNumber(node.Address, node.RnetAddress, e => { }, newSerialNumber =>
                {
                    // A serial number of 0 marks the cell red. Whether the cell is enabled follows
                    // AllowSerialNumberChange, and the chain continues to the parameter-button
                    // step whatever serial number was read.
                    InvokeSetTextBackColorAndIsEnabled(_statusTableNodes[3, node.SystemId], newSerialNumber == 0 ? LorvatixColors.Red : LorvatixColors.DefaultBackColor, Program.PublicSettings.AllowSerialNumberChange, newSerialNumber.ToString());
                    Verify_Ics3_Node_Continue2(form, actionSucceeded, actionFailed, node, positions, log);
                }, true);
            }
            else if (node.SystemId == SystemId.ProfileStore && Profile.Current.HasProfileStore)
            {
                Verify_Ics3_Node_HandleNextNode(form, actionSucceeded, actionFailed, positions, log);
            }
            else if (node.SystemId == SystemId.DriveControl3 && Profile.Current.HasLegacyDriveControl3)
            {
                Verify_Ics3_Node_HandleNextNode(form, actionSucceeded, actionFailed, positions, log);
            }
            else if (node.SystemId == SystemId.SeatingMotionManagement && !Profile.Current.Nodes.Any(n => n.SystemId == SystemId.SeatingMotionManagement))
            {
                Verify_Ics3_Node_HandleNextNode(form, actionSucceeded, actionFailed, positions, log);
            }
            else if (node.SystemId == SystemId.SeatingSpeedGroup5 && !Profile.Current.Nodes.Any(n => n.SystemId >= SystemId.SeatingSpeedGroup && n.SystemId <= SystemId.SeatingSpeedGroup4))
            {
                Verify_Ics3_Node_HandleNextNode(form, actionSucceeded, actionFailed, positions, log);
            }
            else if (node.SystemId == SystemId.SeatingPositionGroup5 && !Profile.Current.Nodes.Any(n => n.SystemId >= SystemId.SeatingPositionGroup && n.SystemId <= SystemId.SeatingPositionGroup4))
            {
                Verify_Ics3_Node_HandleNextNode(form, actionSucceeded, actionFailed, positions, log);
            }
            else if (node.SystemId == SystemId.ApplicationCommunicationInterface && Program.PublicSettings.VerifyAci)
            {
                Verify_Ics3_Node_HandleNextNode(form, actionSucceeded, actionFailed, positions, log);
            }
            else if (Profile.Current.IsTdm && node.SystemId != SystemId.TdmLeft && node.SystemId != SystemId.TdmRight)
            {
                Verify_Ics3_Node_HandleNextNode(form, actionSucceeded, actionFailed, positions, log);
            }
            else if (node.SystemId == SystemId.AttendantAccessCan)
            {
                ShowMessage(form, Translate(TranslationKeys.ATTENDING_ACCESS_CAN_VALUES_WARNING), new Action(() => VerifyWheelchair_Failed(form, actionFailed)));
            }
            else
            {
                ShowMessage(form, TranslationKeys.PLEASE_CHECK_NODES_CONNECTIONS, new Action(() => VerifyWheelchair_Failed(form, actionFailed)));
            }
        }

        /// <summary>
        /// Reads parameter buttons only for node types outside the excluded IDs and ranges below,
        /// which again rely on SystemId ordering. Excluded types go straight to the next node. A
        /// failed button read fails the whole verification rather than skipping the node.
        /// </summary>
        private void Verify_Ics3_Node_Continue2(LorvatixDialogResultForm form, Action actionSucceeded, Action actionFailed, WheelchairNode node, Dictionary<short, KeyValuePair<short, short>> positions, bool log)
        {
            if (node.SystemId != SystemId.ClassicDriveControl
                && node.SystemId != SystemId.ChargerNonCanBus
                && (node.SystemId < SystemId.ChargerRightRearNonCanBus || node.SystemId > SystemId.Ics3DualActuatorModuleDanRear)
                && (node.SystemId < SystemId.Cdc || node.SystemId > SystemId.Cdc03)
                && (node.SystemId < SystemId.Cid || node.SystemId > SystemId.Cid11))
            {
                RnetCommunicationHandler.ReadNodeParameterButtons(node, new Action<ushort>(buttons => Verify_Ics3_Node_HandleParameterButtons(form, actionSucceeded, actionFailed, node, positions, buttons, log)), new Action(() => VerifyWheelchair_Failed(form, actionFailed)));
            }
            else
            {
                Verify_Ics3_Node_HandleNextNode(form, actionSucceeded, actionFailed, positions, log);
            }
        }

        /// <summary>
        /// Closes and disposes the form on MainForm's thread, marshalling through Invoke when the
        /// caller runs on another thread. Dialog-result forms are passed in here as well.
        /// </summary>
        private void InvokeCloseAndDispose(LorvatixProgressForm form)
        {
            if (form.InvokeRequired)
            {
                Invoke(new Action<LorvatixProgressForm>(p => { p.Close(); p.Dispose(); }), form);
            }
            else
            {
                form.Close();
                form.Dispose();
            }
        }

        /// <summary>
        /// Polls the connection by reading the temperature. The first successful read runs action
        /// and leaves the form open for it. Each failure sleeps 500 ms on the callback's thread,
        /// decrements count and retries. With count 3 there are three attempts and 1.5 s of
        /// sleeping before giving up. A count of 1 or less allows a single attempt. When attempts
        /// run out, the progress form is stopped and closed and actionAfterReset runs.
        /// </summary>
        private void Reset_CheckConnection(LorvatixProgressForm form, Action action, Action actionAfterReset, int count)
        {
            RnetCommunicationHandler.ExecuteCommunicationAction(RnetCommunicationHandler.ReadTemperature, data => ExtensionMethods.Execute(action), () =>
            {
                Thread.Sleep(500);
                count--;
                if (count > 0)
                {
                    Reset_CheckConnection(form, action, actionAfterReset, count);
                }
                else
                {
                    form.StopProgress();
                    InvokeCloseAndDispose(form);
                    ExtensionMethods.Execute(actionAfterReset);
                }
            });
        }

        /// <summary>
        /// Collects what it can from the master before handing over to the rescue handler: it
        /// enters configuration mode, then reads the wheelchair serial, the device serial and the
        /// stored config file in that order. Each failure callback passes on the values gathered so
        /// far, using an empty string for a missing text value and -1 for a missing serial. The
        /// second connection callback goes to the handler with nothing collected. The first only
        /// stops progress and shows the message.
        /// </summary>
        public void RescueMaster_ButtonClick()
        {
            var form = StartProgress(TranslationKeys.PLEASE_CONNECT_AND_START_WHEELCHAIR);
            form.Total = 100;
            form.StartProgress(100);
            ConnectToPortAndExecuteAction(message => {
                form.StopProgress();
                ShowMessage(form, message);
            }, message => RescueMaster_HandleSerialNumberAndStoredConfigFile(form, string.Empty, -1, string.Empty), () => RnetCommunicationHandler.WriteConfigurationMode(true, modeChanged => RnetCommunicationHandler.ReadWheelchairSerialNumber(wheelchairSerial => RnetCommunicationHandler.ReadSerialNumber(serial => RnetCommunicationHandler.ReadStoredConfigFile(configFile => RescueMaster_HandleSerialNumberAndStoredConfigFile(form, wheelchairSerial, (int)serial, configFile), () => RescueMaster_HandleSerialNumberAndStoredConfigFile(form, wheelchairSerial, (int)serial, string.Empty)), () => RescueMaster_HandleSerialNumberAndStoredConfigFile(form, wheelchairSerial, -1, string.Empty)), () => RescueMaster_HandleSerialNumberAndStoredConfigFile(form, string.Empty, -1, string.Empty)), () => RescueMaster_HandleSerialNumberAndStoredConfigFile(form, string.Empty, -1, string.Empty)), true);
        }

        /// <summary>
        /// Enters configuration mode, then programs the file named by file.Key using
        /// SystemId.MasterAll and input.Value1. After a successful write the rescue form is closed.
        /// Success and write failure both end in a reset followed by re-verification, but only when
        /// an ICS3 configuration is loaded. _rescueNodeForm is cleared on every outcome.
        /// </summary>
        public void RescueNode_ButtonClick(KeyValuePair<string, int> file, DialogResults.Generic<uint, string> input)
        {
            ConnectToPortAndExecuteAction(message =>
            {
                ShowMessage(_rescueNodeForm, message);
                _rescueNodeForm = null;
            }, () => RnetCommunicationHandler.WriteConfigurationMode(true, modeChanged =>
            {
                RnetCommunicationHandler.ProgramNode(file.Key, SystemId.MasterAll, input.Value1, () =>
                {
                    InvokeCloseAndDispose(_rescueNodeForm);
                    _rescueNodeForm = null;
                    Reset(false, true, () =>
                    {
                        if (Program.FileHandler.ConfigurationFileIcs3 != null)
                        {
                            Verify_ButtonClick(true, false, null, null, true, false);
                        }
                    });
                }, () =>
                {
                    ShowMessage(_rescueNodeForm, TranslationKeys.VERIFY_FAILED_TRY_AGAIN, () =>
                    {
                        Reset(false, true, () =>
                        {
                            if (Program.FileHandler.ConfigurationFileIcs3 != null)
                            {
                                Verify_ButtonClick(true, false, null, null, true, false);
                            }
                        });
                    });
                    // ShowMessage already received the form reference as an argument, so clearing
                    // the field here does not affect the dialog that was just opened.
                    _rescueNodeForm = null;
                });
            }, () =>
            {
                ShowMessage(_rescueNodeForm, TranslationKeys.VERIFY_FAILED_TRY_AGAIN);
                _rescueNodeForm = null;
            }), true);
        }

        /// <summary>
        /// Reads the wheelchair serial number before continuing the subfile flow. When
        /// Program.ProvidedSerialNumber is positive, that number is written to the wheelchair and
        /// shown in green, and the value read is ignored. Otherwise the value read is checked with
        /// IsValidSerialNumber and coloured green or red. Either way the flow continues; only a
        /// failed read stops it with actionFailed.
        /// </summary>
        private void SubFile_Ics3_HandleWheelchairSerialNumber(LorvatixDialogResultForm form, Action<bool, bool> actionSucceeded, Action actionFailed, List<string> paths, string path, bool anythingWritten)
        {
            RnetCommunicationHandler.ReadWheelchairSerialNumber(serial =>
            {
                bool validSerial;
                if (Program.ProvidedSerialNumber > 0)
                {
                    RnetCommunicationHandler.WriteWheelchairSerialNumber(Program.ProvidedSerialNumber);
                    validSerial = true;
                    InvokeSetTextAndBackColor(_startInfoControlWheelchairSerialNumber.LabelValue, LorvatixColors.Green, Program.ProvidedSerialNumber.ToString());
                }
                else
                {
                    validSerial = EnvironmentHandler.GlobalSettings.IsValidSerialNumber(serial);
                    InvokeSetTextAndBackColor(_startInfoControlWheelchairSerialNumber.LabelValue, validSerial ? LorvatixColors.Green : LorvatixColors.Red, serial.ToString());
                }
                SubFile_HandleWheelchairSerialNumber_Continue(form, actionSucceeded, actionFailed, paths, path, anythingWritten);
            }, () => {
                ShowMessage(form, TranslationKeys.VERIFY_FAILED_TRY_AGAIN, actionFailed);
            });
        }

        /// <summary>
        /// Writes the entry's LIN parameters one per call, consuming entry.LinParameters from the
        /// front and calling itself again after each successful write. When the list is empty it
        /// moves to the next subfile entry. Any failed node read, failed write or missing parameter
        /// shows a message and calls actionFailed, which stops the remaining parameters.
        /// </summary>
        private void SubFile_Ics3_HandleNextLinParameter(LorvatixDialogResultForm form, Action<bool, bool> actionSucceeded, Action actionFailed, List<SubFileEntry> entries, SubFileEntry entry, List<List<KeyValuePair<string, string>>> linParameters, List<string> paths, bool anythingWritten)
        {
            SubFileEntryLinParameter par;
            if(entry.LinParameters.Any())
            {
                par = entry.LinParameters.First();
                entry.LinParameters.RemoveFirst();
            }
            else
            {
                // All lin parameters (and value info if available) has been extracted and written
                SubFile_Ics3_HandleNextSubFileEntry(form, actionSucceeded, actionFailed, entries, paths, true);
                return;
            }

            // Read node
            RnetCommunicationHandler.ReadNode((byte)par.FunctionId, (byte)par.FunctionTypeId, (byte)par.ActuatorTypeId, node =>
            {
                // Merges the two sources as (subfile value & Bitmask) | (node value & ~Bitmask),
                // so only the masked bits come from the subfile. For example, value 0x00F3 with
                // Bitmask 0x000F and node value 0x1230 gives 0x0003 | 0x1230 = 0x1233.
                ushort newValue = (ushort)par.Value;

                // Extract new value from subfile
                newValue &= par.Bitmask;

                // Insert other bits (overwrite subfile bits with node bits when using subfiles of older type with only a few controlled bits in the modified bitmask)
                switch (par.ParameterId)
                {
                    // The actuator parameters take the node's current bits from node.Settings.
                    // Note the mapping as coded: ActSpeedUp uses ActSpeedOut and ActSpeedDown uses
                    // ActSpeedIn.
                    case (int)WheelchairParameterIndexId.ActMask:
                        newValue |= (ushort)((ushort)node.Settings.ActErrorsMask & ~par.Bitmask);
                        break;
                    case (int)WheelchairParameterIndexId.ActSpeedUp:
                        newValue |= (ushort)((ushort)node.Settings.ActSpeedOut & ~par.Bitmask);
                        break;
                    case (int)WheelchairParameterIndexId.ActSpeedDown:
                        newValue |= (ushort)((ushort)node.Settings.ActSpeedIn & ~par.Bitmask);
                        break;
                    case (int)WheelchairParameterIndexId.ActDefault:
                        newValue |= (ushort)((ushort)node.Settings.ActDefault & ~par.Bitmask);
                        break;
                    case (int)WheelchairParameterIndexId.ActMax:
                        newValue |= (ushort)((ushort)node.Settings.ActMax & ~par.Bitmask);
                        break;
                    case (int)WheelchairParameterIndexId.ActMin:
                        newValue |= (ushort)((ushort)node.Settings.ActMin & ~par.Bitmask);
                        break;
                    default:
                        // Any other parameter takes its current bits from the node parameter with
                        // a matching Index. If no such parameter exists, the merge is abandoned
                        // and nothing is written.
                        if (node.Parameters.Any(p => p.Index == par.ParameterId))
                        {
                            var nodeParameter = node.Parameters.First(p => p.Index == par.ParameterId);
                            newValue |= (ushort)((ushort)nodeParameter.Data & ~par.Bitmask);
                        }
                        else
                        {
                            LogHandler.Log("Could not find parameter with ID {0}", par.ParameterId);
                            ShowMessage(form, TranslationKeys.VERIFY_FAILED_TRY_AGAIN, actionFailed);
                            return;
                        }
                        break;
                }

                // Write new value
                RnetCommunicationHandler.WriteParameterListEntry((byte)par.FunctionId, (byte)par.FunctionTypeId, (byte)par.ActuatorTypeId, (byte)par.ParameterId, (byte)par.ParameterLength, (uint)newValue, () => SubFile_Ics3_HandleNextLinParameter(form, actionSucceeded, actionFailed, entries, entry, linParameters, paths, true), () =>
                {
                    ShowMessage(form, TranslationKeys.VERIFY_FAILED_TRY_AGAIN, actionFailed);
                });
            }, () => ShowMessage(form, TranslationKeys.VERIFY_FAILED_TRY_AGAIN, actionFailed));
        }

        /// <summary>
        /// Chooses the save format from the extension, compared case-insensitively. For .ics4cfg, a
        /// loaded ICS3 configuration is converted into a new ConfigurationFileIcs4 and saved;
        /// otherwise the loaded ICS4 configuration is saved to the path. Any other extension writes
        /// the ICS3 entries. Because actionSucceeded runs inside the try, an exception it throws is
        /// also logged and followed by actionFailed.
        /// </summary>
        private void SaveConfigFile(string file, Action<string> actionSucceeded, Action actionFailed)
        {
            try
            {
                if (file.ToLower().EndsWith(".ics4cfg"))
                {
                    if (Program.FileHandler.ConfigurationFileIcs3 != null)
                    {
                        new ConfigurationFileIcs4(file, Program.FileHandler.ConfigurationFileIcs3, null).Save(string.Empty);
                    }
                    else if (Program.FileHandler.ConfigurationFileIcs4 != null)
                    {
                        Program.FileHandler.ConfigurationFileIcs4.Save(file);
                    }
                    else
                    {
                        ShowMessage(null, TranslationKeys.NOT_CONFIG_FILE_LOADED);
                    }
                }
                else
                {
                    Program.FileHandler.ConfigurationFileIcs3.WriteEntries(file);

                    // A path missing from the summary file, compared case-insensitively, is added
                    // with the configuration's wheelchair type. The list is then re-sorted by path
                    // and the summary is saved. Paths already listed leave the summary untouched.
                    if (!Program.FileHandler.ConfigurationSummaryFile.Files.Any(f => f.Path.Equals(file, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        Program.FileHandler.ConfigurationSummaryFile.AddWheelchairType(file, Program.FileHandler.ConfigurationFileIcs3.Type, true);
                        Program.FileHandler.ConfigurationSummaryFile.Files = Program.FileHandler.ConfigurationSummaryFile.Files.OrderBy(f => f.Path).ToList();
                        Program.FileHandler.ConfigurationSummaryFile.Save(Program.FileHandler.ConfigurationSummaryFilePath);
                    }
                }

                LogHandler.Log("Saved as {0}", file);
                ExtensionMethods.Execute(actionSucceeded, file);
            }
            catch (Exception exception)
            {
                LogHandler.Log("Exception: {0} when saving file: {1}", exception.Message, file);
                ExtensionMethods.Execute(actionFailed);
            }
        }
    }
}
