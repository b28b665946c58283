/*
 * Runs the main form's live status polling. It first makes sure the wheelchair has a valid serial
 * number and then leaves configuration mode. After that it reads controller status over and over
 * until the shared _readLiveValueState field becomes CancellingReadingStatus. Each bus request is
 * started from the success callback of the one before it, so requests run strictly one after
 * another and the loop keeps itself going without a timer. When ConfigurationFileIcs3 is loaded,
 * the parameter reads and switch box reads call each other in a cycle; otherwise
 * ReadLiveStatus_Ics4_Read polls one status block. Every failure and every observed cancellation
 * ends in ReadLiveStatus_Stop.
 */
using MiriRio;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace WheelchairBuilder
{
    public partial class MainForm
    {
        /// <summary>
        /// First step of a live read. It checks the serial number read from the chair and, if that
        /// number is not valid, writes one before going on. Every branch reaches
        /// ReadLiveStatus_HandleWheelchairSerialNumber_Continue, even when the user cancels the
        /// dialog. The only exception is a failed write: the write calls shown here pass only a
        /// success callback, so a failed write never continues.
        /// </summary>
        private void ReadLiveStatus_HandleWheelchairSerialNumber(string serialNumber)
        {
            long ll;
            // The && short-circuits, so text that is not numeric counts as invalid without calling
            // IsValidSerialNumber. For example, an empty string fails TryParse and the label turns
            // red.
            bool validSerial = long.TryParse(serialNumber, out ll) && EnvironmentHandler.GlobalSettings.IsValidSerialNumber(ll);
            // The label shows the raw text it received, even when that text is invalid, so the
            // user can see what the chair reported.
            InvokeSetTextBackColorAndIsEnabled(_startInfoControlWheelchairSerialNumber.LabelValue, validSerial ? LorvatixColors.Green : LorvatixColors.Red, true, serialNumber);

            if (validSerial)
            {
                ReadLiveStatus_HandleWheelchairSerialNumber_Continue();
            }
            else
            {
                // A serial number given to the program takes priority over asking the user. A
                // value of 0 or below means no number was given. In this branch the label is not
                // repainted after the write, so it stays red.
                if (Program.ProvidedSerialNumber > 0)
                {
                    ConnectionHandler.RnetCommunicationHandler.WriteWheelchairSerialNumber(Program.ProvidedSerialNumber.ToString(), () =>
                    {
                        ReadLiveStatus_HandleWheelchairSerialNumber_Continue();
                    });
                }
                else
                {
                    // Holder for the dialog's output, starting at 0. The dialog writes the entered
                    // number into it.
                    DialogResults.Generic<long> serialNumberResult = new DialogResults.Generic<long>(0);
                    // The last argument is true only on a development or co-development PC, which
                    // changes how the dialog behaves.
                    DialogResult result = InvokeShowDialog(new LorvatixWheelchairSerialNumberForm(this, serialNumberResult, EnvironmentHandler.RunningOnDevelopmentPc || EnvironmentHandler.RunningOnCoDevelopmentPc));

                    if (result == DialogResult.OK)
                    {
                        // The number is written to the chair first. The label is recoloured only
                        // after the write succeeds, so it reflects what was actually stored.
                        ConnectionHandler.RnetCommunicationHandler.WriteWheelchairSerialNumber(serialNumberResult.Value.ToString(), () =>
                        {
                            // The entered value is checked again, so a number the dialog accepted
                            // can still show red if IsValidSerialNumber rejects it.
                            validSerial = EnvironmentHandler.GlobalSettings.IsValidSerialNumber(serialNumberResult.Value);
                            InvokeSetTextAndBackColor(_startInfoControlWheelchairSerialNumber.LabelValue, validSerial ? LorvatixColors.Green : LorvatixColors.Red, serialNumberResult.Value.ToString());

                            ReadLiveStatus_HandleWheelchairSerialNumber_Continue();
                        });
                    }
                    else
                    {
                        // If the dialog is cancelled, reading goes on with the invalid serial
                        // number and the label stays red.
                        ReadLiveStatus_HandleWheelchairSerialNumber_Continue();
                    }
                }
            }
        }

        /// <summary>
        /// Sends a request to leave configuration mode before polling starts; polling begins only
        /// when that write succeeds. A failure here stops the read and shows the connection failure
        /// message.
        /// </summary>
        private void ReadLiveStatus_HandleWheelchairSerialNumber_Continue()
        {
            ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(false, (modeChanged) =>
            {
                // If an Ics3 configuration file is loaded, the Ics3 path wins; the Ics4 path runs
                // only when it is null.
                if (Program.FileHandler.ConfigurationFileIcs3 != null)
                {
                    // The eight parameter ids are looked up once here and then passed unchanged
                    // through every polling cycle, so settings are not queried again on each
                    // round.
                    ReadLiveStatus_Ics3_Read(EnvironmentHandler.GlobalSettings.GetParameterCurrent().Id, EnvironmentHandler.GlobalSettings.GetParameterVoltage().Id, EnvironmentHandler.GlobalSettings.GetParameterChargeSense().Id, EnvironmentHandler.GlobalSettings.GetParameterBrakeRelease().Id, EnvironmentHandler.GlobalSettings.GetParameterInhibitOut().Id, EnvironmentHandler.GlobalSettings.GetParameterLightStatus().Id, EnvironmentHandler.GlobalSettings.GetParameterButtons().Id, EnvironmentHandler.GlobalSettings.GetParameterAltButtons().Id);
                }
                else
                {
                    ReadLiveStatus_Ics4_Read();
                }
            }, () =>
            {
                ReadLiveStatus_Stop(TranslationKeys.ConnectionFailure.Translate());
            });
        }
        /// <summary>
        /// Ends a live read. It is called both for a normal cancellation (with no argument, so no
        /// message) and for connection failures (with a translated message). It resets the shared
        /// state so a new read can start.
        /// </summary>
        private void ReadLiveStatus_Stop(string failure = "")
        {
            // Clearing the state here is what lets the read button start a fresh read. Any later
            // callback in flight will no longer see CancellingReadingStatus.
            _readLiveValueState = ReadLiveValuesStates.NotReading;
            // Puts the button's caption and tooltip back to their start-a-read values.
            InvokeSetTextAndToolTip(_statusButtonReadLiveValues, TranslationKeys.ReadLiveValues, TranslationKeys.ReadLiveValuesTooltip);

            // Only the Ics4 tables have coloured status cells to reset. On the Ics3 path the node
            // table keeps its last colours.
            if (Program.FileHandler.ConfigurationFileIcs4 != null)
            {
                InvokeSetBackColor(_statusInfoControlIcs4DongleConnected.LabelValue, LorvatixColors.DefaultBackColor);
                // The status tables are indexed from 1 up to Count, the same way they are filled
                // in ReadLiveStatus_Ics4_HandleStatus. Only the coloured status columns are reset. The
                // node type and id columns keep their text.
                for (int i = 1; i <= WheelchairSystem.Master.StatusInformation.SeatStatus.Count; i++)
                {
                    // Columns 3 to 8 of each seat status row hold the coloured status values.
                    InvokeSetBackColor(_statusTableSeatStatus[3, i], LorvatixColors.DefaultBackColor);
                    InvokeSetBackColor(_statusTableSeatStatus[4, i], LorvatixColors.DefaultBackColor);
                    InvokeSetBackColor(_statusTableSeatStatus[5, i], LorvatixColors.DefaultBackColor);
                    InvokeSetBackColor(_statusTableSeatStatus[6, i], LorvatixColors.DefaultBackColor);
                    InvokeSetBackColor(_statusTableSeatStatus[7, i], LorvatixColors.DefaultBackColor);
                    InvokeSetBackColor(_statusTableSeatStatus[8, i], LorvatixColors.DefaultBackColor);
                }
                for (int i = 1; i <= WheelchairSystem.Master.StatusInformation.ActuatorStatus.Count; i++)
                {
                    // In the actuator table, columns 1 and 2 are the coloured status cells.
                    InvokeSetBackColor(_statusTableActuators[1, i], LorvatixColors.DefaultBackColor);
                    InvokeSetBackColor(_statusTableActuators[2, i], LorvatixColors.DefaultBackColor);
                }
                for (int i = 1; i <= WheelchairSystem.Master.StatusInformation.SwitchboxStatus.Count; i++)
                {
                    // Switchbox rows have only one coloured status column, column 1.
                    InvokeSetBackColor(_statusTableSwitchboxes[1, i], LorvatixColors.DefaultBackColor);
                }
            }
            // Cancellation calls this method with the default empty string, so only failures pop
            // up a message.
            if (failure.IsNotNullOrEmpty())
            {
                ShowMessage(failure);
            }
        }

        /// <summary>
        /// One Ics3 polling cycle. It reads current, voltage, charger state, brake release, inhibit
        /// output and light status from the master in that order, then the actuator positions and
        /// errors, then hands over to ReadLiveStatus_Ics3_ReadSwitchBox. That method calls back
        /// here, which forms an endless loop. Each read starts inside the previous read's success
        /// callback, and cancellation is checked between every pair of reads. Any failed read stops
        /// the loop with the connection failure message.
        /// </summary>
        private void ReadLiveStatus_Ics3_Read(uint linCurrentId, uint voltageId, uint chargeId, uint brakeReleaseId, uint inhibitOutId, uint lightStatusId, uint switchBoxButtonsId, uint altSwitchBoxButtonsId)
        {
            // Cancellation is checked before the first request, because this method is re-entered
            // from ReadLiveStatus_Ics3_ReadSwitchBox at the end of every cycle.
            if (_readLiveValueState == ReadLiveValuesStates.CancellingReadingStatus)
            {
                LogHandler.Log("Reading stopped");
                ReadLiveStatus_Stop();
            }
            else
            {
                ConnectionHandler.RnetCommunicationHandler.ReadParameter2BytesAsInt(SystemId.Master, (byte)linCurrentId, (current) =>
                {
                    // The value is stored on the master model first, and the label then shows it
                    // from the model with a mA suffix.
                    WheelchairSystem.Master.Current = current;
                    Blink(_statusInfoControlCurrent.LabelValue);
                    InvokeSetTextAndBackColor(_statusInfoControlCurrent.LabelValue, LorvatixColors.Yellow, string.Format("{0}mA", WheelchairSystem.Master.Current));

                    if (_readLiveValueState == ReadLiveValuesStates.CancellingReadingStatus)
                    {
                        LogHandler.Log("Reading stopped");
                        ReadLiveStatus_Stop();
                    }
                    else
                    {
                        ConnectionHandler.RnetCommunicationHandler.ReadParameter2BytesAsInt(SystemId.Master, (byte)voltageId, (voltage) =>
                        {
                            // The raw reading is stored, but the label shows ScaledVoltage, which
                            // the model derives from it.
                            WheelchairSystem.Master.UnScaledVoltage = voltage;
                            Blink(_statusInfoControlVoltage.LabelValue);
                            InvokeSetTextAndBackColor(_statusInfoControlVoltage.LabelValue, LorvatixColors.Yellow, string.Format("{0}V", WheelchairSystem.Master.ScaledVoltage));

                            if (_readLiveValueState == ReadLiveValuesStates.CancellingReadingStatus)
                            {
                                LogHandler.Log("Reading stopped");
                                ReadLiveStatus_Stop();
                            }
                            else
                            {
                                ConnectionHandler.RnetCommunicationHandler.ReadParameter2BytesAsInt(SystemId.Master, (byte)chargeId, (charging) =>
                                {
                                    WheelchairSystem.Master.Charging = charging;
                                    // The label's name changes depending on SystemPilotPlus, so it
                                    // is reset on every cycle in case that flag has changed.
                                    InvokeSetText(_statusInfoControlCharging.LabelName, WheelchairSystem.Master.SystemPilotPlus ? TranslationKeys.ChargerStatePlus : TranslationKeys.Labels_Charging);
                                    Blink(_statusInfoControlCharging.LabelValue);
                                    // The ON/OFF text comes from ChargingOk, which the model
                                    // derives from the raw Charging value. Each state has its own
                                    // Plus variant.
                                    InvokeSetTextAndBackColor(_statusInfoControlCharging.LabelValue, LorvatixColors.Yellow, WheelchairSystem.Master.ChargingOk ? (WheelchairSystem.Master.SystemPilotPlus ? TranslationKeys.ChargerOnPlus : TranslationKeys.ChargerOn) : (WheelchairSystem.Master.SystemPilotPlus ? TranslationKeys.ChargerOffPlus : TranslationKeys.ChargerOff));

                                    if (_readLiveValueState == ReadLiveValuesStates.CancellingReadingStatus)
                                    {
                                        LogHandler.Log("Reading stopped");
                                        ReadLiveStatus_Stop();
                                    }
                                    else
                                    {
                                        ConnectionHandler.RnetCommunicationHandler.ReadParameter2BytesAsInt(SystemId.Master, (byte)brakeReleaseId, (brakeRelease) =>
                                        {
                                            WheelchairSystem.Master.BrakeRelease = brakeRelease;
                                            InvokeSetText(_statusInfoControlBrakeRelease.LabelName, WheelchairSystem.Master.SystemPilotPlus ? TranslationKeys.BrakeReleaseOutputPlus : TranslationKeys.BrakeReleaseOutput);
                                            Blink(_statusInfoControlBrakeRelease.LabelValue);
                                            // Same pattern as the charger: BrakeReleaseOk picks on
                                            // or off, and SystemPilotPlus picks the wording.
                                            // Unlike the charger, the keys are translated here
                                            // before being passed.
                                            InvokeSetTextAndBackColor(_statusInfoControlBrakeRelease.LabelValue, LorvatixColors.Yellow, WheelchairSystem.Master.BrakeReleaseOk ? (WheelchairSystem.Master.SystemPilotPlus ? TranslationKeys.BrakeOnPlus.Translate() : TranslationKeys.BrakeOn.Translate()) : (WheelchairSystem.Master.SystemPilotPlus ? TranslationKeys.BrakeOffPlus.Translate() : TranslationKeys.BrakeOff.Translate()));

                                            if (_readLiveValueState == ReadLiveValuesStates.CancellingReadingStatus)
                                            {
                                                LogHandler.Log("Reading stopped");
                                                ReadLiveStatus_Stop();
                                            }
                                            else
                                            {
                                                // Inhibit out is read as a single byte, unlike the
                                                // two-byte reads around it. Its display text comes
                                                // from the model's InhibitOutText.
                                                ConnectionHandler.RnetCommunicationHandler.ReadParameterByte(SystemId.Master, (byte)inhibitOutId, (inhibitOut) =>
                                                {
                                                    WheelchairSystem.Master.InhibitOut = inhibitOut;
                                                    Blink(_statusInfoControlInhibitOut.LabelValue);
                                                    InvokeSetTextAndBackColor(_statusInfoControlInhibitOut.LabelValue, LorvatixColors.Yellow, WheelchairSystem.Master.InhibitOutText);

                                                    if (_readLiveValueState == ReadLiveValuesStates.CancellingReadingStatus)
                                                    {
                                                        LogHandler.Log("Reading stopped");
                                                        ReadLiveStatus_Stop();
                                                    }
                                                    else
                                                    {
                                                        ConnectionHandler.RnetCommunicationHandler.ReadParameter2BytesAsInt(SystemId.Master, (byte)lightStatusId, (lightStatus) =>
                                                        {
                                                            // One light status reading feeds three labels:
                                                            // light, right indicator and left indicator. The
                                                            // model derives each of them from LightStatus.
                                                            WheelchairSystem.Master.LightStatus = lightStatus;
                                                            Blink(_statusInfoControlLight.LabelValue);
                                                            InvokeSetTextAndBackColor(_statusInfoControlLight.LabelValue, LorvatixColors.Yellow, WheelchairSystem.Master.LightOn ? TranslationKeys.PlugApplication_On.Translate() : TranslationKeys.PlugApplication_Off.Translate());

                                                            Blink(_statusInfoControlRightIndicator.LabelValue);
                                                            InvokeSetTextAndBackColor(_statusInfoControlRightIndicator.LabelValue, LorvatixColors.Yellow, WheelchairSystem.Master.RightIndicatorOn ? TranslationKeys.PlugApplication_On.Translate() : TranslationKeys.PlugApplication_Off.Translate());

                                                            Blink(_statusInfoControlLeftIndicator.LabelValue);
                                                            InvokeSetTextAndBackColor(_statusInfoControlLeftIndicator.LabelValue, LorvatixColors.Yellow, WheelchairSystem.Master.LeftIndicatorOn ? TranslationKeys.PlugApplication_On.Translate() : TranslationKeys.PlugApplication_Off.Translate());

                                                            if (_readLiveValueState == ReadLiveValuesStates.CancellingReadingStatus)
                                                            {
                                                                LogHandler.Log("Reading stopped");
                                                                ReadLiveStatus_Stop();
                                                            }
                                                            else
                                                            {
                                                                // The callback receives pairs keyed by node system
                                                                // id. The value's Key is shown as the position in
                                                                // column 6 of the node table.
                                                                ConnectionHandler.RnetCommunicationHandler.ReadPositionAndErrorsFromActuators((positions) =>
                                                                {
                                                                    foreach (KeyValuePair<short, KeyValuePair<short, short>> position in positions)
                                                                    {
                                                                        // Only rows whose position cell already has text are
                                                                        // updated. Nodes whose row has no text in that cell
                                                                        // are skipped, even if they report a position.
                                                                        if (_statusTableNodes[6, position.Key].Text.IsNotNullOrEmpty())
                                                                        {
                                                                            Blink(_statusTableNodes[6, position.Key]);
                                                                            InvokeSetTextAndBackColor(_statusTableNodes[6, position.Key], LorvatixColors.Yellow, position.Value.Key.ToString());

                                                                            // The status text is decoded from the node's own
                                                                            // Position.Value, not from the pair received here.
                                                                            // Nodes that WheelchairSystem.Node does not find
                                                                            // keep their position text but get no status.
                                                                            WheelchairNode node = WheelchairSystem.Node(position.Key);
                                                                            if (node != null)
                                                                            {
                                                                                // The status defaults to Movement in yellow. The bit
                                                                                // checks below run in order and each one overwrites
                                                                                // the one before, so the last set bit wins.
                                                                                Color backColor = LorvatixColors.Yellow;
                                                                                TranslationKeys text = TranslationKeys.Movement;
                                                                                // Bits 1, 2 and 4 only count when the matching bit
                                                                                // is also set in NodeErrorsMask; otherwise they are
                                                                                // just logged as ignored. For example, Value 6 with
                                                                                // mask 7 ends as Overcurrent, but with mask 1 both
                                                                                // bits are ignored and Movement stays.
                                                                                if ((node.Position.Value & 1) > 0)
                                                                                {
                                                                                    // sensor failure
                                                                                    if ((node.Position.Value & 1 & node.NodeErrorsMask) > 0)
                                                                                    {
                                                                                        // Node types 9 and 12 report this bit as a range
                                                                                        // error in orange rather than a red sensor failure.
                                                                                        text = (node.NodeTypeId == 9 || node.NodeTypeId == 12) ? TranslationKeys.ErrorRange : TranslationKeys.SensorFailure;
                                                                                        backColor = (node.NodeTypeId == 9 || node.NodeTypeId == 12) ? LorvatixColors.Orange : LorvatixColors.Red;
                                                                                        LogHandler.Log("Node {0} sensor failure", node.SystemId);
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        LogHandler.Log("Node {0} sensor failure, ignored", node.SystemId);
                                                                                    }
                                                                                }
                                                                                if ((node.Position.Value & 2) > 0)
                                                                                {
                                                                                    // no load
                                                                                    if ((node.Position.Value & 2 & node.NodeErrorsMask) > 0)
                                                                                    {
                                                                                        text = TranslationKeys.NoLoad;
                                                                                        backColor = LorvatixColors.Red;
                                                                                        LogHandler.Log("Node {0} no load", node.SystemId);
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        LogHandler.Log("Node {0} no load, ignored", node.SystemId);
                                                                                    }
                                                                                }
                                                                                if ((node.Position.Value & 4) > 0)
                                                                                {
                                                                                    // over current
                                                                                    if ((node.Position.Value & 4 & node.NodeErrorsMask) > 0)
                                                                                    {
                                                                                        text = TranslationKeys.Overcurrent;
                                                                                        backColor = LorvatixColors.Red;
                                                                                        LogHandler.Log("Node {0} over current", node.SystemId);
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        LogHandler.Log("Node {0} over current, ignored", node.SystemId);
                                                                                    }
                                                                                }
                                                                                if ((node.Position.Value & 8) > 0)
                                                                                {
                                                                                    // inhibited
                                                                                    text = TranslationKeys.Inhibited;
                                                                                    // Bits 8 and 16 ignore NodeErrorsMask. For example,
                                                                                    // Value 9 with mask 1 first sets sensor failure and
                                                                                    // then becomes Inhibited.
                                                                                    backColor = LorvatixColors.Red;
                                                                                    LogHandler.Log("Node {0} inhibit", node.SystemId);
                                                                                }
                                                                                if ((node.Position.Value & 16) > 0)
                                                                                {
                                                                                    // stall
                                                                                    text = TranslationKeys.Stalled;
                                                                                    // Stall is checked last, so it overrides every other
                                                                                    // status. For example, Value 24 shows Stalled.
                                                                                    backColor = LorvatixColors.Red;
                                                                                    LogHandler.Log("Node {0} stall", node.SystemId);
                                                                                }
                                                                                // The cell is compared with the translated text, so
                                                                                // it only blinks and repaints when the status has
                                                                                // actually changed, not on every cycle.
                                                                                if (_statusTableNodes[7, node.SystemId].Text != text.Translate())
                                                                                {
                                                                                    Blink(_statusTableNodes[7, node.SystemId]);
                                                                                    InvokeSetTextAndBackColor(_statusTableNodes[7, node.SystemId], backColor, text);
                                                                                }
                                                                            }
                                                                        }
                                                                    }

                                                                    if (_readLiveValueState == ReadLiveValuesStates.CancellingReadingStatus)
                                                                    {
                                                                        LogHandler.Log("Reading stopped");
                                                                        ReadLiveStatus_Stop();
                                                                    }
                                                                    else
                                                                    {
                                                                        // Switch box lists are rebuilt on every cycle: node
                                                                        // type 4 for switch boxes and type 7 for alternative
                                                                        // switch boxes. ReadLiveStatus_Ics3_ReadSwitchBox
                                                                        // removes items from them as it reads, so they must
                                                                        // be fresh lists each time.
                                                                        var switchBoxes = WheelchairSystem.Nodes.Where(node => node.NodeTypeId == 4).ToList();
                                                                        var altSwitchBoxes = WheelchairSystem.Nodes.Where(node => node.NodeTypeId == 7).ToList();
                                                                        ReadLiveStatus_Ics3_ReadSwitchBox(linCurrentId, voltageId, chargeId, brakeReleaseId, inhibitOutId, lightStatusId, switchBoxButtonsId, altSwitchBoxButtonsId, switchBoxes, altSwitchBoxes);
                                                                    }
                                                                }, () =>
                                                                {
                                                                    // A failed position read stops polling just like the
                                                                    // parameter reads do.
                                                                    ReadLiveStatus_Stop(TranslationKeys.ConnectionFailure.Translate());
                                                                });
                                                            }
                                                        }, () =>
                                                        {
                                                            ReadLiveStatus_Stop(TranslationKeys.ConnectionFailure.Translate());
                                                        });
                                                    }
                                                }, () =>
                                                {
                                                    ReadLiveStatus_Stop(TranslationKeys.ConnectionFailure.Translate());
                                                });
                                            }
                                        }, () =>
                                        {
                                            ReadLiveStatus_Stop(TranslationKeys.ConnectionFailure.Translate());
                                        });
                                    }
                                }, () =>
                                {
                                    ReadLiveStatus_Stop(TranslationKeys.ConnectionFailure.Translate());
                                });
                            }
                        }, () =>
                        {
                            ReadLiveStatus_Stop(TranslationKeys.ConnectionFailure.Translate());
                        });
                    }
                }, () =>
                {
                    ReadLiveStatus_Stop(TranslationKeys.ConnectionFailure.Translate());
                });
            }
        }
        /// <summary>
        /// Reads button states from one switch box per call, removing it from the front of its
        /// list, and calls itself from the success callback until both lists are used up. It then
        /// starts a new cycle in ReadLiveStatus_Ics3_Read. For example, with two type-4 nodes, one
        /// type-7 node and non-zero ids, three reads run before the cycle starts again. The
        /// parameter ids are passed along only so they can be handed back.
        /// </summary>
        private void ReadLiveStatus_Ics3_ReadSwitchBox(uint linCurrentId, uint voltageId, uint chargeId, uint brakeReleaseId, uint inhibitOutId, uint lightStatusId, uint switchBoxButtonsId, uint altSwitchBoxButtonsId, List<WheelchairNode> switchBoxes, List<WheelchairNode> altSwitchBoxes)
        {
            // A buttons id of 0 turns off reading for that group. Type-4 nodes then fall through
            // to the alternative branch and are left in their list unread.
            if (switchBoxes.Count > 0 && switchBoxButtonsId > 0)
            {
                // The node is taken off the list before the request, so the recursive call moves
                // on to the next one. The callback still holds this node to update its row.
                WheelchairNode switchBox = switchBoxes[0];
                switchBoxes.RemoveAt(0);
                ConnectionHandler.RnetCommunicationHandler.ReadParameter2BytesAsInt((SystemId)switchBox.SystemId, (byte)switchBoxButtonsId, (switchBoxButtons) =>
                {
                    Blink(_statusTableNodes[6, switchBox.SystemId]);
                    // Button states are shown in the same position column that the actuator read
                    // uses. The node's GetButtonState turns the raw value into the text shown.
                    InvokeSetTextAndBackColor(_statusTableNodes[6, switchBox.SystemId], LorvatixColors.Yellow, switchBox.GetButtonState(switchBoxButtons));

                    if (_readLiveValueState == ReadLiveValuesStates.CancellingReadingStatus)
                    {
                        LogHandler.Log("Reading stopped");
                        ReadLiveStatus_Stop();
                    }
                    else
                    {
                        // The same list objects are passed again, which is how progress through
                        // the switch boxes is kept between calls.
                        ReadLiveStatus_Ics3_ReadSwitchBox(linCurrentId, voltageId, chargeId, brakeReleaseId, inhibitOutId, lightStatusId, switchBoxButtonsId, altSwitchBoxButtonsId, switchBoxes, altSwitchBoxes);
                    }
                }, () =>
                {
                    ReadLiveStatus_Stop(TranslationKeys.ConnectionFailure.Translate());
                });
            }
            else if (altSwitchBoxes.Count > 0 && altSwitchBoxButtonsId > 0)
            {
                // Alternative switch boxes are read only after every regular switch box, one per
                // call, in the same way.
                WheelchairNode altSwitchBox = altSwitchBoxes[0];
                altSwitchBoxes.RemoveAt(0);
                ConnectionHandler.RnetCommunicationHandler.ReadParameter2BytesAsInt((SystemId)altSwitchBox.SystemId, (byte)altSwitchBoxButtonsId, (altSwitchBoxButtons) =>
                {
                    Blink(_statusTableNodes[6, altSwitchBox.SystemId]);
                    InvokeSetTextAndBackColor(_statusTableNodes[6, altSwitchBox.SystemId], LorvatixColors.Yellow, altSwitchBox.GetButtonState(altSwitchBoxButtons));

                    if (_readLiveValueState == ReadLiveValuesStates.CancellingReadingStatus)
                    {
                        LogHandler.Log("Reading stopped");
                        ReadLiveStatus_Stop();
                    }
                    else
                    {
                        ReadLiveStatus_Ics3_ReadSwitchBox(linCurrentId, voltageId, chargeId, brakeReleaseId, inhibitOutId, lightStatusId, switchBoxButtonsId, altSwitchBoxButtonsId, switchBoxes, altSwitchBoxes);
                    }
                }, () =>
                {
                    ReadLiveStatus_Stop(TranslationKeys.ConnectionFailure.Translate());
                });
            }
            else
            {
                // With both lists used up, or their ids at 0, the next Ics3 cycle starts right
                // away, so polling keeps going until cancelled.
                ReadLiveStatus_Ics3_Read(linCurrentId, voltageId, chargeId, brakeReleaseId, inhibitOutId, lightStatusId, switchBoxButtonsId, altSwitchBoxButtonsId);
            }
        }

        /// <summary>
        /// One ICS4 poll. It reads the whole status block in one request, whose handler
        /// (ReadLiveStatus_Ics4_HandleStatus) fills the tables as Status_InitializePanel builds them
        /// and then calls this again, so there is never more than one request on the bus at a time.
        /// </summary>
        private void ReadLiveStatus_Ics4_Read()
        {
            // Checked on every call, so a cancel request takes effect between status reads.
            if (_readLiveValueState == ReadLiveValuesStates.CancellingReadingStatus)
            {
                LogHandler.Log("Reading stopped");
                ReadLiveStatus_Stop();
            }
            else
            {
                // ReadLiveStatus_Ics4_HandleStatus is passed as the success handler. A failed read
                // stops polling and shows the connection failure message.
                ConnectionHandler.RnetFtdiHandler.ReadStatusInfo(ReadLiveStatus_Ics4_HandleStatus, () =>
                {
                    ReadLiveStatus_Stop(TranslationKeys.ConnectionFailure.Translate());
                });
            }
        }
    }
}
