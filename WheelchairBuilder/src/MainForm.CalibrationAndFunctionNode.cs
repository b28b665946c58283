using MiriRio;
using System;
using System.CodeDom;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace WheelchairBuilder
{
    public partial class MainForm : LorvatixMainForm
    {
        /// <summary>
        /// Stage selected by bit 64 of the calibration type; when that bit is clear it goes
        /// straight to the verification stroke. When set, the node is driven inwards at
        /// CalibrationCurrentIn until it stops, WriteCalibrateType is sent with value 1, and the
        /// position is left to settle before the verification stroke. A cancel on entry colours the
        /// status cell red and closes the dialog without moving the node.
        /// </summary>
        private void Calibration_HandleMeasuredLengthAtCalibrationIsCalibrationPoint(LorvatixDialogResultForm form, WheelchairNode node, CalibrationTypes type)
        {
            if (_calibrationCancelled)
            {
                InvokeSetBackColor(_statusTableNodes[6, node.SystemId], LorvatixColors.Red);
                InvokeCloseAndDispose(form);
                return;
            }
            if (((int)type & 64) == 0)
            {
                Calibration_HandleVerifyStroke(form, node, type);
                return;
            }
            LogHandler.Log("Calibrating measured length at calibration as calibration point");
            // The calibrate command is sent only after the inward drive has stopped and settled,
            // so the value written refers to the position where that drive ended.
            Calibration_DriveNodeInwards(form, node, (ushort)node.FunctionNode.CalibrationCurrentIn, () =>
            {
                ConnectionHandler.RnetCommunicationHandler.WriteCalibrateType((SystemId)node.SystemId, 1, () =>
                {
                    Calibration_StabilizePosition(form, node, () => Calibration_HandleVerifyStroke(form, node, type));
                }, () => Calibration_Failed(form, node));
            });
        }

        /// <summary>
        /// Runs the optional verification stroke and leaves configuration mode. Without bit 128 the
        /// calibration is accepted at once. With it, types carrying bit 16 or 64 are checked by an
        /// outward stroke and types carrying bit 4 or 32 by an inward one. Bits 16 and 64 are
        /// tested first, so a type that has both groups gets the outward check. A type with bit 128
        /// but none of those four bits fails.
        /// </summary>
        private void Calibration_HandleVerifyStroke(LorvatixDialogResultForm form, WheelchairNode node, CalibrationTypes type)
        {
            if (_calibrationCancelled)
            {
                InvokeSetBackColor(_statusTableNodes[6, node.SystemId], LorvatixColors.Red);
                InvokeCloseAndDispose(form);
                return;
            }
            if (((int)type & 128) == 0)
            {
                // Configuration mode is switched off before Calibration_Succeeded, which then
                // calls Reset and re-runs verification.
                ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(false, () => Calibration_Succeeded(form, node));
                return;
            }
            if (((int)type & 16) > 0 || ((int)type & 64) > 0)
            {
                LogHandler.Log("Verifying calibration");
                Calibration_DriveNodeOutwards(form, node, (ushort)node.FunctionNode.CalibrationCurrentOut, () =>
                {
                    ConnectionHandler.RnetCommunicationHandler.ReadPosition((SystemId)node.SystemId, (pos, error) =>
                    {
                        // Stroke length is the distance from the stored _minPosition, and it must
                        // lie between 60 below and 20 above _actuatorLength. Example: with
                        // _actuatorLength 300 and _minPosition 100, a final position of 350 gives
                        // 250 and passes (range 240 to 320), while 430 gives 330 and fails.
                        var measuredLengthToCheck = pos - _minPosition;
                        if (measuredLengthToCheck < (_actuatorLength - 60) || measuredLengthToCheck > (_actuatorLength + 20))
                        {
                            LogHandler.Log("The actuator length {0} at the end of calibration should be between {1} and {2}", measuredLengthToCheck, _actuatorLength - 60, _actuatorLength + 20);
                            Calibration_Failed(form, node);
                            return;
                        }
                        ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(false, () => Calibration_Succeeded(form, node));
                    }, () => Calibration_Failed(form, node));
                }, false);
                return;
            }
            if (((int)type & 4) > 0 || ((int)type & 32) > 0)
            {
                LogHandler.Log("Verifying calibration");
                Calibration_DriveNodeInwards(form, node, (ushort)node.FunctionNode.CalibrationCurrentIn, () =>
                {
                    ConnectionHandler.RnetCommunicationHandler.ReadPosition((SystemId)node.SystemId, (pos, error) =>
                    {
                        // After the inward drive the node must be near _minPosition, within 60
                        // below and 20 above it; with _minPosition 100, any position from 40 to
                        // 120 passes.
                        if (pos < _minPosition - 60 || pos > _minPosition + 20)
                        {
                            LogHandler.Log("The position {0} at the end of calibration should be between {1} and {2}", pos, _minPosition - 60, _minPosition + 20);
                            Calibration_Failed(form, node);
                            return;
                        }
                        ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(false, () => Calibration_Succeeded(form, node));
                    }, () => Calibration_Failed(form, node));
                });
                return;
            }
            // Reached only when bit 128 is set but none of bits 4, 16, 32 or 64 is, so there is no
            // direction to verify.
            LogHandler.Log("Could not verify calibration");
            Calibration_Failed(form, node);
        }

        /// <summary>
        /// Writes both outward current limits (average peak and peak) with the given value. It then
        /// backs the node out of any current-limit state with Calibration_ClearCurrentLimit,
        /// starting at speed 2. After that it empties the hall sensor sample lists, marks the
        /// status cells yellow and starts the outward stepping loop. A failed parameter write goes
        /// to Calibration_Failed. The action runs only after the node has stopped and settled.
        /// </summary>
        private void Calibration_DriveNodeOutwards(LorvatixDialogResultForm form, WheelchairNode node, ushort current, Action action = null, bool logHallSensor = false)
        {
            if (_calibrationCancelled)
            {
                InvokeSetBackColor(_statusTableNodes[6, node.SystemId], LorvatixColors.Red);
                InvokeCloseAndDispose(form);
                return;
            }
            LogHandler.Log("Moving outwards");
            ConnectionHandler.RnetCommunicationHandler.WriteParameter2Bytes((SystemId)node.SystemId, (byte)_idMaxAverageCurrentPeakOut, current, () =>
            {
                ConnectionHandler.RnetCommunicationHandler.WriteParameter2Bytes((SystemId)node.SystemId, (byte)_idMaxCurrentPeakOut, current, () =>
                {
                    Calibration_ClearCurrentLimit(form, node, 2, () =>
                    {
                        // The sample lists are emptied only here, so each outward drive starts
                        // with fresh samples; the inward drive does not touch them.
                        _hallSensorA.Clear();
                        _hallSensorB.Clear();
                        InvokeSetBackColor(_statusInfoControlCurrent.LabelValue, LorvatixColors.Yellow);
                        InvokeSetBackColor(_statusTableNodes[6, node.SystemId], LorvatixColors.Yellow);
                        Calibration_DriveNodeOutwards(form, node, action, logHallSensor);
                    });
                }, () => Calibration_Failed(form, node));
            }, () => Calibration_Failed(form, node));
        }

        /// <summary>
        /// One iteration of the outward drive. It sends a single DriveNode command at speed 100,
        /// shows the output current and position, and calls itself from the position callback while
        /// bit 4 of the error value is clear. Once bit 4 is set, the drive is treated as finished
        /// and control passes to Calibration_StabilizePosition with the action. The loop has no
        /// step count; it ends only on bit 4, a cancel or a communication failure.
        /// </summary>
        private void Calibration_DriveNodeOutwards(LorvatixDialogResultForm form, WheelchairNode node, Action action = null, bool logHallSensor = false)
        {
            if (_calibrationCancelled)
            {
                InvokeSetBackColor(_statusTableNodes[6, node.SystemId], LorvatixColors.Red);
                InvokeCloseAndDispose(form);
                return;
            }
            ConnectionHandler.RnetCommunicationHandler.DriveNode((SystemId)node.SystemId, 1, 100, () =>
            {
                ConnectionHandler.RnetCommunicationHandler.ReadParameter2BytesAsInt((SystemId)node.SystemId, (byte)_idOutputCurrent, current =>
                {
                    InvokeSetText(_statusInfoControlCurrent.LabelValue, string.Format("{0}mA", current));
                    ConnectionHandler.RnetCommunicationHandler.ReadPosition((SystemId)node.SystemId, (pos, error) =>
                    {
                        if ((error & 4) == 0)
                        {
                            // With hall logging on, two extra reads per step append sensors A and
                            // B to the shared lists before the next step. The cast to short keeps
                            // only the low 16 bits of each value.
                            if (logHallSensor)
                            {
                                ConnectionHandler.RnetCommunicationHandler.ReadParameter2BytesAsInt((SystemId)node.SystemId, (byte)_idHallSensorA, x =>
                                {
                                    ConnectionHandler.RnetCommunicationHandler.ReadParameter2BytesAsInt((SystemId)node.SystemId, (byte)_idHallSensorB, y =>
                                    {
                                        _hallSensorA.Add((short)x);
                                        _hallSensorB.Add((short)y);
                                        InvokeSetText(_statusTableNodes[6, node.SystemId], pos.ToString());
                                        Calibration_DriveNodeOutwards(form, node, action, logHallSensor);
                                    }, () => Calibration_Failed(form, node));
                                }, () => Calibration_Failed(form, node));
                                return;
                            }
                            InvokeSetText(_statusTableNodes[6, node.SystemId], pos.ToString());
                            // logHallSensor is false on this branch, so leaving it at its default
                            // keeps the same mode for the next step.
                            Calibration_DriveNodeOutwards(form, node, action);
                            return;
                        }
                        Calibration_StabilizePosition(form, node, action);
                    }, () => Calibration_Failed(form, node));
                }, () => Calibration_Failed(form, node));
            }, () => Calibration_Failed(form, node));
        }

        /// <summary>
        /// Inward counterpart of the current-setting overload. It writes both inward current
        /// limits, clears any current-limit state starting at speed -2, marks the status cells
        /// yellow and enters the inward stepping loop. It has no cancel check of its own;
        /// Calibration_ClearCurrentLimit checks before the node moves.
        /// </summary>
        private void Calibration_DriveNodeInwards(LorvatixDialogResultForm form, WheelchairNode node, ushort current, Action action = null)
        {
            LogHandler.Log("Moving inwards");
            ConnectionHandler.RnetCommunicationHandler.WriteParameter2Bytes((SystemId)node.SystemId, (byte)_idMaxAverageCurrentPeakIn, current, () =>
            {
                ConnectionHandler.RnetCommunicationHandler.WriteParameter2Bytes((SystemId)node.SystemId, (byte)_idMaxCurrentPeakIn, current, () =>
                {
                    Calibration_ClearCurrentLimit(form, node, -2, () =>
                    {
                        InvokeSetBackColor(_statusInfoControlCurrent.LabelValue, LorvatixColors.Yellow);
                        InvokeSetBackColor(_statusTableNodes[6, node.SystemId], LorvatixColors.Yellow);
                        Calibration_DriveNodeInwards(form, node, action);
                    });
                }, () => Calibration_Failed(form, node));
            }, () => Calibration_Failed(form, node));
        }

        /// <summary>
        /// One iteration of the inward drive at speed -100. It repeats through the position
        /// callback while bit 4 of the error value is clear, and hands over to
        /// Calibration_StabilizePosition once the bit is set. Unlike the outward loop, it records
        /// no hall sensor samples.
        /// </summary>
        private void Calibration_DriveNodeInwards(LorvatixDialogResultForm form, WheelchairNode node, Action action = null)
        {
            if (_calibrationCancelled)
            {
                InvokeSetBackColor(_statusTableNodes[6, node.SystemId], LorvatixColors.Red);
                InvokeCloseAndDispose(form);
                return;
            }
            ConnectionHandler.RnetCommunicationHandler.DriveNode((SystemId)node.SystemId, 1, -100, () =>
            {
                ConnectionHandler.RnetCommunicationHandler.ReadParameter2BytesAsInt((SystemId)node.SystemId, (byte)_idOutputCurrent, current =>
                {
                    InvokeSetText(_statusInfoControlCurrent.LabelValue, string.Format("{0}mA", current));
                    ConnectionHandler.RnetCommunicationHandler.ReadPosition((SystemId)node.SystemId, (pos, error) =>
                    {
                        if ((error & 4) == 0)
                        {
                            InvokeSetText(_statusTableNodes[6, node.SystemId], pos.ToString());
                            Calibration_DriveNodeInwards(form, node, action);
                        }
                        else
                        {
                            Calibration_StabilizePosition(form, node, action);
                        }
                    }, () => Calibration_Failed(form, node));
                }, () => Calibration_Failed(form, node));
            }, () => Calibration_Failed(form, node));
        }

        /// <summary>
        /// Nudges the node at the given small speed and reads the position back. While bit 4 of the
        /// error value is still set, it reverses direction and tries again, so speed 2 becomes -2,
        /// then 2, and so on until the flag clears. Without this, a flag still set from an earlier
        /// stop would end the next drive loop on its first step. Once the flag is clear, the action
        /// runs, or the dialog is closed when there is none.
        /// </summary>
        private void Calibration_ClearCurrentLimit(LorvatixDialogResultForm form, WheelchairNode node, int speed, Action action = null)
        {
            if (_calibrationCancelled)
            {
                InvokeSetBackColor(_statusTableNodes[6, node.SystemId], LorvatixColors.Red);
                InvokeCloseAndDispose(form);
                return;
            }
            ConnectionHandler.RnetCommunicationHandler.DriveNode((SystemId)node.SystemId, 1, speed, () =>
            {
                ConnectionHandler.RnetCommunicationHandler.ReadPosition((SystemId)node.SystemId, (pos, error) =>
                {
                    if ((error & 4) > 0)
                    {
                        Calibration_ClearCurrentLimit(form, node, -1 * speed, action);
                    }
                    else if (action != null)
                    {
                        action.Execute();
                    }
                    else
                    {
                        InvokeCloseAndDispose(form);
                    }
                }, () => Calibration_Failed(form, node));
            }, () => Calibration_Failed(form, node));
        }

        /// <summary>
        /// Waits for the node to come to rest. Each round sleeps 500 ms, reads current and
        /// position, sleeps another 500 ms, sends DriveNode at speed -1 and reads both again. Two
        /// positions differing by at most 1 count as settled: 500 then 501 runs the action, while
        /// 500 then 502 starts another round. After 100 unsettled rounds, which is at least 100
        /// seconds of sleeping, calibration fails.
        /// </summary>
        private void Calibration_StabilizePosition(LorvatixDialogResultForm form, WheelchairNode node, Action action = null, int counter = 0)
        {
            if (_calibrationCancelled)
            {
                InvokeSetBackColor(_statusTableNodes[6, node.SystemId], LorvatixColors.Red);
                InvokeCloseAndDispose(form);
                return;
            }
            if (counter >= 100)
            {
                LogHandler.Log("Could not stabilize actuator position");
                Calibration_Failed(form, node);
                return;
            }
            // Thread.Sleep blocks whichever thread is running this callback chain for the whole
            // delay.
            Thread.Sleep(500);
            ConnectionHandler.RnetCommunicationHandler.ReadParameter2BytesAsInt((SystemId)node.SystemId, (byte)_idOutputCurrent, current1 =>
            {
                InvokeSetText(_statusInfoControlCurrent.LabelValue, string.Format("{0}mA", current1));
                ConnectionHandler.RnetCommunicationHandler.ReadPosition((SystemId)node.SystemId, (pos1, error1) =>
                {
                    InvokeSetText(_statusTableNodes[6, node.SystemId], pos1.ToString());
                    Thread.Sleep(500);
                    ConnectionHandler.RnetCommunicationHandler.DriveNode((SystemId)node.SystemId, 1, -1, () =>
                    {
                        ConnectionHandler.RnetCommunicationHandler.ReadParameter2BytesAsInt((SystemId)node.SystemId, (byte)_idOutputCurrent, current2 =>
                        {
                            InvokeSetText(_statusInfoControlCurrent.LabelValue, string.Format("{0}mA", current2));
                            ConnectionHandler.RnetCommunicationHandler.ReadPosition((SystemId)node.SystemId, (pos2, error2) =>
                            {
                                InvokeSetText(_statusTableNodes[6, node.SystemId], pos2.ToString());
                                // Only the two position reads of the same round are compared; the
                                // current readings are shown but play no part in deciding
                                // stability.
                                if (Math.Abs(pos1 - pos2) > 1)
                                {
                                    Calibration_StabilizePosition(form, node, action, counter + 1);
                                }
                                else if (action != null)
                                {
                                    action.Execute();
                                }
                                else
                                {
                                    InvokeCloseAndDispose(form);
                                }
                            }, () => Calibration_Failed(form, node));
                        }, () => Calibration_Failed(form, node));
                    }, () => Calibration_Failed(form, node));
                }, () => Calibration_Failed(form, node));
            }, () => Calibration_Failed(form, node));
        }

        /// <summary>
        /// Marks the node's status cell green, closes the dialog, then calls Reset(false, true,
        /// ...) with Verify_ButtonClick(true) as its continuation, so the system is checked again
        /// after calibration.
        /// </summary>
        private void Calibration_Succeeded(LorvatixDialogResultForm form, WheelchairNode node)
        {
            LogHandler.Log("Calibrated");
            InvokeSetBackColor(_statusTableNodes[6, node.SystemId], LorvatixColors.Green);
            InvokeCloseAndDispose(form);
            Reset(false, true, () => Verify_ButtonClick(true));
        }

		/// <summary>
		/// Common failure target for the communication steps. It marks the status cell red and
		/// passes the calibration dialog to ShowMessage with the generic error text, instead of
		/// closing the dialog here as a cancel does.
		/// </summary>
		private void Calibration_Failed(LorvatixDialogResultForm form, WheelchairNode node)
        {
            InvokeSetBackColor(_statusTableNodes[6, node.SystemId], LorvatixColors.Red);
            ShowMessage(form, TranslationKeys.AnErrorHasOccurred);
        }

        /// <summary>
        /// Handler for a node column's function button. After live reading is stopped and the
        /// connection is checked, it reads the texts in rows 0 to 2 of that column and the node
        /// object. It returns silently if the nodes are not verified, the node is missing, or row 0
        /// or row 2 is empty. Once the wait dialog is shown, it enters configuration mode, reads
        /// the actuator type and current node index, and opens the edit flow that matches the node
        /// type id.
        /// </summary>
        private void FunctionNode_FunctionClick(int systemId)
        {
            LogHandler.LogNewSection(string.Format("NodeFunction {0}", systemId));

            if (!AskForReadLiveValuesStop())
            {
                return;
            }
            if (!VerifyConnection())
            {
                return;
            }

            var nodeTypeWithActuatorType = InvokeGetText(_statusTableNodes[0, systemId]);
            var nodeType = InvokeGetText(_statusTableNodes[1, systemId]);
            var function = InvokeGetText(_statusTableNodes[2, systemId]);
            var originalWheelchairNode = WheelchairSystem.Node(systemId);
            if (!WheelchairSystem.NodesVerified || originalWheelchairNode == null || nodeTypeWithActuatorType.IsNullOrEmpty() || function.IsNullOrEmpty())
            {
                return;
            }
            var form = new LorvatixDialogResultForm(this, false, TranslationKeys.Editing.Translate());
            ExecuteActionWhenFormIsShown(form, () =>
            {
                var nodeTypeId = EnvironmentHandler.GlobalSettings.GetNodeTypeId(nodeType);
                var functionId = EnvironmentHandler.GlobalSettings.GetFunctionId(function);
                // Passed to FunctionNodeForm; its Function, NodeIndex and Node are read back in
                // FunctionNode_ChangeFunctionAndNode after the dialog returns OK.
                var newWheelchairFunctionAndNode = new WheelchairFunctionAndNode();

                ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(true, modeChanged =>
                {
                    // If the actuator type cannot be read, the flow falls back to
                    // FunctionNode_ChangeNode with the node index that was read, or with 255 when
                    // that read also fails.
                    ConnectionHandler.RnetCommunicationHandler.ReadActuatorType(systemId, actType =>
                    {
                        // Type 1 always passes actuator type 0 and falls back to node index 0 when
                        // node info cannot be read. Types 2, 8, 9, 11 and 12 keep the actuator
                        // type that was read and fall back to 255. Any other type only shows a
                        // message asking the user to edit the node or actuator type.
                        switch (nodeTypeId)
                        {
                            case 1:
                                ConnectionHandler.RnetCommunicationHandler.ReadNodeInfo(originalWheelchairNode.SystemId, functionNodeIndex => FunctionNode_ChangeFunctionAndNode(form, newWheelchairFunctionAndNode,originalWheelchairNode, functionId, nodeTypeId, functionNodeIndex, 0), () => FunctionNode_ChangeFunctionAndNode(form, newWheelchairFunctionAndNode, originalWheelchairNode, functionId, nodeTypeId, 0, 0));
                                break;
                            case 2:
                            case 8:
                            case 9:
                            case 11:
                            case 12:
                                // Node info is requested only when the system id is below the
                                // function count of the ConfigurationFileIcs3 wheelchair
                                // definition; otherwise index 255 is passed directly.
                                if (originalWheelchairNode.SystemId < Program.FileHandler.ConfigurationFileIcs3.WheelchairDefinition.Functions.Count)
                                {
                                    ConnectionHandler.RnetCommunicationHandler.ReadNodeInfo(originalWheelchairNode.SystemId, functionNodeIndex => FunctionNode_ChangeFunctionAndNode(form, newWheelchairFunctionAndNode,originalWheelchairNode, functionId, nodeTypeId, functionNodeIndex, actType), () => FunctionNode_ChangeFunctionAndNode(form,newWheelchairFunctionAndNode,originalWheelchairNode, functionId, nodeTypeId, 255, actType));
                                }
                                else
                                {
                                    FunctionNode_ChangeFunctionAndNode(form, newWheelchairFunctionAndNode,originalWheelchairNode, functionId, nodeTypeId, 255, actType);
                                }
                                break;
                            default:
                                ShowMessage(form, TranslationKeys.PleaseEditTheNodeOrActuatorTypeFunction);
                                break;
                        }
                    }, () => ConnectionHandler.RnetCommunicationHandler.ReadNodeInfo(originalWheelchairNode.SystemId, functionNodeIndex => FunctionNode_ChangeNode(form, newWheelchairFunctionAndNode,originalWheelchairNode, functionId, functionNodeIndex), () => FunctionNode_ChangeNode(form, newWheelchairFunctionAndNode,originalWheelchairNode, functionId, 255)));
                }, () => ShowMessage(form, TranslationKeys.AnErrorHasOccurred));
            });
        }

        /// <summary>
        /// Closes the wait dialog and shows FunctionNodeForm modally; unless the user confirms with
        /// OK, nothing is written. On OK, a second wait dialog performs the writes for the chosen
        /// function. Each failed write shows the generic error on that dialog, and the final
        /// success calls FunctionNode_Update.
        /// </summary>
        private void FunctionNode_ChangeFunctionAndNode(LorvatixDialogResultForm form, WheelchairFunctionAndNode newWheelchairFunctionAndNode, WheelchairNode originalNode, uint functionId, uint nodeTypeId, uint functionNodeIndex, uint actuatorType)
        {
            InvokeCloseAndDispose(form);
            if (InvokeShowDialog(new FunctionNodeForm(this, newWheelchairFunctionAndNode, originalNode, functionId, functionNodeIndex, true)) != DialogResult.OK)
            {
                LogHandler.Log("Cancelled");
                return;
            }
            var form2 = new LorvatixDialogResultForm(this, false, TranslationKeys.Editing.Translate());
            ExecuteActionWhenFormIsShown(form2, () =>
            {
                WheelchairSystem.QuickWrite = false;
                var newFunctionId = (byte)newWheelchairFunctionAndNode.Function.FunctionId.Value;
                // A NodeIndex of -1 is written as 0; any other value is cast to ushort unchanged.
                var newFunctionNodeIndex = (ushort)(newWheelchairFunctionAndNode.NodeIndex == -1 ? 0 : newWheelchairFunctionAndNode.NodeIndex);
                switch (nodeTypeId)
                {
                    // Node type 1 sets the actuator type to 0 before writing the function id. It
                    // then pauses 200 ms before sending WriteNodeRequired with 0 and writing node
                    // info.
                    case 1:
                        {
                            var newActuatorType = (ushort)0;
                            ConnectionHandler.RnetCommunicationHandler.WriteActuatorType(originalNode.SystemId, newActuatorType, () =>
                            {
                                ConnectionHandler.RnetCommunicationHandler.WriteFunctionId(originalNode.SystemId, newFunctionId, () =>
                                {
                                    Thread.Sleep(200);
                                    ConnectionHandler.RnetCommunicationHandler.WriteNodeRequired(originalNode.SystemId, 0, () =>
                                    {
                                        // Node info is written to the system id that belongs to
                                        // the new function, not to the original node, using the
                                        // mapped node index.
                                        ConnectionHandler.RnetCommunicationHandler.WriteNodeInfo((int)Program.FileHandler.ConfigurationFileIcs3.WheelchairDefinition.GetSystemId(newFunctionId), newFunctionNodeIndex, () => FunctionNode_Update(form2), () => ShowMessage(form2, TranslationKeys.AnErrorHasOccurred));
                                    }, () => ShowMessage(form2, TranslationKeys.AnErrorHasOccurred));
                                }, () => ShowMessage(form2, TranslationKeys.AnErrorHasOccurred));
                            }, () => ShowMessage(form2, TranslationKeys.AnErrorHasOccurred));
                            break;
                        }
                    case 2:
                    case 8:
                    case 9:
                    case 11:
                    case 12:
                        {
                            // The actuator type comes from global settings for the node type and
                            // item number chosen in the dialog. Here the function id is written
                            // before the actuator type, and WriteNodeRequired is sent last, after
                            // node info.
                            var newActuatorType = (ushort)EnvironmentHandler.GlobalSettings.GetActuatorType(newWheelchairFunctionAndNode.Node.NodeTypeId, newWheelchairFunctionAndNode.Node.ItemNumber);
                            ConnectionHandler.RnetCommunicationHandler.WriteFunctionId(originalNode.SystemId, newFunctionId, () =>
                            {
                                ConnectionHandler.RnetCommunicationHandler.WriteActuatorType(originalNode.SystemId, newActuatorType, () =>
                                {
                                    ConnectionHandler.RnetCommunicationHandler.WriteNodeInfo((int)Program.FileHandler.ConfigurationFileIcs3.WheelchairDefinition.GetSystemId(newFunctionId), newFunctionNodeIndex, () =>
                                    {
                                        ConnectionHandler.RnetCommunicationHandler.WriteNodeRequired(originalNode.SystemId, 0, () => FunctionNode_Update(form2), () => ShowMessage(form2, TranslationKeys.AnErrorHasOccurred));
                                    }, () => ShowMessage(form2, TranslationKeys.AnErrorHasOccurred));
                                }, () => ShowMessage(form2, TranslationKeys.AnErrorHasOccurred));
                            }, () => ShowMessage(form2, TranslationKeys.AnErrorHasOccurred));
                            break;
                        }
                    // FunctionNode_FunctionClick passes only types 1, 2, 8, 9, 11 and 12; any
                    // other type closes the dialog without writing anything.
                    default:
                        InvokeCloseAndDispose(form2);
                        break;
                }
            });
        }
	}
}
