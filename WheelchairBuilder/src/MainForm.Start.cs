/*
 * Lays out the start tab and runs several device exchanges over callbacks: reading all settings
 * and parameter lists into a timestamped XML file, the connect handlers for live settings and live
 * status, filling the status tables, and rescuing the master module. Each device call takes a
 * success callback and a failure callback, and the next step is started only from the success
 * callback. Nesting and self-calling methods therefore keep the steps in strict order, and a
 * failure ends the chain by showing a message. Steps share state through fields such as
 * _parameterIdSettings, _readLiveValueState and the _rescue* fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MiriRio;

namespace WheelchairBuilder
{
    public partial class MainForm : LorvatixMainForm
    {
        #region Components

        //Start
        private void Start_RedrawPanel()
        {
            // The same margin is used as the gap between the buttons, as the outer edge, and as
            // the top offset of the button row.
            var margin = 10;

            //Start Buttons
            var panelWidth = _panelOfTabButtonStart.Width;
            var numberOfButtons = (EnvironmentHandler.RunningOnDevelopmentPc ? 5 : 5);
            // The buttons and the six gaps (one before each button and one after the last) share
            // the panel width. For a 560 px panel: (560 - 6*10) / 5 = 100 px per button. Integer
            // division drops any remainder.
            var buttonWidth = (panelWidth - (numberOfButtons + 1) * margin) / numberOfButtons;
            // The buttons must be resized before they are placed, because each position below is
            // read from the previous button's Right.
            InvokeRedraw(buttonWidth, Fonts.ButtonRegular, _startButtonFindMatchingConfigFile, _startButtonOpenBackupConfigFile, _startButtonOpenOtherConfigFile, _startButtonOpenSubFile, _startButtonOpenDefFile);

            // The buttons are laid out left to right in the order matching, other, backup, sub
            // file, def file, which differs from the argument order above.
            _startButtonFindMatchingConfigFile.Location = new Point(margin, margin);
            _startButtonOpenOtherConfigFile.Location = new Point(_startButtonFindMatchingConfigFile.Right + margin, margin);
            _startButtonOpenBackupConfigFile.Location = new Point(_startButtonOpenOtherConfigFile.Right + margin, margin);
            _startButtonOpenSubFile.Location = new Point(_startButtonOpenBackupConfigFile.Right + margin, margin);
            _startButtonOpenDefFile.Location = new Point(_startButtonOpenSubFile.Right + margin, margin);

            //Start Info Control Groups
            panelWidth = _panelOfTabButtonStart.Width * 2 / 3;
            // The wheelchair and system groups use two thirds of the panel, split evenly. For a
            // 900 px panel: 600 / 2 = 300, plus _extraNameValueWidth for each column.
            var namewidth = panelWidth / 2 + _extraNameValueWidth;
            var valueWidth = panelWidth / 2 + _extraNameValueWidth;
            InvokeRedraw(namewidth, valueWidth, _startInfoControlGroupWheelchair, _startInfoControlGroupIcsSystem);

            // The matching-config group uses three quarters of the panel, split 40/60. For 900 px:
            // 675 gives 270 for the name and 405 for the value, each plus the extra width.
            panelWidth = _panelOfTabButtonStart.Width * 3 / 4; //Wider
            namewidth = panelWidth * 4 / 10 + _extraNameValueWidth;
            valueWidth = panelWidth * 6 / 10 + _extraNameValueWidth;
            InvokeRedraw(namewidth, valueWidth, _startInfoControlGroupMatchingConfigFiles);

            //Start Locations
            var topY = _panelOfTabButtonStart.Height - _startButtonFindMatchingConfigFile.Bottom - _startInfoControlGroupWheelchair.Height - _startInfoControlGroupIcsSystem.Height - _startInfoControlGroupMatchingConfigFiles.Height;
            // A quarter of the free space goes between each pair of groups, and half a quarter
            // goes above the first group. For 200 px free: middleY = 50, 25 above the wheelchair
            // group, 50 between groups, and the rest is left at the bottom.
            var middleY = topY / 4;
            // Each group is centred horizontally on the panel.
            _startInfoControlGroupWheelchair.Location = new Point((_panelOfTabButtonStart.Width - _startInfoControlGroupWheelchair.Width) / 2, _startButtonFindMatchingConfigFile.Bottom + middleY / 2);
            _startInfoControlGroupIcsSystem.Location = new Point((_panelOfTabButtonStart.Width - _startInfoControlGroupIcsSystem.Width) / 2, _startInfoControlGroupWheelchair.Bottom + middleY);
            _startInfoControlGroupMatchingConfigFiles.Location = new Point((_panelOfTabButtonStart.Width - _startInfoControlGroupMatchingConfigFiles.Width) / 2, _startInfoControlGroupIcsSystem.Bottom + middleY);
        }

        private void Start_ClearInfo()
        {
            // When called off the UI thread, for example from a device callback, the method
            // re-invokes itself on the form's thread and returns.
            if (InvokeRequired)
            {
                Invoke(new Delegates.Empty(Start_ClearInfo));
                return;
            }

            // After the reset, the two config-file value labels get the "finding configuration
            // file" tooltip.
            InvokeReset(_startInfoControlGroupWheelchair, _startInfoControlGroupIcsSystem, _startInfoControlGroupMatchingConfigFiles);

            InvokeSetToolTip(_startInfoControlMatchingConfigFile.LabelValue, TranslationKeys.FindingConfigurationFile);
            InvokeSetToolTip(_startInfoControlMoreRecentConfigFile.LabelValue, TranslationKeys.FindingConfigurationFile);
        }

        #endregion

        #region Actions

        /// <summary>
        /// Reads the firmware, model and UI revisions, every setting in _parameterIdSettings and
        /// one parameter list per function node. It saves everything to an XML file and passes that
        /// file's path to action. A loaded configuration file is required, or the method only logs
        /// and returns.
        /// </summary>
        private void Test_ReadAllSettings_ButtonClick(Action<string> action = null)
        {
            LogHandler.LogNewSection("ReadAllFromIcs");
            if (Program.FileHandler.ConfigurationFileIcs3 == null)
            {
                LogHandler.Log("No config file loaded");
                return;
            }
            // Stops here if either check returns false, before any progress form is created.
            if (!AskForReadLiveValuesStop())
                return;
            if (!VerifyConnection())
                return;

            var progressForm = new LorvatixProgressForm(this, false, "Reading all settings and parameters...", false, TranslationKeys.ReadAllSettings, false);
            // The work starts only once the progress form is shown. Connection messages are shown
            // on that form.
            ExecuteActionWhenFormIsShown(progressForm, () => ConnectToPortAndExecuteAction(message => ShowMessage(progressForm, message), () =>
            {
                // 1) Get parameter lists from functions in definition file
                var parameterLists = new List<FunctionNodeToHandle>();
                // Flattens every node of every function except the master into one list, in
                // definition order.
                foreach (WheelchairFunction function in Program.FileHandler.ConfigurationFileIcs3.WheelchairDefinition.FunctionsExcludingMaster)
                {
                    foreach (WheelchairFunctionNode node in function.Nodes)
                    {
                        parameterLists.Add(new FunctionNodeToHandle(function, node));
                    }
                }
                // An empty list is only logged and reading still goes on. More than 28 entries
                // closes the progress form and aborts before anything is read.
                if (parameterLists.IsNullOrEmpty())
                    LogHandler.Log("No parameter lists to read");
                else if (parameterLists.Count > 28)
                {
                    LogHandler.Log("There are more than 28 parameter lists defined in the config file");
                    InvokeCloseAndDispose(progressForm);
                    return;
                }

                // 2) Start getting settings
                progressForm.Total = 3 + _parameterIdSettings.ParameterIds.Count + 3 + parameterLists.Count * 2;

                // Configuration mode is entered first. Each revision read starts inside the
                // previous success callback, so they run one after another. Any failure shows the
                // failed-communication message and starts no further step.
                ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(true, modeChanged =>
                {
                    ConnectionHandler.RnetCommunicationHandler.ReadFirmwareRevision(value =>
                    {
                        progressForm.Progress++;
                        _parameterIdSettings.Firmware = value;
                        ConnectionHandler.RnetCommunicationHandler.ReadModelRevision(value2 =>
                        {
                            progressForm.Progress++;
                            _parameterIdSettings.Model = value2;
                            ConnectionHandler.RnetCommunicationHandler.ReadUiRevision(value3 =>
                            {
                                progressForm.Progress++;
                                _parameterIdSettings.Ui = value3;

                                // Rewinds the settings enumerator so the first MoveNext in the
                                // next method lands on the first setting.
                                _parameterIdSettings.Settings.Reset();
                                Test_ReadAllSettings_HandleNextSetting(progressForm, parameterLists, action);
                            }, () => ShowMessage(progressForm, TranslationKeys.FailedCommunication));
                        }, () => ShowMessage(progressForm, TranslationKeys.FailedCommunication));
                    }, () => ShowMessage(progressForm, TranslationKeys.FailedCommunication));
                }, () => ShowMessage(progressForm, TranslationKeys.FailedCommunication));
            }, true));
        }

        /// <summary>
        /// Reads one setting per call and calls itself from the success callback, so only one read
        /// is in flight at a time. When the enumerator is used up, it moves on to the parameter
        /// lists. A failed read shows a message, and the chain stops.
        /// </summary>
        private void Test_ReadAllSettings_HandleNextSetting(LorvatixProgressForm form, List<FunctionNodeToHandle> parameterLists, Action<string> action)
        {
            if (_parameterIdSettings.Settings.MoveNext())
            {
                // Read setting
                var parameter = _parameterIdSettings.Settings.Current;

                // The id is cast to SettingId, and X and Y are truncated to bytes for the request.
                ConnectionHandler.RnetCommunicationHandler.ReadSettingInt(
                    (SettingId)parameter.Id,
                    (byte)parameter.X,
                    (byte)parameter.Y,
                    value =>
                {
                    form.Progress++;
                    parameter.Value = value;

                    Test_ReadAllSettings_HandleNextSetting(form, parameterLists, action);
                }, () => ShowMessage(form, TranslationKeys.FailedCommunication));
            }
            else
            {
                // Nodes is cleared here so it holds only this run's lists, in the order they are
                // read.
                _parameterIdSettings.Nodes.Clear();
                Test_ReadAllSettings_HandleNextParameterList(form, parameterLists, action);
            }
        }

        /// <summary>
        /// Takes entries from the front of parameterLists, so the caller's list is emptied as
        /// reading goes on. A failed read still adds an empty Node and carries on. Nodes thus gets
        /// exactly one entry per list, in order, and a single failure does not stop the run.
        /// </summary>
        private void Test_ReadAllSettings_HandleNextParameterList(LorvatixProgressForm form, List<FunctionNodeToHandle> parameterLists, Action<string> action)
        {
            // Read parameter list node
            FunctionNodeToHandle parameterList = null;
            if (parameterLists.Count > 0)
            {
                parameterList = parameterLists[0];
                parameterLists.RemoveAt(0);
            }
            if (parameterList != null)
            {
                ConnectionHandler.RnetCommunicationHandler.ReadParameterListEntry(
                    (byte)parameterList.FunctionId,
                    (byte)parameterList.FunctionType,
                    (byte)parameterList.ActuatorType,
                    value =>
                    {
                        // Adds 2 per list, matching the two per list counted in Total.
                        form.Progress += 2;
                        _parameterIdSettings.Nodes.Add(value);
                        Test_ReadAllSettings_HandleNextParameterList(form, parameterLists, action);
                    },
                    () =>
                    {
                        form.Progress += 2;
                        _parameterIdSettings.Nodes.Add(new Node());
                        Test_ReadAllSettings_HandleNextParameterList(form, parameterLists, action);
                    });
                // Returning here means the finishing step runs only once the list is empty.
                return;
            }

            // Finished
            ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(false, () =>
            {
                // Runs after configuration mode is left. The date and time parts are not
                // zero-padded, so a single-digit month gives one digit, and two runs in the same
                // second produce the same name.
                var testDateTime = DateTime.Now;
                var fileName = EnvironmentHandler.TestDirectory.DirCombine("ParameterIds_" +
                    $"{testDateTime.Year}-{testDateTime.Month}-{testDateTime.Day}_" +
                    $"{testDateTime.Hour}-{testDateTime.Minute}-{testDateTime.Second}" +
                    ".xml", false);

                // The file is saved before the form closes, and action gets the full path. A null
                // action is skipped.
                _parameterIdSettings.SaveAs(fileName);
                InvokeCloseAndDispose(form);
                action?.Execute(fileName);
            });
        }

        #endregion

        #region Methods

        /// <summary>
        /// Maps an exit code to a reaction. "Not unlocked" closes the form. The two challenge codes
        /// show a two-line prompt: press a joystick key, or cut the power and press any key. Any
        /// other code shows the failed-communication message and closes the form unless running on
        /// the development PC.
        /// </summary>
        private void Start_HandleExitCode(ExitCodes exitCode)
        {
            if (exitCode == ExitCodes.NotUnlockedForConfiguration)
            {
                InvokeClose();
            }
            else if (exitCode == ExitCodes.NoResponseOnChallenge)
            {
                ShowMessage(new List<string> { TranslationKeys.AwaitingChallenge.Translate(), TranslationKeys.PressKeyOnJoystick.Translate() });
            }
            else if (exitCode == ExitCodes.NoResponseOnChallengeReset)
            {
                ShowMessage(new List<string> { TranslationKeys.AwaitingChallenge.Translate(), TranslationKeys.ShutPowerAndPressAnyKey.Translate() });
            }
            else
            {
                ShowMessage(TranslationKeys.FailedCommunication.Translate());
                if (!EnvironmentHandler.RunningOnDevelopmentPc)
                    InvokeClose();
            }
        }

        /// <summary>
        /// Uses the same mapping of exit codes to reactions as Start_HandleExitCode, for
        /// live-settings reading.
        /// </summary>
        private void ReadLiveSettings_HandleExitCode(ExitCodes exitCode)
        {
            if (exitCode == ExitCodes.NotUnlockedForConfiguration)
            {
                InvokeClose();
            }
            else if (exitCode == ExitCodes.NoResponseOnChallenge)
            {
                ShowMessage(new List<string> { TranslationKeys.AwaitingChallenge.Translate(), TranslationKeys.PressKeyOnJoystick.Translate() });
            }
            else if (exitCode == ExitCodes.NoResponseOnChallengeReset)
            {
                ShowMessage(new List<string> { TranslationKeys.AwaitingChallenge.Translate(), TranslationKeys.ShutPowerAndPressAnyKey.Translate() });
            }
            else
            {
                ShowMessage(TranslationKeys.FailedCommunication.Translate());
                if (!EnvironmentHandler.RunningOnDevelopmentPc)
                    InvokeClose();
            }
        }

        private void ReadLiveSettings_OnConnectFailed(string message)
        {
            ReadLiveSettings_Stop(message);
        }

        /// <summary>
        /// Enters configuration mode, then reads the wheelchair serial number. A failure at either
        /// step stops live-settings reading with the failed-communication text.
        /// </summary>
        private void ReadLiveSettings_OnConnected()
        {
            ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(
                true,
                modeChanged =>
                {
                    ConnectionHandler.RnetCommunicationHandler.ReadWheelchairSerialNumber(
                        serial => ReadLiveSettings_HandleWheelchairSerialNumber(serial),
                        () => ReadLiveSettings_Stop(TranslationKeys.FailedCommunication.Translate()));
                },
                () => ReadLiveSettings_Stop(TranslationKeys.FailedCommunication.Translate()));
        }

        /// <summary>
        /// Shows the serial number supplied to the program in green on the start tab, then
        /// continues as if it had been read from the device.
        /// </summary>
        private void ReadLiveSettings_UseProvidedSerialNumber()
        {
            InvokeSetTextAndBackColor(
                _startInfoControlWheelchairSerialNumber.LabelValue,
                LorvatixColors.Green,
                Program.ProvidedSerialNumber.ToString());
            ReadLiveSettings_HandleWheelchairSerialNumber_Continue();
        }

        /// <summary>
        /// Compares the name from FileGetName(false) with WrittenConfigFile, case-insensitively,
        /// after turning spaces into underscores on both sides. So "Written Config" matches
        /// "written_config". The file must also exist.
        /// </summary>
        private static bool IsWrittenConfigFile(ConfigurationFileSummary summary)
        {
            return summary.Path.FileGetName(false).Replace(" ", "_").Equals(
                       WheelchairSystem.Type.WrittenConfigFile.Replace(" ", "_"),
                       StringComparison.InvariantCultureIgnoreCase)
                   && summary.Path.FileExists();
        }

        /// <summary>
        /// This and the predicates below sort summaries by the Backup flag and by FileIsOld, alone
        /// or combined.
        /// </summary>
        private static bool IsRecentNonBackup(ConfigurationFileSummary summary)
        {
            return !summary.Backup && !summary.Path.FileIsOld();
        }

        private static bool IsOldNonBackup(ConfigurationFileSummary summary)
        {
            return !summary.Backup && summary.Path.FileIsOld();
        }

        private static bool IsRecentBackup(ConfigurationFileSummary summary)
        {
            return summary.Backup && !summary.Path.FileIsOld();
        }

        private static bool IsOldBackup(ConfigurationFileSummary summary)
        {
            return summary.Backup && summary.Path.FileIsOld();
        }

        private static bool IsRecent(ConfigurationFileSummary summary)
        {
            return !summary.Path.FileIsOld();
        }

        private static bool IsOld(ConfigurationFileSummary summary)
        {
            return summary.Path.FileIsOld();
        }

        /// <summary>
        /// Only a manual close sets the cancelled flag. A close made by code leaves it as it was,
        /// and nothing here sets it back to false.
        /// </summary>
        private void Calibration_FormClosed(bool manuallyClosed)
        {
            if (manuallyClosed)
            {
                _calibrationCancelled = true;
            }
        }

        /// <summary>
        /// Pairs each key with whether its firmware value is at least the revision the loaded
        /// configuration file requires. With 12 required, a value of 12 gives true and 11 gives
        /// false. A configuration file must be loaded.
        /// </summary>
        private static KeyValuePair<string, bool> ToFirmwareCompatibility(KeyValuePair<string, int> f)
        {
            return new KeyValuePair<string, bool>(
                f.Key,
                f.Value >= Program.FileHandler.ConfigurationFileIcs3.Type.FirmwareRevision);
        }

        private void ReadLiveStatus_OnConnectFailed(string message)
        {
            ReadLiveStatus_Stop(message);
        }

        private void ReadLiveStatus_OnConnected()
        {
            // Configuration mode is requested as true only when a configuration file is loaded.
            // Otherwise false is sent, and the serial number is read either way.
            ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(
                Program.FileHandler.ConfigurationFileIcs3 != null,
                modeChanged =>
                {
                    ConnectionHandler.RnetCommunicationHandler.ReadWheelchairSerialNumber(
                        serial => ReadLiveStatus_HandleWheelchairSerialNumber(serial),
                        () => ReadLiveStatus_Stop(TranslationKeys.FailedCommunication.Translate()));
                },
                () => ReadLiveStatus_Stop(TranslationKeys.FailedCommunication.Translate()));
        }

        private void ReadLiveStatus_UseProvidedSerialNumber()
        {
            InvokeSetTextAndBackColor(
                _startInfoControlWheelchairSerialNumber.LabelValue,
                LorvatixColors.Green,
                Program.ProvidedSerialNumber.ToString());
            ReadLiveStatus_HandleWheelchairSerialNumber_Continue();
        }

        /// <summary>
        /// Stores the status on the master and shows the dongle state. It then rebuilds the error
        /// table and updates the seat, actuator and switchbox rows. Finally it calls
        /// ReadLiveStatus_Ics4_Read again, so polling continues until one of the early returns ends
        /// it.
        /// </summary>
        private void ReadLiveStatus_Ics4_HandleStatus(Ics4StatusInformation status)
        {
            WheelchairSystem.Master.StatusInformation = status;
            InvokeSetTextAndBackColor(
                _statusInfoControlIcs4DongleConnected.LabelValue,
                LorvatixColors.Yellow,
                status.DongleConnected ? TranslationKeys.Connected : TranslationKeys.NotConnected);

            InvokeReset(_statusTableErrorCodes);
            // Row 0 of each table is skipped, so data rows are 1-based and item i - 1 goes to row
            // i. Error columns hold the two-digit hex code, its translation, and Active in red
            // when the value is nonzero or Inactive in yellow when it is 0.
            for (var i = 1; i <= status.ErrorCodes.Count; i++)
            {
                var errorCode = status.ErrorCodes[i - 1];
                InvokeSetText(
                    _statusTableErrorCodes[0, i],
                    errorCode.Key.ToHexString(true, 2));
                InvokeSetText(
                    _statusTableErrorCodes[1, i],
                    Ics4StatusInformation.TranslateErrorCode(errorCode.Key));
                InvokeSetTextAndBackColor(
                    _statusTableErrorCodes[2, i],
                    errorCode.Value == 0u ? LorvatixColors.Yellow : LorvatixColors.Red,
                    errorCode.Value == 0u ? TranslationKeys.Inactive : TranslationKeys.Active);
            }

            for (var i = 1; i <= status.SeatStatus.Count; i++)
            {
                // Cancellation is checked before each row. Stopping with an empty message ends
                // polling without an error text.
                if (_readLiveValueState == ReadLiveValuesStates.CancellingReadingStatus)
                {
                    LogHandler.Log("Reading stopped");
                    ReadLiveStatus_Stop("");
                    return;
                }
                var seatStatus = status.SeatStatus[i - 1];
                // Column 0 must already hold the id of the incoming seat. A mismatch marks that
                // cell red with the received id and stops reading as a communication failure.
                if (InvokeGetText(_statusTableSeatStatus[0, i]) != seatStatus.Id.ToString())
                {
                    InvokeSetTextAndBackColor(
                        _statusTableSeatStatus[0, i],
                        LorvatixColors.Red,
                        seatStatus.Id.ToString());
                    ReadLiveStatus_Stop(TranslationKeys.FailedCommunication.Translate());
                    return;
                }
                // Only columns 3 to 8 are written here. Columns 1 and 2 keep their existing text.
                InvokeSetTextAndBackColor(_statusTableSeatStatus[3, i], LorvatixColors.Yellow, seatStatus.Position.ToString());
                InvokeSetTextAndBackColor(_statusTableSeatStatus[4, i], LorvatixColors.Yellow, seatStatus.Speed.ToString());
                InvokeSetTextAndBackColor(_statusTableSeatStatus[5, i], LorvatixColors.Yellow, seatStatus.SpeedMin.ToString());
                InvokeSetTextAndBackColor(_statusTableSeatStatus[6, i], LorvatixColors.Yellow, seatStatus.SpeedMinLimiter.ToString());
                InvokeSetTextAndBackColor(_statusTableSeatStatus[7, i], LorvatixColors.Yellow, seatStatus.SpeedMax.ToString());
                InvokeSetTextAndBackColor(_statusTableSeatStatus[8, i], LorvatixColors.Yellow, seatStatus.SpeedMaxLimiter.ToString());
            }

            for (var i = 1; i <= status.ActuatorStatus.Count; i++)
            {
                if (_readLiveValueState == ReadLiveValuesStates.CancellingReadingStatus)
                {
                    LogHandler.Log("Reading stopped");
                    ReadLiveStatus_Stop("");
                    return;
                }
                var actuatorStatus = status.ActuatorStatus[i - 1];
                // A mismatched actuator id only turns the cell red. The text is left unchanged,
                // unlike the seat table.
                if (InvokeGetText(_statusTableActuators[0, i]) != actuatorStatus.Id.ToString())
                {
                    InvokeSetBackColor(_statusTableActuators[0, i], LorvatixColors.Red);
                    ReadLiveStatus_Stop(TranslationKeys.FailedCommunication.Translate());
                    return;
                }
                InvokeSetTextAndBackColor(_statusTableActuators[1, i], LorvatixColors.Yellow, actuatorStatus.Position.ToString());
                InvokeSetTextAndBackColor(_statusTableActuators[2, i], LorvatixColors.Yellow, actuatorStatus.Status.ToHexString(true, 2));
                // The hex status is shown in the cell and its readable form in the tooltip.
                InvokeSetToolTip(_statusTableActuators[2, i], actuatorStatus.StatusString);
            }

            for (var i = 1; i <= status.SwitchboxStatus.Count; i++)
            {
                if (_readLiveValueState == ReadLiveValuesStates.CancellingReadingStatus)
                {
                    LogHandler.Log("Reading stopped");
                    ReadLiveStatus_Stop("");
                    return;
                }
                var switchboxStatus = status.SwitchboxStatus[i - 1];
                if (InvokeGetText(_statusTableSwitchboxes[0, i]) != switchboxStatus.Id.ToString())
                {
                    InvokeSetBackColor(_statusTableSwitchboxes[0, i], LorvatixColors.Red);
                    ReadLiveStatus_Stop(TranslationKeys.FailedCommunication.Translate());
                    return;
                }
                InvokeSetTextAndBackColor(_statusTableSwitchboxes[1, i], LorvatixColors.Yellow, switchboxStatus.Buttons.ToHexString(true, 2));
            }
            // The next poll starts only after every row is updated, so a mismatch or a cancel
            // above ends polling.
            ReadLiveStatus_Ics4_Read();
        }

        /// <summary>
        /// Clears both tabs. When the status tab is enabled, it activates that tab and runs
        /// Update_ButtonClick to refresh it.
        /// </summary>
        private void ClearInfoAndShowStatus()
        {
            Start_ClearInfo();
            Status_ClearInfo();
            if (_tabButtonStatus.IsEnabled)
            {
                InvokeSetIsActive(_tabButtonStatus);
                Update_ButtonClick();
            }
        }

        /// <summary>
        /// Tries the standard rescue image first and the ARM image only if the first one throws. On
        /// success it raises the rescue event with its last flag false. Otherwise it logs both
        /// exception messages, which by then hold the two thrown exceptions, and raises the event
        /// with true.
        /// </summary>
        private static void RescueIcs3Master()
        {
            var done = false;
            var mainException = new Exception();
            var armException = new Exception();
            try
            {
                RescueMasterMethods.RescueMaster(
                    EnvironmentHandler.PortSettings.SerialPortName,
                    Program.FileHandler.RescueMainIcs3Path);
                done = true;
            }
            catch (Exception exception)
            {
                mainException = exception;
                done = false;
            }
            if (!done)
            {
                try
                {
                    RescueMasterMethods.RescueArmMaster(
                        EnvironmentHandler.PortSettings.SerialPortName,
                        Program.FileHandler.RescueMainIcs3ArmPath);
                    done = true;
                }
                catch (Exception exception)
                {
                    armException = exception;
                    done = false;
                }
            }
            if (done)
            {
                RescueMasterMethods.TriggerRescueEvent(0, 0, true, false);
                return;
            }
            LogHandler.Log(mainException.Message);
            LogHandler.Log(armException.Message);
            RescueMasterMethods.TriggerRescueEvent(0, 0, true, true);
        }

        private void RescueMaster_OnFailed(string message)
        {
            // On failure the form is closed and the field cleared, just as on success, and the
            // completion callback is still invoked.
            InvokeCloseAndDispose(_rescueMasterForm);
            _rescueMasterForm = null;
            _rescueMasterActionDone?.Invoke();
        }

        /// <summary>
        /// Writes the wheelchair serial number, then the master serial number as uint, then the
        /// stored configuration file. Each write starts from the previous one's completion.
        /// Afterwards the rescue form is closed and the completion callback invoked.
        /// </summary>
        private void RescueMaster_WriteSerialNumbers()
        {
            ConnectionHandler.RnetCommunicationHandler.WriteWheelchairSerialNumber(
                _rescueWheelchairSerial,
                () => ConnectionHandler.RnetCommunicationHandler.WriteSerialNumber(
                    (uint)_rescueMasterSerial,
                    () =>
                    {
                        Action done = () =>
                        {
                            InvokeCloseAndDispose(_rescueMasterForm);
                            _rescueMasterForm = null;
                            _rescueMasterActionDone?.Invoke();
                        };
                        // A null or empty stored file skips that write and finishes at once.
                        if (_rescueMasterStoredConfigFile.IsNotNullOrEmpty())
                            ConnectionHandler.RnetCommunicationHandler.WriteStoredConfigFile(_rescueMasterStoredConfigFile, done);
                        else
                            done();
                    }));
        }

        private void ClearInfoAndShowStatusAfterRescue()
        {
            Start_ClearInfo();
            Status_ClearInfo();
            if (_tabButtonStatus.IsEnabled)
            {
                InvokeSetIsActive(_tabButtonStatus);
                Update_ButtonClick();
            }
        }

        /// <summary>
        /// Total is set to 200, and the main and seat-plugin rescue files are chosen. Each handler
        /// is removed before it is added, so repeated calls leave a single subscription. The
        /// bootloader is opened and three attempts are allowed before the master module is reset.
        /// </summary>
        private void RescueIcs4_StartProgramming()
        {
            _ics4UpdateForm.Total = 200;
            _ics4SelectedProgramFile1 = Program.FileHandler.RescueMainIcs4Path;
            _ics4SelectedProgramFile2 = Program.FileHandler.RescueSeatPluginIcs4Path;
            BootloaderHandler.AutoBaudrateEvent -= BootloaderHandler_AutoBaudrateEvent;
            BootloaderHandler.AutoBaudrateEvent += BootloaderHandler_AutoBaudrateEvent;
            BootloaderHandler.ProgrammingEvent -= BootloaderHandler_ProgrammingEvent;
            BootloaderHandler.ProgrammingEvent += BootloaderHandler_ProgrammingEvent;
            BootloaderHandler.Open();
            _bootloaderAttempts = 3;
            FtdiHandler.Ics4MasterModuleHandler.Reset(true, true);
        }

        /// <summary>
        /// Returns the name from FileGetName(true) for the given path.
        /// </summary>
        private static string GetFileName(string f)
        {
            return f.FileGetName(true);
        }

        #endregion
    }
}
