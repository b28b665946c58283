/*
 * Runs the main form's startup checks, its toolbar click handlers and the first steps of writing a
 * configuration to the wheelchair. Initialize checks the required folders and rescue firmware
 * files, then picks one start mode: a provided definition file, a provided serial number (a backup
 * search), or the InitializationForm followed by an optional provided config file. Most toolbar
 * handlers first call AskForReadLiveValuesStop, which only lets an action run while no live values
 * are being read. Writing to an ICS3 system is a chain of callbacks, with each step passing the
 * progress form and the success and failure actions on to the next. Each RNET request moves the
 * chain forward only from inside its completion callback.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using MiriRio;
using static MiriRio.DialogResults;

namespace WheelchairBuilder
{
    public partial class MainForm : LorvatixMainForm
    {
        #region Methods

        protected override void Initialize()
        {
            // The folders are created only when RunningOnC is set. Elsewhere they must already
            // exist, or the checks below close the application.
            if (EnvironmentHandler.RunningOnC)
            {
                // Create all folders
                Program.PublicSettings.ChairsFolder.DirCreate();
                Program.PublicSettings.BackupFolder.DirCreate();
                Program.PublicSettings.FirmwareFolder.DirCreate();
                Program.PublicSettings.ModelFolder.DirCreate();
                Program.PublicSettings.UiFolder.DirCreate();
            }

            // Chair folder
            if (!System.IO.Directory.Exists(Program.PublicSettings.ChairsFolder))
            {
                // Every missing-folder and missing-rescue-file check logs the path, tells the
                // user, sets exit code 3 and requests a close. The return then stops Initialize so
                // no start mode runs.
                LogHandler.Log("Could not find {0}", Program.PublicSettings.ChairsFolder);
                ShowMessage("Could not find the folder with config and sub files. Please contact the distributor of this application.");
                Environment.ExitCode = 3;
                InvokeClose();
                return;
            }

            // Backup folder
            if (!System.IO.Directory.Exists(Program.PublicSettings.BackupFolder))
            {
                LogHandler.Log("Could not find {0}", Program.PublicSettings.BackupFolder);
                ShowMessage("Could not find the folder with backups. Please contact the distributor of this application.");
                Environment.ExitCode = 3;
                InvokeClose();
                return;
            }

            // Firmware folder
            if (!System.IO.Directory.Exists(Program.PublicSettings.FirmwareFolder))
            {
                LogHandler.Log("Could not find {0}", Program.PublicSettings.FirmwareFolder);
                ShowMessage("Could not find the folder with master firmware files. Please contact the distributor of this application.");
                Environment.ExitCode = 3;
                InvokeClose();
                return;
            }

            // Model folder
            if (!System.IO.Directory.Exists(Program.PublicSettings.ModelFolder))
            {
                LogHandler.Log("Could not find {0}", Program.PublicSettings.ModelFolder);
                ShowMessage("Could not find the folder with model firmware files. Please contact the distributor of this application.");
                Environment.ExitCode = 3;
                InvokeClose();
                return;
            }

            // Ui folder
            if (!System.IO.Directory.Exists(Program.PublicSettings.UiFolder))
            {
                LogHandler.Log("Could not find {0}", Program.PublicSettings.UiFolder);
                ShowMessage("Could not find the folder with UI firmware files. Please contact the distributor of this application.");
                Environment.ExitCode = 3;
                InvokeClose();
                return;
            }

            // Rescue firmware
            if (!Program.FileHandler.RescueMainIcs3Path.FileExists())
            {
                // Both rescue firmware paths, the plain one and the Arm one, must exist before
                // startup goes on.
                LogHandler.Log("Could not find {0}", Program.FileHandler.RescueMainIcs3Path);
                ShowMessage("Could not find the rescue firmware file. Please contact the distributor of this application.");
                Environment.ExitCode = 3;
                InvokeClose();
                return;
            }

            if (!Program.FileHandler.RescueMainIcs3ArmPath.FileExists())
            {
                LogHandler.Log("Could not find {0}", Program.FileHandler.RescueMainIcs3ArmPath);
                ShowMessage("Could not find the rescue firmware file. Please contact the distributor of this application.");
                Environment.ExitCode = 3;
                InvokeClose();
                return;
            }

            #region Definition

            // A provided .icsdef or .ics4def file is handled the same way. The file is loaded
            // through DefFile_ButtonClick, whose numeric result becomes the process exit code
            // through the cast. A provided definition path that does not exist gives exit code 4,
            // not the 3 used for missing resources.
            if (Program.ProvidedFile.FileHasExtension(".icsdef"))
            {
                // Check of file exists
                if (Program.ProvidedFile.FileExists())
                {
                    // Set flag
                    Program.DefFileProvided = true;

                    // Load specified def
                    DefFile_ButtonClick(Program.ProvidedFile, n => Environment.ExitCode = (int) n);
                    // Returning here skips both serial-number mode and the InitializationForm.
                    return;
                }

                LogHandler.Log("Could not find {0}", Program.ProvidedFile);
                Environment.ExitCode = 4;
                InvokeClose();
                return;
            }

            if (Program.ProvidedFile.FileHasExtension(".ics4def"))
            {
                // Check of file exists
                if (Program.ProvidedFile.FileExists())
                {
                    // Set flag
                    Program.DefFileProvided = true;

                    // Load specified def
                    DefFile_ButtonClick(Program.ProvidedFile, n => Environment.ExitCode = (int) n);
                    return;
                }

                LogHandler.Log("Could not find {0}", Program.ProvidedFile);
                Environment.ExitCode = 4;
                InvokeClose();
                return;
            }

            #endregion

            #region Serial number

            // Only a positive provided serial number selects backup-search mode, and that mode
            // also bypasses the InitializationForm.
            if (Program.ProvidedSerialNumber > 0)
            {
                // A wait dialog is shown, and ExecuteActionWhenFormIsShown runs the search once
                // that dialog is on screen. Each result path below either closes the dialog itself
                // or reports through ShowMessage with the dialog as owner.
                var searchForm = new LorvatixDialogResultForm(this, false, TranslationKeys.Progress_PleaseWait.Translate(), TranslationKeys.Default, TranslationKeys.Default, false, TranslationKeys.Cancel);
                ExecuteActionWhenFormIsShown(searchForm,
                    () =>
                    {
                        // If none of BackupFinderFolders exists on disk, including when the list
                        // is empty, the user is told the serial number was not found and nothing
                        // is searched.
                        var foldersExist = false;
                        foreach (var folder in Program.PublicSettings.BackupFinderFolders)
                        {
                            if (folder.DirExists())
                            {
                                foldersExist = true;
                                break;
                            }
                        }

                        if (!foldersExist)
                        {
                            ShowMessage(searchForm, TranslationKeys.SerialNumberNotFoundInTheBackupFolders, null);
                            return;
                        }

                        // Collect backup dirs
                        var backupFile = "";
                        // Folders are searched in list order, and within a folder zip backups are
                        // preferred over .icscfg files. The first folder with any match wins and
                        // its last match is taken. For example, if folder A has no matches and
                        // folder B has two zips and one .icscfg, the second zip of B is used.
                        foreach (var folder in Program.PublicSettings.BackupFinderFolders)
                        {
                            // Search for zip files
                            var foundOrders = ProducedOrder.Search(folder, Program.ProvidedSerialNumber, ".zip");
                            if (foundOrders.Count > 0)
                            {
                                // Newest should be at the bottom
                                backupFile = foundOrders[foundOrders.Count - 1].Path;
                                break;
                            }

                            // Search for icscfg files
                            foundOrders = ProducedOrder.Search(folder, Program.ProvidedSerialNumber, ".icscfg");
                            if (foundOrders.Count > 0)
                            {
                                // Newest should be at the bottom
                                backupFile = foundOrders[foundOrders.Count - 1].Path;
                                break;
                            }
                        }

                        // A path that is not an existing file ends the search with the no-backup
                        // message.
                        if (!backupFile.FileExists())
                        {
                            LogHandler.Log("File not found");
                            ShowMessage(searchForm, TranslationKeys.NoBackupFileFoundOrFileNameInvalid, null);
                            return;
                        }

                        if (backupFile.FileHasExtension(".zip"))
                        {
                            // Unzip file
                            var filePath = backupFile.FileUnzip(Program.PublicSettings.BackupFolder, ".icscfg");
                            if (filePath.IsNotNullOrEmpty())
                            {
                                // The wait dialog is closed before the config is opened, so that
                                // loading the config happens without it on screen.
                                InvokeCloseAndDispose(searchForm);
                                OpenOtherConfigFile_ButtonClick(filePath);
                                return;
                            }

                            ShowMessage(searchForm, TranslationKeys.CouldNotUnzipBackupFileReloadPower, null);
                            return;
                        }

                        if (backupFile.FileHasExtension(".icscfg"))
                        {
                            // Copy file
                            var destinationFile = Program.PublicSettings.BackupFolder.DirCombine(backupFile.FileGetName(true), false);
                            backupFile.FileCopy(destinationFile);
                            if (destinationFile.FileExists())
                            {
                                InvokeCloseAndDispose(searchForm);
                                OpenOtherConfigFile_ButtonClick(destinationFile);
                                return;
                            }

                            LogHandler.Log("Could not copy file");
                            ShowMessage(searchForm, TranslationKeys.CouldNotCopyBackupFileReloadPower, null);
                            return;
                        }

                        // Reached only by a found file with neither a .zip nor an .icscfg
                        // extension.
                        LogHandler.Log("Incorrect extension");
                        ShowMessage(searchForm, TranslationKeys.NoBackupFileFoundOrFileNameInvalid, null);
                    });
                // Ends Initialize at once; the search itself continues inside the wait dialog's
                // action.
                return;
            }

            #endregion

            #region Form

            // A provided icscfg or ics4cfg is opened only after InitializationForm returns OK. Cancelling
            // that form closes the app.
            if (InvokeShowDialog(new InitializationForm(this)) == DialogResult.OK)
            {
                // Definition files were handled above, so only config extensions are checked here.
                // With any other extension, or no provided file, the main form simply stays open.
                if (Program.ProvidedFile.FileHasExtension(".icscfg") || Program.ProvidedFile.FileHasExtension(".ics4cfg"))
                {
                    // Check if file exists
                    if (Program.ProvidedFile.FileExists())
                    {
                        // Load specified config
                        OpenOtherConfigFile_ButtonClick(Program.ProvidedFile);
                        return;
                    }

                    LogHandler.Log("Could not find {0}", Program.ProvidedFile);
                    // Unlike a missing definition file, a missing config file only shows a message
                    // and leaves the application running.
                    ShowMessage(TranslationKeys.NoBackupFileFoundOrFileNameInvalid.Translate());
                }
            }
            else
            {
                // Any result other than OK from the InitializationForm closes the main form.
                LogHandler.Log("Analyzing files not completed");
                InvokeClose();
            }

            #endregion
        }

        protected override void DeInitialize()
        {
        }

        /// <summary>
        /// Extra manual files come only from a Doc folder next to the loaded ICS3 config file. With
        /// no ICS3 config loaded, the manual form gets an empty list.
        /// </summary>
        protected override void PictureBoxManual_Click()
        {
            var extraFileList = new List<string>();
            if (Program.FileHandler.ConfigurationFileIcs3 != null)
            {
                var directoryName = new System.IO.FileInfo(Program.FileHandler.ConfigurationFileIcs3.FilePath).DirectoryName;
                if (directoryName.IsNotNullOrEmpty())
                    extraFileList.AddRange(directoryName.DirCombine("Doc", false).DirGetFiles(false));
            }

            InvokeShowDialog(new ManualForm(this, extraFileList));
        }

        private void PictureBoxConnectivity_Click()
        {
            // A false result means a live read is running or being cancelled, so the click does
            // nothing further.
            if (!AskForReadLiveValuesStop())
                return;

            // The link in use is closed first: the ICS3 links share their packet queues, and the
            // old link's send thread would take from them after the connection changed.
            ClosePorts();
            InvokeShowDialog(new LorvatixConnectivityForm(this, true, true, true));
        }

        private void PictureBoxSettings_Click()
        {
            if (!AskForReadLiveValuesStop())
                return;

            // Both settings are captured before the dialog so that only a real change triggers the
            // UI updates below.
            var currentAllowSerialNumberChange = Program.PublicSettings.AllowSerialNumberChange;
            var currentUnderlineIfClickable = EnvironmentHandler.UserInterfaceSettings.UnderlineIfClickable;
            InvokeShowDialog(new SettingsForm(this));

            if (currentAllowSerialNumberChange != Program.PublicSettings.AllowSerialNumberChange)
            {
                // The serial-number label is enabled and given its tooltip only when the master
                // has been verified. Otherwise the new setting takes effect in the UI the next
                // time it is drawn.
                if (WheelchairSystem.MasterVerified)
                {
                    InvokeSetIsEnabled(_statusInfoControlSerialNumber.LabelValue, Program.PublicSettings.AllowSerialNumberChange);
                    InvokeSetToolTip(_statusInfoControlSerialNumber.LabelValue, Program.PublicSettings.AllowSerialNumberChange ? TranslationKeys.ClickToChange : TranslationKeys.Default);
                }

                if (WheelchairSystem.NodesVerified)
                {
                    // Index values 1 through 14 are visited with the first index fixed at 3. Cells
                    // with empty text are skipped, and i is passed to the tooltip text.
                    for (var i = 1; i < 15; i++)
                    {
                        if (_statusTableNodes[3, i].Text.IsNotNullOrEmpty())
                        {
                            InvokeSetIsEnabled(_statusTableNodes[3, i], Program.PublicSettings.AllowSerialNumberChange);
                            InvokeSetToolTip(_statusTableNodes[3, i], Program.PublicSettings.AllowSerialNumberChange ? TranslationKeys.SerialNODETipxEquipmentSerialNumber : TranslationKeys.Default, i);
                        }
                    }
                }
            }

            // A change to UnderlineIfClickable reruns the resize handler so that the layout
            // reflects the new underline style.
            if (currentUnderlineIfClickable != EnvironmentHandler.UserInterfaceSettings.UnderlineIfClickable)
                Form_ResizeEnd();
        }

        private void PictureBoxUserLevel_Click()
        {
            if (!AskForReadLiveValuesStop())
                return;

            // The holder starts at 0 and is filled by UserLevelForm. Its value is applied only
            // when the dialog returns OK.
            var userLevelResult = new Generic<ushort>((ushort) 0);
            if (InvokeShowDialog(new UserLevelForm(this, userLevelResult)) != DialogResult.OK)
            {
                LogHandler.Log("Cancelled");
                return;
            }

            LogHandler.Log("Userlevel {0}", userLevelResult.Value);
            Program.UserLevel = userLevelResult.Value;

            // Settings are redrawn for the new user level only when the settings tab is enabled.
            // The redraw runs behind a wait dialog that is closed afterwards.
            if (_tabButtonSettings.IsEnabled)
            {
                var userLevelForm = new LorvatixDialogResultForm(this, false, TranslationKeys.Progress_PleaseWait.Translate(), TranslationKeys.Default, TranslationKeys.Default, false, TranslationKeys.Cancel);
                ExecuteActionWhenFormIsShown(userLevelForm,
                    () =>
                    {
                        Settings_DisplayAll();
                        InvokeCloseAndDispose(userLevelForm);
                    });
            }
        }

        private void PictureBoxRestart_Click()
        {
            // A restart also needs a verified connection for the loaded configuration type.
            if (!AskForReadLiveValuesStop() || !VerifyConnection())
                return;

            var restartForm = new LorvatixDialogResultForm(this, false, TranslationKeys.Progress_PleaseWait.Translate(), TranslationKeys.Default, TranslationKeys.Default, false, TranslationKeys.Cancel);
            ExecuteActionWhenFormIsShown(restartForm,
                () =>
                {
                    // Ics4
                    if (ConnectionHandler.ConnectedToIcs4)
                    {
                        // Reset
                        if (FtdiHandler.Ics4MasterModuleHandler.SerialNumber.IsNotNullOrEmpty())
                            FtdiHandler.Ics4MasterModuleHandler.Reset();

                        InvokeCloseAndDispose(restartForm);
                        return;
                    }

                    // For ICS3 the port is opened first. A connection failure is reported on the
                    // wait dialog, and a success swaps it for a looping reset progress form.
                    Action<string> actionFailed = message => ShowMessage(restartForm, message);
                    Action actionSucceeded = () =>
                                             {
                                                 InvokeCloseAndDispose(restartForm);

                                                 var resetForm = new LorvatixProgressForm(this, false, TranslationKeys.ResettingMaster.Translate(), false, TranslationKeys.Cancel, false)
                                                                 {
                                                                     Total = 50,
                                                                     Loop = true
                                                                 };

                                                 ExecuteActionWhenFormIsShown(resetForm,
                                                     () =>
                                                     {
                                                         // The progress animation is stopped in each of the
                                                         // four completion callbacks below before the form is
                                                         // closed or a message is shown.
                                                         resetForm.StartProgress(250);

                                                         // ReSharper disable ImplicitlyCapturedClosure
                                                         ConnectionHandler.RnetCommunicationHandler.ClearSystemId(
                                                             success =>
                                                             {
                                                                 // Both outcomes of ClearSystemId go on to
                                                                 // ResetMaster with the same arguments, so the reset
                                                                 // is tried whether or not clearing the system id
                                                                 // worked.
                                                                 ConnectionHandler.RnetCommunicationHandler.ResetMaster(
                                                                     true,
                                                                     () =>
                                                                     {
                                                                         resetForm.StopProgress();
                                                                         InvokeCloseAndDispose(resetForm);
                                                                     },
                                                                     () =>
                                                                     {
                                                                         resetForm.StopProgress();
                                                                         ShowMessage(resetForm, TranslationKeys.CouldNotResetTheMaster.Translate());
                                                                     });
                                                             },
                                                             () =>
                                                             {
                                                                 ConnectionHandler.RnetCommunicationHandler.ResetMaster(
                                                                     true,
                                                                     () =>
                                                                     {
                                                                         resetForm.StopProgress();
                                                                         InvokeCloseAndDispose(resetForm);
                                                                     },
                                                                     () =>
                                                                     {
                                                                         resetForm.StopProgress();
                                                                         ShowMessage(resetForm, TranslationKeys.CouldNotResetTheMaster.Translate());
                                                                     });
                                                             });
                                                         // ReSharper restore ImplicitlyCapturedClosure
                                                     });
                                             };

                    ConnectToPortAndExecuteAction(actionFailed, actionSucceeded);
                });
        }

        private void PictureBoxRescueFirmware_Click()
        {
            if (!AskForReadLiveValuesStop())
                return;

            // RescueForm fills the holder. A first value of 0 selects a master rescue; any other
            // value sends the whole result to the node rescue.
            var rescueResult = new Generic<uint, string>(0, string.Empty);
            if (InvokeShowDialog(new RescueForm(this, rescueResult)) != DialogResult.OK)
            {
                LogHandler.Log("Cancelled");
                return;
            }

            if (rescueResult.Value1 == 0)
            {
                // The ICS4 or ICS3 master rescue is chosen by the current connection, not by which
                // config file is loaded.
                if (ConnectionHandler.ConnectedToIcs4)
                    RescueMaster_Ics4_ButtonClick(true);
                else
                    RescueMaster_Ics3_ButtonClick(true);
            }
            else
                RescueNode_ButtonClick(rescueResult);
        }

        #region Private

        /// <summary>
        /// Restores the label's default back colour, forces an immediate repaint and then blocks
        /// the calling thread for 50 ms, so repeated calls make a visible flicker.
        /// </summary>
        private void Blink(LorvatixLabel label)
        {
            InvokeSetBackColor(label, LorvatixColors.DefaultBackColor);
            InvokeRefresh(label);
            System.Threading.Thread.Sleep(50);
        }

        /// <summary>
        /// Returns true only in the NotReading state. While settings or status are being read, the
        /// user may ask to cancel; that moves the state to the matching cancelling state but still
        /// returns false, so the action must be started again after the read stops. Every other
        /// state is logged and refused.
        /// </summary>
        private bool AskForReadLiveValuesStop()
        {
            // ReSharper disable once SwitchStatementMissingSomeCases
            switch (_readLiveValueState)
            {
                case ReadLiveValuesStates.NotReading:
                    return true;

                case ReadLiveValuesStates.ReadingSettings:
                    LogHandler.Log(_readLiveValueState.ToString());
                    if (ShowQuestion(new List<string> { TranslationKeys.DisplayingCurrentSettingsPleaseWait.Translate(), TranslationKeys.CancelOperation.Translate() }))
                    {
                        // User wants to cancel
                        _readLiveValueState = ReadLiveValuesStates.CancellingReadingSettings;
                    }

                    return false;

                case ReadLiveValuesStates.ReadingStatus:
                    LogHandler.Log(_readLiveValueState.ToString());
                    if (ShowQuestion(new List<string> { TranslationKeys.DisplayingCurrentStatusPleaseWait.Translate(), TranslationKeys.CancelOperation.Translate() }))
                    {
                        // User wants to cancel
                        _readLiveValueState = ReadLiveValuesStates.CancellingReadingStatus;
                    }

                    return false;

                default:
                    LogHandler.Log(_readLiveValueState.ToString());
                    return false;
            }
        }

        /// <summary>
        /// Compares ExtendedRequired in the ICS3 wheelchair definition with whether the connected
        /// master is extended. A mismatch blocks on other PCs, while a development PC may go on
        /// after a confirmation. An ICS3 config file and a master must be present, since both are
        /// read without checks.
        /// </summary>
        private bool VerifyExtended()
        {
            if (Program.FileHandler.ConfigurationFileIcs3.WheelchairDefinition.ExtendedRequired)
            {
                if (!WheelchairSystem.Master.Extended)
                {
                    LogHandler.Log("Extended master required");
                    if (EnvironmentHandler.RunningOnDevelopmentPc)
                    {
                        if (!ShowQuestion(new List<string> { TranslationKeys.OnlyAllowedWithAnExtendedCanModule.Translate(), TranslationKeys.DoYouWantToContinue.Translate() }))
                            return false;
                    }
                    else
                    {
                        ShowMessage(TranslationKeys.OnlyAllowedWithAnExtendedCanModule.Translate());
                        return false;
                    }
                }
            }
            else
            {
                if (WheelchairSystem.Master.Extended)
                {
                    LogHandler.Log("Normal master required");
                    if (EnvironmentHandler.RunningOnDevelopmentPc)
                    {
                        if (!ShowQuestion(new List<string> { TranslationKeys.OnlyAllowedWithANormalCanModule.Translate(), TranslationKeys.DoYouWantToContinue.Translate() }))
                            return false;
                    }
                    else
                    {
                        ShowMessage(TranslationKeys.OnlyAllowedWithANormalCanModule.Translate());
                        return false;
                    }
                }
            }

            return true;
        }

        private bool VerifyConnection()
        {
            // Passes whether an ICS3 config and an ICS4 config are loaded, so the check matches
            // the loaded configuration type.
            return VerifyConnection(Program.FileHandler.ConfigurationFileIcs3 != null, Program.FileHandler.ConfigurationFileIcs4 != null);
        }

        /// <summary>
        /// Re-invokes itself on the UI thread when called from another thread. The dongle link is
        /// checked before the ICS3 serial link, and at most one of them is closed.
        /// </summary>
        private void ClosePorts()
        {
            if (InvokeRequired)
            {
                Invoke(new Delegates.Empty(ClosePorts));
                return;
            }

            if (ConnectionHandler.ConnectedToRnetDongle)
                ConnectionHandler.RnetDongleHandler.Close();
            else if (ConnectionHandler.ConnectedToIcs3)
                ConnectionHandler.RnetSerialHandler.Close();
        }

        /// <summary>
        /// Updates the programming form and the node-rescue form independently, each only after it
        /// has finished initializing. A total of 0 or less keeps the previous Total; for example,
        /// (5, 0) sets only Progress to 5.
        /// </summary>
        protected override void UpdateProgressForm(int progress, int total)
        {
            if (_progressFormForProgramming != null && _progressFormForProgramming.Initialized)
            {
                if (total > 0)
                    _progressFormForProgramming.Total = total;
                _progressFormForProgramming.Progress = progress;
            }
            if (_rescueNodeForm != null && _rescueNodeForm.Initialized)
            {
                if (total > 0)
                    _rescueNodeForm.Total = total;
                _rescueNodeForm.Progress = progress;
            }
        }

        #endregion

        #region IcsCommunication

        /// <summary>
        /// Every precondition failure calls actionFailed directly. In order, these are no config
        /// loaded, a live read running, no verified connection and, when verifyReadFromIcs is set,
        /// VerifyReadFromIcs returning false. When both configs are loaded the ICS3 path wins. ICS3
        /// writes use a progress form, while ICS4 writes use a dialog form.
        /// </summary>
        private void WriteSettings_ButtonClick(bool verifyReadFromIcs, Action<bool> actionSucceeded, Action actionFailed)
        {
            // Starts a separate log section so that each write attempt can be found in the log.
            LogHandler.LogNewSection("WriteToIcs");

            // Check if config file loaded
            if (Program.FileHandler.ConfigurationFileIcs3 == null && Program.FileHandler.ConfigurationFileIcs4 == null)
            {
                // Not loaded
                LogHandler.Log("No config file loaded");
                actionFailed.Execute();
                return;
            }

            if (!AskForReadLiveValuesStop())
            {
                actionFailed.Execute();
                return;
            }

            // Check if connection exists
            if (!VerifyConnection())
            {
                actionFailed.Execute();
                return;
            }

            // Only when writing
            if (verifyReadFromIcs)
            {
                // Check if there are changes
                if (!VerifyReadFromIcs())
                {
                    // No changes
                    actionFailed.Execute();
                    return;
                }
            }

            // Ics3
            if (Program.FileHandler.ConfigurationFileIcs3 != null)
            {
                var writingForm = new LorvatixProgressForm(this, false, TranslationKeys.WritingMaster, false, TranslationKeys.Cancel);
                // The port is opened only once the progress form is shown. A connection failure
                // message then runs actionFailed, and a success starts the ICS3 chain at entering
                // configuration mode.
                ExecuteActionWhenFormIsShown(writingForm, () => ConnectToPortAndExecuteAction(message => ShowMessage(writingForm, message, actionFailed), () => WriteSettings_Ics3_EnterConfigurationMode(writingForm, actionSucceeded, actionFailed)));
                return;
            }

            var writingIcs4Form = new LorvatixDialogResultForm(this, false, TranslationKeys.WritingMaster, TranslationKeys.Default, TranslationKeys.Default, false, TranslationKeys.Cancel);
            ExecuteActionWhenFormIsShown(writingIcs4Form, () => ConnectToPortAndExecuteAction(message => ShowMessage(writingIcs4Form, message, actionFailed), () => WriteSettings_Ics4_EnterConfigurationMode(writingIcs4Form, actionSucceeded, actionFailed)));
        }

        #region Ics3

        private void WriteSettings_Ics3_EnterConfigurationMode(LorvatixProgressForm form, Action<bool> actionSucceeded, Action actionFailed)
        {
            // ReSharper disable once JoinDeclarationAndInitializer
            bool validNode;

            // More than 28 parameters are refused before any RNET traffic, and actionFailed runs
            // through the message.
            if (Program.FileHandler.ConfigurationFileIcs3.ParametersList.Count > 28)
            {
                LogHandler.Log("There are more than 28 parameters defined in the config file");
                ShowMessage(form, TranslationKeys.TooManyParametersProvided, actionFailed);
                return;
            }

            #region Check all parameters

            // Go through parameter list
            foreach (var fn in Program.FileHandler.ConfigurationFileIcs3.ParametersList)
            {
                bool r;
                // Each parameter's node is rebuilt from the parameter. Stopping at an invalid node
                // leaves earlier parameters already updated and turns QuickWrite off.
                var n = new Node(fn, out validNode);
                // Error y/n?
                if (!validNode)
                {
                    WheelchairSystem.QuickWrite = false;
                    ShowMessage(form, TranslationKeys.IncompleteNODEInformationPleaseContactTheLorvatixService, actionFailed);
                    return;
                }

                // NodeChanged records whether the rebuilt node differs from the stored one, and
                // the stored node is replaced in both cases.
                r = !fn.Node.Equals(n);
                fn.Node = n;
                fn.NodeChanged = r;
            }
            #endregion

            // Total counts one step per setting, two per parameter and eight fixed steps. For
            // example, 10 settings and 3 parameters give 10 + 6 + 8 = 24. The increments here and
            // in the serial-number step use two of the eight fixed steps.
            form.Total = Program.FileHandler.ConfigurationFileIcs3.SettingsToWriteEntries.Count                 // Number of settings
                         + Program.FileHandler.ConfigurationFileIcs3.ParametersList.Count*2                     // See below
                         + 8;                                                                                   // See below
            // Configuration mode is requested next. The next step runs whatever value modeChanged
            // has, and a failed request shows the incomplete-node message and then actionFailed.
            form.Progress++;                                                                                       // Clear Indication Fields: Entry Function Number x 1/28 (28x)

            #region IcsMode

            // Put into IcsMode,
            ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(true,
                modeChanged => WriteSettings_Ics3_HandleEnterConfigurationMode(form, actionSucceeded, actionFailed),
                () => ShowMessage(form, TranslationKeys.IncompleteNODEInformationPleaseContactTheLorvatixService, actionFailed));

            #endregion
        }

        /// <summary>
        /// Once configuration mode is active, the wheelchair serial number is read, and a failed
        /// read ends the write with actionFailed.
        /// </summary>
        private void WriteSettings_Ics3_HandleEnterConfigurationMode(LorvatixProgressForm form, Action<bool> actionSucceeded, Action actionFailed)
        {
            ConnectionHandler.RnetCommunicationHandler.ReadWheelchairSerialNumber(serial => WriteSettings_Ics3_HandleWheelchairSerialNumber(form, actionSucceeded, actionFailed, serial), () => ShowMessage(form, TranslationKeys.IncompleteNODEInformationPleaseContactTheLorvatixService, actionFailed));
        }

        private void WriteSettings_Ics3_HandleWheelchairSerialNumber(LorvatixProgressForm form, Action<bool> actionSucceeded, Action actionFailed, string serialNumber)
        {
            long newSerialNumber;
            // A serial number is valid only if it parses as a long and passes IsValidSerialNumber.
            // The label shows the text as read, in green or red, either way.
            var validSerial = long.TryParse(serialNumber, out newSerialNumber) && EnvironmentHandler.GlobalSettings.IsValidSerialNumber(newSerialNumber);
            InvokeSetTextBackColorAndIsEnabled(_startInfoControlWheelchairSerialNumber.LabelValue, validSerial ? LorvatixColors.Green : LorvatixColors.Red, true, serialNumber);

            if (validSerial)
            {
                // Go to next step
                WriteSettings_Ics3_HandleWheelchairSerialNumber_Continue(form, actionSucceeded, actionFailed);
                return;
            }

            // Are we in provided mode?
            if (Program.ProvidedSerialNumber > 0)
            {
                ConnectionHandler.RnetCommunicationHandler.WriteWheelchairSerialNumber(Program.ProvidedSerialNumber.ToString(),
                    () =>
                    {
                        InvokeSetTextAndBackColor(_startInfoControlWheelchairSerialNumber.LabelValue, LorvatixColors.Green, Program.ProvidedSerialNumber.ToString());
                        // Go to next step
                        WriteSettings_Ics3_HandleWheelchairSerialNumber_Continue(form, actionSucceeded, actionFailed);
                    });
                return;
            }

            // Serial number incorrect, ask user
            var input = new Generic<long>(0);
            // The user is asked for a serial number, and development and co-development PCs pass a
            // different flag to the dialog. After an OK, the entered value is written and the
            // write continues even if that value is invalid; the value's validity only sets the
            // label colour.
            var result = InvokeShowDialog(new LorvatixWheelchairSerialNumberForm(this, input, EnvironmentHandler.RunningOnDevelopmentPc || EnvironmentHandler.RunningOnCoDevelopmentPc));
            if (result == DialogResult.OK)
            {
                ConnectionHandler.RnetCommunicationHandler.WriteWheelchairSerialNumber(input.Value.ToString(),
                    () =>
                    {
                        validSerial = EnvironmentHandler.GlobalSettings.IsValidSerialNumber(input.Value);
                        InvokeSetTextAndBackColor(_startInfoControlWheelchairSerialNumber.LabelValue, validSerial ? LorvatixColors.Green : LorvatixColors.Red, input.Value.ToString());

                        // Go to next step
                        WriteSettings_Ics3_HandleWheelchairSerialNumber_Continue(form, actionSucceeded, actionFailed);
                    });
                return;
            }

            // Go to next step
            WriteSettings_Ics3_HandleWheelchairSerialNumber_Continue(form, actionSucceeded, actionFailed);
        }

        private void WriteSettings_Ics3_HandleWheelchairSerialNumber_Continue(LorvatixProgressForm form, Action<bool> actionSucceeded, Action actionFailed)
        {
            // Counts the serial-number step against the fixed part of Total.
            form.Progress++;       // Writing Wheelchair SN (1x)

            // The seating type is read next, and its handler carries the chain on with the same
            // form and actions.
            ConnectionHandler.RnetCommunicationHandler.ReadSeatingType(seatingType => WriteSettings_Ics3_HandleSeatingType(form, actionSucceeded, actionFailed, seatingType), () => ShowMessage(form, TranslationKeys.IncompleteNODEInformationPleaseContactTheLorvatixService, actionFailed));
        }

        #endregion

        #endregion

        #endregion
    }
}
