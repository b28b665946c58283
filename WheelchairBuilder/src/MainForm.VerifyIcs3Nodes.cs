/*
 * Verifies the wheelchair's nodes one at a time by chaining asynchronous RnetCommunicationHandler
 * reads. Most of these reads take a success callback and a failure callback that both lead to the
 * next handler, with the failure callback passing false and a zero value. A single WheelchairNode
 * is carried through the chain: node.Success combines every read result by logical AND, and its
 * row in _statusTableNodes is filled as values arrive (columns 0 to 7 hold id, node type,
 * function, serial number, firmware, item number, error or position action, and status). Each
 * round ends by calling Verify_Ics3_Node_HandleNextNode again, so WheelchairSystem.Nodes grows by
 * one per round and its count acts as the loop counter. Once 14 nodes exist, configuration mode is
 * switched off and Verify_Ics3_Succeeded runs; a failed required-flag read, serial write or
 * error-mask read leaves through VerifyWheelchair_Failed instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MiriRio;

namespace WheelchairBuilder
{
    public partial class MainForm : LorvatixMainForm
    {
        /// <summary>
        /// Starts one verification round. While fewer than 14 nodes are recorded it creates the
        /// next node and begins its read chain; otherwise it finishes the whole verification. The
        /// form, callbacks, positions and log flag are passed unchanged through every handler so
        /// that the last round can reach Verify_Ics3_Succeeded or VerifyWheelchair_Failed.
        /// </summary>
        private void Verify_Ics3_Node_HandleNextNode(LorvatixDialogResultForm form, Action actionSucceeded, Action actionFailed, Dictionary<short, KeyValuePair<short, short>> positions, bool log)
        {
            // The count doubles as the next id: with 3 nodes recorded the new node is built with
            // 4, so rounds starting from an empty list cover ids 1 to 14.
            if (WheelchairSystem.Nodes.Count < 14)
            {
                // SoftwareNotDetected in green is the status a node keeps when no later step
                // replaces it, for example when its reads fail and it has no Function.
                var node = new WheelchairNode(WheelchairSystem.Nodes.Count + 1, Program.FileHandler.ConfigurationFileIcs3.WheelchairDefinition)
                {
                    Status = TranslationKeys.SoftwareNotDetected,
                    StatusColor = LorvatixColors.Green,
                };
                WheelchairSystem.Nodes.Add(node);
                // positions is keyed by system id; a node without an entry keeps its default
                // Position.
                if (positions.Any(p => p.Key == node.SystemId))
                {
                    node.Position = positions.First(p => p.Key == node.SystemId).Value;
                }

                // The row is marked NotVerified in yellow before any read, so the table shows the
                // node as in progress; later handlers overwrite column 7 with the final status.
                InvokeSetText(_statusTableNodes[0, node.SystemId], node.SystemId.ToString());
                InvokeSetIsEnabled(_statusTableNodes[2, node.SystemId], true);
                InvokeSetToolTip(_statusTableNodes[2, node.SystemId], TranslationKeys.FunctionToolTip, node.SystemId);
                InvokeSetTextAndBackColor(_statusTableNodes[7, node.SystemId], LorvatixColors.Yellow, TranslationKeys.NotVerified);

                // This is the first read of the chain. A failed read passes 0 as the node info and
                // clears node.Success, so the detailed reads are skipped in
                // Verify_Ics3_Node_HandleNodeType.
                ConnectionHandler.RnetCommunicationHandler.ReadNodeInfo(node.SystemId, nodeInfo =>
                    Verify_Ics3_Node_HandleNodeInfo(form, actionSucceeded, actionFailed, node, positions, true, nodeInfo, log), () =>
                    Verify_Ics3_Node_HandleNodeInfo(form, actionSucceeded, actionFailed, node, positions, false, 0, log));
            }
            else
            {
                // Reached once Nodes holds 14 entries. NodesVerified is set before configuration
                // mode is left, so it is already true when Verify_Ics3_Succeeded runs.
                WheelchairSystem.NodesVerified = true;

                ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(false, () =>
                    Verify_Ics3_Succeeded(form, actionSucceeded, actionFailed, log, false));
            }
        }

        /// <summary>
        /// Stores the node info word as FunctionNodeIndex (0 if the read failed) and moves on to
        /// the node type read regardless of success.
        /// </summary>
        private void Verify_Ics3_Node_HandleNodeInfo(LorvatixDialogResultForm form, Action actionSucceeded, Action actionFailed, WheelchairNode node, Dictionary<short, KeyValuePair<short, short>> positions, bool success, ushort nodeInfo, bool log)
        {
            // The &= makes one failure sticky: once any read in the chain has failed, node.Success
            // stays false for the rest of the round.
            node.Success &= success;
            node.FunctionNodeIndex = nodeInfo;
            ConnectionHandler.RnetCommunicationHandler.ReadNodeType(node.SystemId, nodeType =>
                Verify_Ics3_Node_HandleNodeType(form, actionSucceeded, actionFailed, node, positions, true, nodeType, log), () =>
                Verify_Ics3_Node_HandleNodeType(form, actionSucceeded, actionFailed, node, positions, false, 0, log));
        }

        /// <summary>
        /// Decides whether the detailed reads continue. If every read so far succeeded, it goes on
        /// with the function id. Otherwise it skips the function id, actuator type, serial number
        /// and firmware reads and settles the status here.
        /// </summary>
        private void Verify_Ics3_Node_HandleNodeType(LorvatixDialogResultForm form, Action actionSucceeded, Action actionFailed, WheelchairNode node, Dictionary<short, KeyValuePair<short, short>> positions, bool success, byte nodeTypeId, bool log)
        {
            node.Success &= success;
            node.NodeTypeId = nodeTypeId;
            // IsMissing starts true and is cleared only in Verify_Ics3_Node_HandleRevision when
            // FunctionNodeIndex > 0. Every node that takes the failure branch therefore stays
            // missing, and Verify_Ics3_Node_Continue2 will not read its error mask.
            node.IsMissing = true;

            if (node.Success)
            {
                ConnectionHandler.RnetCommunicationHandler.ReadFunctionId(node.SystemId, functionId =>
                    Verify_Ics3_Node_HandleFunctionId(form, actionSucceeded, actionFailed, node, positions, true, functionId, log), () =>
                    Verify_Ics3_Node_HandleFunctionId(form, actionSucceeded, actionFailed, node, positions, false, 0, log));
            }
            else
            {
                if (node.Function != null)
                {
                    // The required flag is read only when the configuration defines a function
                    // node for this slot and that node is not of type RNET_FT or RNET_SFM; other
                    // failed nodes fall through to InvalidValue.
                    if (node.FunctionNodeIndex > 0 && node.FunctionNode != null && node.FunctionNode.NodeTypeId != (uint)ConfigurationFileIcs3.NodeTypes.RNET_FT && node.FunctionNode.NodeTypeId != (uint)ConfigurationFileIcs3.NodeTypes.RNET_SFM)
                    {
                        ConnectionHandler.RnetCommunicationHandler.ReadNodeRequired(node.SystemId, required =>
                        {
                            // Only bit 0 of the returned word is tested, so 0x0003 counts as
                            // required and 0x0002 as not required.
                            if ((required & 0x0001) == 1)
                            {
                                node.Status = TranslationKeys.SoftwareNotDetectedRequired;
                                node.StatusColor = LorvatixColors.Red;
                            }
                            else
                            {
                                node.Status = TranslationKeys.SoftwareNotDetectedNotRequired;
                                node.StatusColor = LorvatixColors.Green;
                            }

                            Verify_Ics3_Node_Continue(form, actionSucceeded, actionFailed, node, positions, log);
                        }, () =>
                        {
                            // A failed required-flag read is the one failure in this handler that
                            // aborts the whole verification instead of moving on.
                            node.Status = TranslationKeys.RnetReadError;
                            node.StatusColor = LorvatixColors.Red;
                            InvokeSetTextAndBackColor(_statusTableNodes[7, node.SystemId], node.StatusColor, node.Status);
                            VerifyWheelchair_Failed(form, actionFailed);
                        });
                        // The return keeps the InvalidValue status below from overwriting the
                        // result of the asynchronous read; the chain continues inside that read's
                        // callbacks.
                        return;
                    }

                    // When Function is null, neither branch runs and the node keeps the green
                    // SoftwareNotDetected status it was created with.
                    node.Status = TranslationKeys.InvalidValue;
                    node.StatusColor = LorvatixColors.DefaultBackColor;
                }

                Verify_Ics3_Node_Continue(form, actionSucceeded, actionFailed, node, positions, log);
            }
        }

        /// <summary>
        /// Records the function id and continues with the actuator type. From here on, each read
        /// leads to the next one whatever its result.
        /// </summary>
        private void Verify_Ics3_Node_HandleFunctionId(LorvatixDialogResultForm form, Action actionSucceeded, Action actionFailed, WheelchairNode node, Dictionary<short, KeyValuePair<short, short>> positions, bool success, byte functionId, bool log)
        {
            node.Success &= success;
            node.FunctionId = functionId;

            ConnectionHandler.RnetCommunicationHandler.ReadActuatorType(node.SystemId, actuatorType =>
                Verify_Ics3_Node_HandleActuatorType(form, actionSucceeded, actionFailed, node, positions, true, actuatorType, log), () =>
                Verify_Ics3_Node_HandleActuatorType(form, actionSucceeded, actionFailed, node, positions, false, 0, log));
        }

        /// <summary>
        /// Stores the actuator type, then reads the serial number.
        /// </summary>
        private void Verify_Ics3_Node_HandleActuatorType(LorvatixDialogResultForm form, Action actionSucceeded, Action actionFailed, WheelchairNode node, Dictionary<short, KeyValuePair<short, short>> positions, bool success, ushort actuatorType, bool log)
        {
            node.Success &= success;
            node.ActuatorType = actuatorType;

            ConnectionHandler.RnetCommunicationHandler.ReadSerialNumber(node.SystemId, serial =>
                Verify_Ics3_Node_HandleNodeSerialNumber(form, actionSucceeded, actionFailed, node, positions, true, serial, log), () =>
                Verify_Ics3_Node_HandleNodeSerialNumber(form, actionSucceeded, actionFailed, node, positions, false, 0, log));
        }

        private void Verify_Ics3_Node_HandleNodeSerialNumber(LorvatixDialogResultForm form, Action actionSucceeded, Action actionFailed, WheelchairNode node, Dictionary<short, KeyValuePair<short, short>> positions, bool success, uint serial, bool log)
        {
            node.Success &= success;
            node.SerialNumber = serial;

            // The revision read's outcome is not folded into node.Success. A failed read only
            // leaves FirmwareRevision at 0, which the firmware checks in the next handler then
            // compare against the required revision.
            ConnectionHandler.RnetCommunicationHandler.ReadFirmwareRevision(node.SystemId, firmware =>
                    Verify_Ics3_Node_HandleRevision(form, actionSucceeded, actionFailed, node, positions, firmware, log), () =>
                    Verify_Ics3_Node_HandleRevision(form, actionSucceeded, actionFailed, node, positions, 0, log));
        }

        /// <summary>
        /// Nodes whose SystemId is below the number of configured functions are compared with the
        /// configuration. Nodes at or beyond that count skip every check and go straight to
        /// Verify_Ics3_Node_Continue, which handles them as extra nodes.
        /// </summary>
        private void Verify_Ics3_Node_HandleRevision(LorvatixDialogResultForm form, Action actionSucceeded, Action actionFailed, WheelchairNode node, Dictionary<short, KeyValuePair<short, short>> positions, ushort revision, bool log)
        {
            node.FirmwareRevision = revision;

            if (node.SystemId < Program.FileHandler.ConfigurationFileIcs3.WheelchairDefinition.Functions.Count)
            {
                if (node.FunctionNode != null && node.NodeType != null)
                {
                    var itemNumber = node.FunctionNode.ItemNumber;

                    // An actuator type of 0 is not checked. A non-zero type that the node type
                    // rejects for the configured item number marks the row as a read error. It
                    // then skips this node's remaining steps, including the serial prompt and the
                    // error-mask read, by starting the next round directly.
                    if (node.ActuatorType > 0 && !node.NodeType.IsValidActuatorType(node.ActuatorType, itemNumber))
                    {
                        LogHandler.Log("Node {0} has invalid actuator type {1} or item number {2}", node.SystemId, node.ActuatorType, itemNumber);
                        InvokeSetTextAndBackColor(_statusTableNodes[5, node.SystemId], LorvatixColors.Red, TranslationKeys.RnetReadError);
                        node.Status = TranslationKeys.RnetReadError;
                        node.StatusColor = LorvatixColors.Red;
                        InvokeSetTextAndBackColor(_statusTableNodes[7, node.SystemId], node.StatusColor, node.Status);

                        Verify_Ics3_Node_HandleNextNode(form, actionSucceeded, actionFailed, positions, log);
                        return;
                    }

                    // Columns 1 and 4 first show the configured node type name and the required
                    // firmware revision from FunctionNode; column 4 is overwritten below with the
                    // revision actually read once the node type is verified.
                    InvokeSetText(_statusTableNodes[1, node.SystemId], node.FunctionNodeIndex > 0 ? node.NodeType.Name : string.Empty);
                    InvokeSetTextAndIsEnabled(_statusTableNodes[4, node.SystemId], node.FunctionNodeIndex != 0, node.FunctionNodeIndex > 0 ? node.FunctionNode.FirmwareRevision.ToString() : string.Empty);
                    InvokeSetToolTip(_statusTableNodes[4, node.SystemId], node.FunctionNodeIndex > 0 ? TranslationKeys.FirmwareRevisionReadStart : TranslationKeys.InvalidValue, node.SystemId);
                }

                // A node that reported a FunctionNodeIndex of 0 skips the type and firmware checks
                // and keeps IsMissing true.
                if (node.FunctionNodeIndex > 0)
                {
                    // The type counts as verified only when the type id read from the node equals
                    // the one configured for its function node.
                    node.NodeTypeVerified = node.FunctionNode != null && node.FunctionNode.NodeTypeId == node.NodeTypeId;

                    if (node.NodeTypeVerified && node.FunctionNode != null)
                    {
                        // With UpdateOrDowngradeToRequired the revision must match exactly;
                        // otherwise any revision at or above the required one passes. For a
                        // required revision of 12, a node reporting 14 fails the first rule and
                        // passes the second, while 11 fails both.
                        node.FirmwareRevisionOk = Program.PublicSettings.NodeUpdateOption == UpdateOptions.UpdateOrDowngradeToRequired ? node.FirmwareRevision == node.FunctionNode.FirmwareRevision : node.FirmwareRevision >= node.FunctionNode.FirmwareRevision;
                        // An update is flagged when GetFirmwarePath, called with the configured
                        // file name, the required revision and the node's revision plus one,
                        // returns a non-empty key.
                        node.FirmwareUpdateAvailable = node.FunctionNode != null && GetFirmwarePath(node.FunctionNode.FirmwareFileName, node.FunctionNode.FirmwareRevision, node.FirmwareRevision + 1).Key.IsNotNullOrEmpty();

                        if (!node.FirmwareRevisionOk)
                        {
                            node.Status = TranslationKeys.IncompatibleComponent;
                            node.StatusColor = LorvatixColors.Red;
                        }

                        // The cell is light green when the revision passes and an update is
                        // available, green when it passes without one, and red when it fails.
                        InvokeSetTextBackColorAndIsEnabled(_statusTableNodes[4, node.SystemId], node.FirmwareRevisionOk ? node.FirmwareUpdateAvailable ? LorvatixColors.LightGreen : LorvatixColors.Green : LorvatixColors.Red, true, node.FirmwareRevision.ToString());
                        InvokeSetToolTip(_statusTableNodes[4, node.SystemId], TranslationKeys.FirmwareRevisionReadStart, node.SystemId);

                        // The name is compared case-insensitively with the name the global
                        // settings give for the function id read from the node. A mismatch sets
                        // WrongFunction, so when both checks fail the row shows WrongFunction
                        // rather than IncompatibleComponent.
                        if (!node.FunctionName.Equals(EnvironmentHandler.GlobalSettings.GetFunctionName(node.FunctionId), StringComparison.InvariantCultureIgnoreCase))
                        {
                            LogHandler.Log("Node {0} has invalid function {1}", node.SystemId, node.FunctionName);
                            InvokeSetBackColor(_statusTableNodes[2, node.SystemId], LorvatixColors.Red);
                            node.Status = TranslationKeys.WrongFunction;
                            node.StatusColor = LorvatixColors.Red;
                        }
                    }
                    else
                    {
                        // Reached when FunctionNode is null or the type ids differ. Column 7 is
                        // set here right away and set again from the same status in
                        // Verify_Ics3_Node_Continue.
                        LogHandler.Log("Node {0} has invalid node type {1}", node.SystemId, node.NodeTypeId);
                        InvokeSetBackColor(_statusTableNodes[1, node.SystemId], LorvatixColors.Red);
                        node.Status = TranslationKeys.RnetReadError;
                        node.StatusColor = LorvatixColors.Red;
                        InvokeSetTextAndBackColor(_statusTableNodes[7, node.SystemId], node.StatusColor, node.Status);
                    }

                    // Cleared for every node with a non-zero FunctionNodeIndex, even one whose
                    // type failed verification; Continue2 still skips the error-mask read for such
                    // a node because NodeTypeVerified is false.
                    node.IsMissing = false;

                    // Column 6 is enabled only for the node types listed here; any other type
                    // leaves it as it was.
                    switch (node.NodeTypeId)
                    {
                        // These five types get the node-error read action and its tooltip in
                        // column 6.
                        case (uint)ConfigurationFileIcs3.NodeTypes.RNET_JSM:
                        case (uint)ConfigurationFileIcs3.NodeTypes.RNET_ICM:
                        case (uint)ConfigurationFileIcs3.NodeTypes.RNET_ECU:
                        case (uint)ConfigurationFileIcs3.NodeTypes.RNET_SCM:
                        case (uint)ConfigurationFileIcs3.NodeTypes.RNET_ACCM:
                            InvokeSetIsEnabled(_statusTableNodes[6, node.SystemId], true);
                            InvokeSetToolTip(_statusTableNodes[6, node.SystemId], TranslationKeys.NodeErrorReadStart, node.SystemId);
                            break;
                        // The position cell starts the calibration, which takes only these types.
                        case NodeTypeIds.ACTUATOR:
                        case NodeTypeIds.LINEAR_ACTUATOR:
                        case NodeTypeIds.LINEAR_ACTUATOR_LEFT:
                        case NodeTypeIds.LINEAR_ACTUATOR_RIGHT:
                            InvokeSetIsEnabled(_statusTableNodes[6, node.SystemId], true);
                            break;
                    }
                }
            }

            // Every path except the invalid actuator type ends here, including nodes outside the
            // configured range.
            Verify_Ics3_Node_Continue(form, actionSucceeded, actionFailed, node, positions, log);
        }

        /// <summary>
        /// Finishes the visible row for one node and offers to write a serial number when the
        /// serial cell reads "0". It then passes control on: configured nodes go to
        /// Verify_Ics3_Node_Continue2, and extra nodes go straight to the next round.
        /// </summary>
        private void Verify_Ics3_Node_Continue(LorvatixDialogResultForm form, Action actionSucceeded, Action actionFailed, WheelchairNode node, Dictionary<short, KeyValuePair<short, short>> positions, bool log)
        {
            // Rows below the count of configured functions are compared against the configuration;
            // rows at or beyond it belong to nodes the configuration does not describe.
            if (node.SystemId < Program.FileHandler.ConfigurationFileIcs3.WheelchairDefinition.Functions.Count)
            {
                InvokeSetText(_statusTableNodes[2, node.SystemId], node.Function != null ? node.FunctionName : string.Empty);
                InvokeSetText(_statusTableNodes[1, node.SystemId], node.FunctionNodeIndex > 0 && node.NodeType != null ? node.NodeType.Name : string.Empty);

                if (node.Success)
                {
                    // A successful node shows its serial when it has a function node index, and
                    // also when its serial is 0, so the zero appears in red and can trigger the
                    // prompt below.
                    if (node.SerialNumber == 0 || node.FunctionNodeIndex > 0)
                    {
                        InvokeSetTextBackColorAndIsEnabled(_statusTableNodes[3, node.SystemId], node.SerialNumber == 0 ? LorvatixColors.Red : LorvatixColors.DefaultBackColor, Program.PublicSettings.AllowSerialNumberChange, node.SerialNumber.ToString());
                        InvokeSetToolTip(_statusTableNodes[3, node.SystemId], Program.PublicSettings.AllowSerialNumberChange ? TranslationKeys.SerialNumberWriteStart : TranslationKeys.InvalidValue, node.SystemId);
                    }
                }
                if (node.FunctionNodeIndex > 0 && node.FunctionNode != null)
                {
                    var itemNumber = node.FunctionNode.ItemNumber;
                    // Item numbers of 999999 and above leave the cell empty.
                    InvokeSetText(_statusTableNodes[5, node.SystemId], itemNumber < 999999 ? itemNumber.ToString() : string.Empty);
                }

                // A node whose software is absent but not required is shown in yellow across
                // columns 0 to 6, and its firmware cell is disabled.
                if (node.Status == TranslationKeys.SoftwareNotDetectedNotRequired)
                {
                    InvokeSetBackColor(_statusTableNodes[0, node.SystemId], LorvatixColors.Yellow);
                    InvokeSetBackColor(_statusTableNodes[1, node.SystemId], LorvatixColors.Yellow);
                    InvokeSetBackColor(_statusTableNodes[2, node.SystemId], LorvatixColors.Yellow);
                    InvokeSetBackColor(_statusTableNodes[3, node.SystemId], LorvatixColors.Yellow);
                    InvokeSetBackColor(_statusTableNodes[4, node.SystemId], LorvatixColors.Yellow);
                    InvokeSetBackColor(_statusTableNodes[5, node.SystemId], LorvatixColors.Yellow);
                    InvokeSetBackColor(_statusTableNodes[6, node.SystemId], LorvatixColors.Yellow);

                    InvokeSetIsEnabled(_statusTableNodes[4, node.SystemId], false);
                    InvokeSetToolTip(_statusTableNodes[4, node.SystemId], TranslationKeys.InvalidValue);
                }

                // Column 7 receives whatever status the earlier handlers settled on.
                InvokeSetTextAndBackColor(_statusTableNodes[7, node.SystemId], node.StatusColor, node.Status);

                // The prompt depends on the text column 3 currently shows rather than on
                // node.SerialNumber.
                var serialNumber0 = InvokeGetText(_statusTableNodes[3, node.SystemId]);
                if (serialNumber0 == "0")
                {
                    var value = new DialogResults.Generic<long>(0);
                    // Any dialog result other than OK skips the write and continues with the next
                    // step.
                    if (InvokeShowDialog(new LorvatixNumericInputForm(this, new List<string>
                    {
                        InvokeGetText(_statusTableNodes[2, node.SystemId]),
                        TranslationKeys.SerialNumberMissing.Translate()
                    }, value, EnvironmentHandler.RunningOnDevelopmentPc)) == DialogResult.OK)
                    {
                        // The entered long is cast to uint before writing. The cell is refreshed
                        // only after the write succeeds, and a failed write aborts the
                        // verification through VerifyWheelchair_Failed.
                        var newSerialNumber = (uint)value.Value;
                        ConnectionHandler.RnetCommunicationHandler.WriteSerialNumber(node.SystemId, newSerialNumber, () =>
                        {
                            InvokeSetTextBackColorAndIsEnabled(_statusTableNodes[3, node.SystemId], newSerialNumber == 0 ? LorvatixColors.Red : LorvatixColors.DefaultBackColor, Program.PublicSettings.AllowSerialNumberChange, newSerialNumber.ToString());
                            Verify_Ics3_Node_Continue2(form, actionSucceeded, actionFailed, node, positions, log);
                        }, () => VerifyWheelchair_Failed(form, actionFailed));
                    }
                    else
                    {
                        Verify_Ics3_Node_Continue2(form, actionSucceeded, actionFailed, node, positions, log);
                    }
                }
                else
                {
                    Verify_Ics3_Node_Continue2(form, actionSucceeded, actionFailed, node, positions, log);
                }
            }
            else
            {
                // Extra nodes that answered every read are shown with function and node type names
                // from the global settings and marked NodeNotConfigured in red; an unknown type id
                // shows the translated Unknown label in red.
                if (node.Success)
                {
                    InvokeSetText(_statusTableNodes[2, node.SystemId], EnvironmentHandler.GlobalSettings.GetFunctionName(node.FunctionId));

                    var nodeType = EnvironmentHandler.GlobalSettings.GetNodeType(node.NodeTypeId);
                    InvokeSetTextAndBackColor(_statusTableNodes[1, node.SystemId], nodeType != null ? LorvatixColors.DefaultBackColor : LorvatixColors.Red, nodeType != null ? nodeType.Name : TranslationKeys.Labels_Unknown.Translate());
                    InvokeSetTextBackColorAndIsEnabled(_statusTableNodes[3, node.SystemId], node.SerialNumber == 0 ? LorvatixColors.Red : LorvatixColors.DefaultBackColor, Program.PublicSettings.AllowSerialNumberChange, node.SerialNumber.ToString());
                    InvokeSetToolTip(_statusTableNodes[3, node.SystemId], Program.PublicSettings.AllowSerialNumberChange ? TranslationKeys.SerialNumberWriteStart : TranslationKeys.InvalidValue, node.SystemId);

                    node.Status = TranslationKeys.NodeNotConfigured;
                    node.StatusColor = LorvatixColors.Red;
                    InvokeSetTextAndBackColor(_statusTableNodes[7, node.SystemId], node.StatusColor, node.Status);
                }
                else
                {
                    // An extra node whose reads failed has its whole row reset instead.
                    InvokeResetRow(_statusTableNodes, node.SystemId);
                }

                // Same serial prompt as above, but both outcomes continue directly with the next
                // round, so extra nodes never reach Verify_Ics3_Node_Continue2.
                var serialNumber = InvokeGetText(_statusTableNodes[3, node.SystemId]);
                if (serialNumber == "0")
                {
                    var value = new DialogResults.Generic<long>(0);
                    if (InvokeShowDialog(new LorvatixNumericInputForm(this, new List<string>
                    {
                        InvokeGetText(_statusTableNodes[2, node.SystemId]),
                        TranslationKeys.SerialNumberMissing.Translate()
                    }, value, EnvironmentHandler.RunningOnDevelopmentPc)) == DialogResult.OK)
                    {
                        var newSerialNumber = (uint)value.Value;
                        ConnectionHandler.RnetCommunicationHandler.WriteSerialNumber(node.SystemId, newSerialNumber, () =>
                        {
                            InvokeSetTextBackColorAndIsEnabled(_statusTableNodes[3, node.SystemId], newSerialNumber == 0 ? LorvatixColors.Red : LorvatixColors.DefaultBackColor, Program.PublicSettings.AllowSerialNumberChange, newSerialNumber.ToString());
                            Verify_Ics3_Node_HandleNextNode(form, actionSucceeded, actionFailed, positions, log);
                        }, () => VerifyWheelchair_Failed(form, actionFailed));
                    }
                    else
                    {
                        Verify_Ics3_Node_HandleNextNode(form, actionSucceeded, actionFailed, positions, log);
                    }
                }
                else
                {
                    Verify_Ics3_Node_HandleNextNode(form, actionSucceeded, actionFailed, positions, log);
                }
            }
        }

        /// <summary>
        /// Reads the error mask only for a node that passed every check: a non-zero function node
        /// index, a known function node and node type, a verified type and IsMissing cleared. Any
        /// other node moves on to the next round.
        /// </summary>
        private void Verify_Ics3_Node_Continue2(LorvatixDialogResultForm form, Action actionSucceeded, Action actionFailed, WheelchairNode node, Dictionary<short, KeyValuePair<short, short>> positions, bool log)
        {
            if (node.FunctionNodeIndex > 0 && node.FunctionNode != null && node.NodeType != null && node.NodeTypeVerified && !node.IsMissing)
            {
                // A failed error-mask read aborts the verification; on success, the mask and the
                // rest of the round are handed to Verify_Ics3_Node_HandleNodeErrorsMask.
                ConnectionHandler.RnetCommunicationHandler.ReadNodeErrorMask(node.SystemId, errorMask => Verify_Ics3_Node_HandleNodeErrorsMask(form, actionSucceeded, actionFailed, node, positions, errorMask, log), () => VerifyWheelchair_Failed(form, actionFailed));
            }
            else
            {
                Verify_Ics3_Node_HandleNextNode(form, actionSucceeded, actionFailed, positions, log);
            }
        }
    }
}
