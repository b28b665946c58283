/*
 * Gets the calibration parameter ids for the node type from the global settings and stores them in
 * the main form's fields. Any id that is required but invalid ends the run through
 * Calibration_Failed. If the run has not been cancelled, the chair is put into configuration mode
 * and two reads run in a chain of callbacks: first the minimum position, then the actuator length.
 * Each value is stored on the main form before control passes to Calibration_HandleHasHallSensor.
 * The status cell for the system turns yellow when the run starts and red if it is cancelled.
 */
using MiriRio;

namespace WheelchairBuilder
{
    // Moved from MainForm.StepContexts.cs (which stays out of the build): the step the calibration chain of
    // MainForm.DefFileAndCalibration.cs starts after its four calibrate-type writes.
    public partial class MainForm : LorvatixMainForm
    {
        /// <summary>
        /// Carries one calibration run through the asynchronous callbacks. Every field must be set
        /// before Start is called, because every step reads them.
        /// </summary>
        private sealed class CalibrationContext
        {
            /// <summary>
            /// Passed to Calibration_FailED and Calibration_HandleHasHallSensor to identify the
            /// node the run is for.
            /// </summary>
            internal WheelchairNode node;

            /// <summary>
            /// Key for every parameter-id lookup in Start.
            /// </summary>
            internal uint nodeTypeId;

            /// <summary>
            /// Flags for the run; only HasHallSensor is tested here, and the full value is passed
            /// on to the hall-sensor step.
            /// </summary>
            internal CalibrationTypes type;

            /// <summary>
            /// The dialog of the run; the cancel path closes and disposes it, and the failure and
            /// hall-sensor steps receive it.
            /// </summary>
            internal LorvatixDialogResultForm form;

            internal MainForm mainForm;

            /// <summary>
            /// Used both as the status-table column and, cast to SystemId, as the bus address of
            /// every read.
            /// </summary>
            internal int systemId;

            internal void Start()
            {
                mainForm.InvokeSetBackColor(mainForm._statusTableNodes[6, systemId], LorvatixColors.Yellow);
                // The lookups run in a fixed order, and the first invalid one returns at once, so
                // the ids after it keep whatever values they had before.
                NodeTypeParameter num = EnvironmentHandler.GlobalSettings.GetParameterMaxAverageCurrentPeakOut(nodeTypeId);
                if (!num.IsValid)
                {
                    mainForm.Calibration_Failed(form, node);
                    return;
                }
                mainForm._idMaxAverageCurrentPeakOut = num.Id;
                NodeTypeParameter num1 = EnvironmentHandler.GlobalSettings.GetParameteMaxCurrentPeakOut(nodeTypeId);
                if (!num1.IsValid)
                {
                    mainForm.Calibration_Failed(form, node);
                    return;
                }
                mainForm._idMaxCurrentPeakOut = num1.Id;
                NodeTypeParameter num2 = EnvironmentHandler.GlobalSettings.GetParameterMaxAverageCurrentPeakIn(nodeTypeId);
                if (!num2.IsValid)
                {
                    mainForm.Calibration_Failed(form, node);
                    return;
                }
                mainForm._idMaxAverageCurrentPeakIn = num2.Id;
                NodeTypeParameter num3 = EnvironmentHandler.GlobalSettings.GetParameterMaxCurrentPeakIn(nodeTypeId);
                if (!num3.IsValid)
                {
                    mainForm.Calibration_Failed(form, node);
                    return;
                }
                mainForm._idMaxCurrentPeakIn = num3.Id;
                NodeTypeParameter num4 = EnvironmentHandler.GlobalSettings.GetParameterOutputCurrent(nodeTypeId);
                if (!num4.IsValid)
                {
                    mainForm.Calibration_Failed(form, node);
                    return;
                }
                mainForm._idOutputCurrent = num4.Id;
                NodeTypeParameter num5 = EnvironmentHandler.GlobalSettings.GetParameterMinPosition(nodeTypeId);
                if (!num5.IsValid)
                {
                    mainForm.Calibration_Failed(form, node);
                    return;
                }
                mainForm._idMinPosition = num5.Id;
                NodeTypeParameter num6 = EnvironmentHandler.GlobalSettings.GetParameterActuatorLength(nodeTypeId);
                if (!num6.IsValid)
                {
                    mainForm.Calibration_Failed(form, node);
                    return;
                }
                mainForm._idActuatorLength = num6.Id;
                // The four hall-sensor ids are required only when type has HasHallSensor; without
                // that flag their Id is stored even when the lookup is invalid.
                NodeTypeParameter num7 = EnvironmentHandler.GlobalSettings.GetParameterHallSensorCalibrationA(nodeTypeId);
                if ((type & CalibrationTypes.HasHallSensor) > 0 && !num7.IsValid)
                {
                    mainForm.Calibration_Failed(form, node);
                    return;
                }
                mainForm._idHallSensorCalibrationA = num7.Id;
                NodeTypeParameter num8 = EnvironmentHandler.GlobalSettings.GetParameterHallSensorCalibrationB(nodeTypeId);
                if ((type & CalibrationTypes.HasHallSensor) > 0 && !num8.IsValid)
                {
                    mainForm.Calibration_Failed(form, node);
                    return;
                }
                mainForm._idHallSensorCalibrationB = num8.Id;
                NodeTypeParameter num9 = EnvironmentHandler.GlobalSettings.GetParameterHallSensorA(nodeTypeId);
                if ((type & CalibrationTypes.HasHallSensor) > 0 && !num9.IsValid)
                {
                    mainForm.Calibration_Failed(form, node);
                    return;
                }
                mainForm._idHallSensorA = num9.Id;
                NodeTypeParameter num10 = EnvironmentHandler.GlobalSettings.GetParameterHallSensorB(nodeTypeId);
                if ((type & CalibrationTypes.HasHallSensor) > 0 && !num10.IsValid)
                {
                    mainForm.Calibration_Failed(form, node);
                    return;
                }
                mainForm._idHallSensorB = num10.Id;
                // Cancellation is checked once, after all the lookups and before any bus traffic.
                // A cancelled run turns the cell red and closes the form without calling
                // Calibration_Failed.
                if (mainForm._calibrationCancelled)
                {
                    mainForm.InvokeSetBackColor(mainForm._statusTableNodes[6, systemId], LorvatixColors.Red);
                    mainForm.InvokeCloseAndDispose(form);
                    return;
                }
                // Order on the bus: configuration mode on, then the minimum position, then the
                // actuator length. modeChanged is not examined, so the first read starts whatever
                // its value is. Every failure callback ends in Calibration_Failed.
                ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(true, modeChanged => ConnectionHandler.RnetCommunicationHandler.ReadParameter2BytesAsInt((SystemId) systemId, (byte)mainForm._idMinPosition, minimumPosition =>
                {
                    // The 16-bit reading is reinterpreted as signed, so 0xFFFE becomes -2.
                    mainForm._minPosition = (short) minimumPosition;
                    LogHandler.Log($"Minimum position (ID {mainForm._idMinPosition}): {mainForm._minPosition}");
                    ConnectionHandler.RnetCommunicationHandler.ReadParameter2BytesAsInt((SystemId)systemId, (byte)mainForm._idActuatorLength, HandleActuatorLength, HandleActuatorLengthFailed);
                }, HandleMinPositionFailed), HandleConfigurationModeFailed);
            }

            /// <summary>
            /// Starts the same minimum-position read that Start makes inline, here as a named
            /// callback that takes the mode flag.
            /// </summary>
            internal void ReadMinPosition(bool modeChanged)
            {
                ConnectionHandler.RnetCommunicationHandler.ReadParameter2BytesAsInt((SystemId) systemId, (byte)mainForm._idMinPosition, HandleMinPosition, HandleMinPositionFailed);
            }

            internal void HandleConfigurationModeFailed()
            {
                mainForm.Calibration_Failed(form, node);
            }

            /// <summary>
            /// Does the same as the inline callback in Start: stores the value as signed, logs it,
            /// then reads the actuator length.
            /// </summary>
            internal void HandleMinPosition(ushort minimumPosition)
            {
                mainForm._minPosition = (short) minimumPosition;
                LogHandler.Log($"Minimum position (ID {mainForm._idMinPosition}): {mainForm._minPosition}");
                ConnectionHandler.RnetCommunicationHandler.ReadParameter2BytesAsInt((SystemId)systemId, (byte)mainForm._idActuatorLength, HandleActuatorLength, HandleActuatorLengthFailed);
            }

            internal void HandleMinPositionFailed()
            {
                mainForm.Calibration_Failed(form, node);
            }

            internal void HandleActuatorLength(ushort actuatorLength)
            {
                // Unlike the minimum position, the length is stored without a signed conversion.
                mainForm._actuatorLength = actuatorLength;
                LogHandler.Log($"Actuator length (ID {mainForm._idActuatorLength}): {mainForm._actuatorLength}");
                // Last step of this context; the hall-sensor step receives the same form, node and
                // type.
                mainForm.Calibration_HandleHasHallSensor(form, node, type);
            }

            internal void HandleActuatorLengthFailed()
            {
                mainForm.Calibration_Failed(form, node);
            }
        }
    }
}
