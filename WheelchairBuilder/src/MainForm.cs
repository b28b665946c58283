/*
 * Backs up a connected control system into a zip archive, and saves or deletes custom switchbox
 * layouts for the main form. The backup runs as a chain of nested callbacks over the RNet FTDI
 * connection, in this order: serial numbers, plug-and-play file, firmware file, then parameters.
 * Each result is kept in a field. After the parameters arrive, bootloader event handlers are
 * attached and the master module is reset. The auto-baudrate handler then starts a flash read, and
 * the flash-read handler writes all the data and zips it. Those handlers share the progress form,
 * the base file name and the three data fields, so all of them must be set before the flash event
 * fires. Saving a layout clones it under a new unique name into private settings and draws its
 * tab. Deleting a layout disposes its controls, removes it by name from private settings and
 * removes its tab.
 */
namespace WheelchairBuilder
{
    using System;
    using System.Collections.Generic;
    using System.IO.Compression;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading;
    using System.Windows.Forms;
    using MiriRio;

    [ClassName("MainForm")]
    public partial class MainForm : LorvatixMainForm
    {
        /// <summary>
        /// Progress form for one backup run. The click handler and both bootloader handlers advance
        /// its Progress, and the success path closes it from the flash handler.
        /// </summary>
        private LorvatixProgressForm _ics4BackupSystemForm = null;
        /// <summary>
        /// Base name of the form "master wheelchair timestamp", set when the serial numbers are
        /// read. It prefixes every backup file and names the zip archive.
        /// </summary>
        private string _backupFileName = null;
        /// <summary>
        /// Plug-and-play file bytes read during the backup. They are held until the flash handler
        /// writes them to the PNP file.
        /// </summary>
        private List<byte> _pnpData = null;
        /// <summary>
        /// Firmware file bytes read during the backup. They are held until the flash handler writes
        /// them to the FWP file.
        /// </summary>
        private List<byte> _fwData = null;
        /// <summary>
        /// Parameter entries read over ids 0 to 65535. The flash handler serializes them entry by
        /// entry into the PAR file.
        /// </summary>
        private IEnumerable<TlvEntry> _parData = null;

        #region Control definitions

        private LorvatixPanel _switchboxTabControlPanel;
        private LorvatixTabControl _switchboxTabControl;
        private LorvatixTabControl _switchboxTabControlDefault;
        private LorvatixTabControl _switchboxTabControlCustom;
        private LorvatixButton _buttonResetAll;
        private LorvatixButton _buttonReadAll;
        private LorvatixDragDropButton _buttonCompareParameterFiles;
        private LorvatixButton _buttonStartWheelchairBuilder;
        private LorvatixButton _buttonPrepareOrders;
        private LorvatixButton _buttonStartTest;
        private LorvatixTabControl _tabControlMain;
        private LorvatixTabButton _tabButtonStart;
        private LorvatixPanel _panelOfTabButtonStart;
        private LorvatixTabButton _tabButtonSettings;
        private LorvatixPanel _panelOfTabButtonSettings;
        private LorvatixTabButton _tabButtonStatus;
        private LorvatixPanel _panelOfTabButtonStatus;
        private LorvatixTabButton _tabButtonSwitchbox;
        private LorvatixPanel _panelOfTabButtonSwitchbox;
        private LorvatixTabButton _tabButtonTest;
        private LorvatixPanel _panelOfTabButtonTest;
        private LorvatixProgressForm _progressFormForProgramming;

        private ReadLiveValuesStates _readLiveValueState = ReadLiveValuesStates.Stopped;

        private int _extraColumnWidth = 0;
        private int _extraNameValueWidth = 0;

        private DefFile _defFile = null;

        private bool _writeLogAfterEveryVerify = false;

        private bool _calibrationCancelled = false;

        private uint _idMaxAverageCurrentPeakOut = 0;
        private uint _idMaxCurrentPeakOut = 0;
        private uint _idMaxAverageCurrentPeakIn = 0;
        private uint _idMaxCurrentPeakIn = 0;
        private uint _idOutputCurrent = 0;
        private uint _idActuatorLength = 0;
        private uint _idMinPosition = 0;
        private uint _idHallSensorCalibrationA = 0;
        private uint _idHallSensorCalibrationB = 0;
        private uint _idHallSensorA = 0;
        private uint _idHallSensorB = 0;
        private short _minPosition = 0;
        private ushort _actuatorLength = 0;
        private LorvatixProgressForm _ics4UpdateForm = null;
        private int _systemRestartNeededCounter = 0;
        private bool _systemRestartNeededFailed = false;
        private Action _rescueMasterActionDone = null;
        private LorvatixProgressForm _rescueMasterForm = null;
        private LorvatixProgressForm _rescueNodeForm = null;
        private bool _anyNotMeantForThisSystem = false;
        private int _entriesHandled = 0;

        private LorvatixButton _statusButtonVerifySystem;
        private LorvatixButton _statusButtonUpdateSystem;
        private LorvatixButton _statusButtonReadLiveValues;
        private LorvatixButton _statusButtonBackupSystem;
        private LorvatixCheckBox _statusCheckBoxWriteSettings;
        private LorvatixInfoControlGroup _statusInfoControlGroupMaster;
        private LorvatixInfoControl _statusInfoControlSeatType;
        private LorvatixInfoControl _statusInfoControlChassisType;
        private LorvatixInfoControl _statusInfoControlSerialNumber;
        private LorvatixInfoControl _statusInfoControlFirmware;
        private LorvatixInfoControl _statusInfoControlModelRevision;
        private LorvatixInfoControl _statusInfoControlUiRevision;
        private LorvatixInfoControl _statusInfoControlUribFirmware;
        private LorvatixInfoControl _statusInfoControlCharging;
        private LorvatixInfoControl _statusInfoControlBrakeRelease;
        private LorvatixInfoControl _statusInfoControlInhibitOut;
        private LorvatixInfoControl _statusInfoControlCurrent;
        private LorvatixInfoControl _statusInfoControlVoltage;
        private LorvatixInfoControl _statusInfoControlLight;
        private LorvatixInfoControl _statusInfoControlRightIndicator;
        private LorvatixInfoControl _statusInfoControlLeftIndicator;
        private LorvatixInfoControl _statusInfoControlSystemStatus;
        private LorvatixTable _statusTableNodes;
        private LorvatixPanel _statusTabControlPanelIcs4;
        private LorvatixTabControl _statusTabControlIcs4;
        private LorvatixPanel _statusPanelIcs4SystemConfiguration;
        private LorvatixTabButton _statusTabButtonIcs4SystemConfiguration;
        private LorvatixInfoControlGroup _statusInfoControlGroupIcs4SystemStatus;
        private LorvatixInfoControl _statusInfoControlIcs4DongleConnected;
        private LorvatixInfoControl _statusInfoControlIcs4CommandProtocolVersion;
        private LorvatixInfoControl _statusInfoControlIcs4OrganisationId;
        private LorvatixInfoControl _statusInfoControlIcs4ProductId;
        private LorvatixInfoControl _statusInfoControlIcs4SerialNumber;
        private LorvatixInfoControl _statusInfoControlIcs4FirmwareVersion;
        private LorvatixInfoControl _statusInfoControlIcs4SeatPluginVersion;
        private LorvatixInfoControl _statusInfoControlIcs4SeatPluginType;
        private LorvatixInfoControl _statusInfoControlIcs4PlugAndPlayFile;
        private LorvatixInfoControl _statusInfoControlIcs4FirmwareFile;
        private LorvatixTable _statusTableErrorCodes;
        private LorvatixScrollPanel _statusPanelIcs4SeatStatus;
        private LorvatixTabButton _statusTabButtonIcs4SeatStatus;
        private LorvatixTable _statusTableSeatStatus;
        private LorvatixScrollPanel _statusPanelIcs4LinStatus;
        private LorvatixTabButton _statusTabButtonIcs4LinStatus;
        private LorvatixTable _statusTableActuators;
        private LorvatixTable _statusTableSwitchboxes;
        private LorvatixScrollPanel _statusPanelIcs4LinConfiguration;
        private LorvatixTabButton _statusTabButtonIcs4LinConfiguration;
        private LorvatixTable _statusTableNodeConfiguration;

        private LorvatixButton _settingsButtonReadFromIcs;
        private LorvatixButton _settingsButtonWriteToIcs;
        private LorvatixButton _settingsButtonReadLiveValues;
        private LorvatixButton _settingsButtonSaveAsConfigFile;
        private LorvatixPanel _settingsTabControlPanel;
        private LorvatixTabControl _settingsTabControl;

        private LorvatixButton _startButtonFindMatchingConfigFile;
        private LorvatixDragDropButton _startButtonOpenOtherConfigFile;
        private LorvatixButton _startButtonOpenBackupConfigFile;
        private LorvatixDragDropButton _startButtonOpenSubFile;
        private LorvatixDragDropButton _startButtonOpenDefFile;
        private LorvatixInfoControlGroup _startInfoControlGroupWheelchair;
        private LorvatixInfoControl _startInfoControlWheelchairSerialNumber;
        private LorvatixInfoControlGroup _startInfoControlGroupIcsSystem;
        private LorvatixInfoControl _startInfoControlSeatType;
        private LorvatixInfoControl _startInfoControlChassisType;
        private LorvatixInfoControl _startInfoControlLatchedDrive;
        private LorvatixInfoControl _startInfoControlFirmware;
        private LorvatixInfoControl _startInfoControlModelRevision;
        private LorvatixInfoControl _startInfoControlUiRevision;
        private LorvatixInfoControl _startInfoControlMasterSerialNumber;
        private LorvatixInfoControl _startInfoControlStoredConfigFile;
        private LorvatixInfoControlGroup _startInfoControlGroupMatchingConfigFiles;
        private LorvatixInfoControl _startInfoControlMatchingConfigFile;
        private LorvatixInfoControl _startInfoControlMoreRecentConfigFile;
        #endregion Control definitions

        /// <summary>
        /// Backup button handler. It logs a new section and stops early, without opening any
        /// progress form, if no ICS4 config file is loaded, if AskForReadLiveValuesStop returns
        /// false, or if VerifyConnection fails.
        /// </summary>
        private void BackupSystem_ButtonClick()
        {
            LogHandler.LogNewSection("BackupSystem");
            if (Program.FileHandler.ConfigurationFileIcs4 == null)
            {
                LogHandler.Log("No config file loaded");
                return;
            }

            if (!AskForReadLiveValuesStop())
            {
                return;
            }
            if (!VerifyConnection())
            {
                return;
            }

            // A new progress form is created on each click and stored in the field, so the
            // bootloader handlers report to the run that is currently active.
            _ics4BackupSystemForm = new LorvatixProgressForm(this, false, TranslationKeys.backing_up_the_system, false, TranslationKeys.Abort);
            ExecuteActionWhenFormIsShown(_ics4BackupSystemForm, () =>
            {
                // Total of 5 counts five steps: serial numbers, PnP file, firmware file,
                // parameters and the flash read. Each success adds one, so a complete run reaches
                // 5 inside BootloaderHandler_ReadFlashEvent.
                _ics4BackupSystemForm.Total = 5;
                _ics4BackupSystemForm.Progress = 0;
                // The first lambda handles a failed connection and the second runs once connected.
                // Every nested read below also takes a success callback and a failure callback.
                // Any failure shows Labels_Failed on the progress form, and no later step starts.
                ConnectToPortAndExecuteAction((message) =>
                {
                    ShowMessage(_ics4BackupSystemForm, TranslationKeys.Labels_Failed);
                },
                () =>
                {
                    ConnectionHandler.RnetFtdiHandler.ReadSerialNumbers((masterSerial, wheelchairSerial) =>
                    {
                        // For example, master serial "M1" and wheelchair serial "W7" give "M1 W7 "
                        // followed by the timestamp text, and the flash file later becomes "FLASH
                        // M1 W7 <timestamp>.txt".
                        _backupFileName = string.Format("{0} {1} {2}", masterSerial, wheelchairSerial,
                            DateTimeMethods.DateTimeFileName);

                        _ics4BackupSystemForm.Progress += 1;
                        ConnectionHandler.RnetFtdiHandler.ReadFile(RnetFtdiHandler.IcsFiles.PluginPnpFile, (pnpFile) =>
                        {
                            _pnpData = pnpFile;

                            _ics4BackupSystemForm.Progress += 1;
                            ConnectionHandler.RnetFtdiHandler.ReadFile(RnetFtdiHandler.IcsFiles.FirmwareFile, (fwFile) =>
                            {
                                _fwData = fwFile;

                                _ics4BackupSystemForm.Progress += 1;
                                // Reading from 0 to 65535 asks for the whole 16-bit parameter id
                                // range in one call.
                                ConnectionHandler.RnetFtdiHandler.ReadParameters(0, 65535, (parameters) =>
                                {
                                    _parData = parameters;

                                    _ics4BackupSystemForm.Progress += 1;
                                    // Each handler is removed before it is added, so it stays
                                    // subscribed only once even if an earlier run left it
                                    // attached. Without this, a repeated backup would handle each
                                    // event twice.
                                    BootloaderHandler.AutoBaudrateEvent -= BootloaderHandler_ReadFlash_AutoBaudrateEvent;
                                    BootloaderHandler.AutoBaudrateEvent += BootloaderHandler_ReadFlash_AutoBaudrateEvent;
                                    BootloaderHandler.ReadFlashEvent -= BootloaderHandler_ReadFlashEvent;
                                    BootloaderHandler.ReadFlashEvent += BootloaderHandler_ReadFlashEvent;

                                    // The bootloader is opened first so it can raise events. The
                                    // attempt counter is set to 3 before the reset because the
                                    // reset leads to AutoBaudrateEvent, which decrements that
                                    // counter.
                                    BootloaderHandler.Open(null);
                                    _bootloaderAttempts = 3;
                                    FtdiHandler.Ics4MasterModuleHandler.Reset(true);
                                },
                                () =>
                                {
                                    ShowMessage(_ics4BackupSystemForm, TranslationKeys.Labels_Failed);
                                });
                            },
                            () =>
                            {
                                ShowMessage(_ics4BackupSystemForm, TranslationKeys.Labels_Failed);
                            });
                        },
                        () =>
                        {
                            ShowMessage(_ics4BackupSystemForm, TranslationKeys.Labels_Failed);
                        });
                    },
                    () =>
                    {
                        ShowMessage(_ics4BackupSystemForm, TranslationKeys.Labels_Failed);
                    });
                }, true);
            });
        }

        /// <summary>
        /// Reacts to the auto-baudrate result after a master reset. On success it starts the flash
        /// read on a new thread and returns at once; the data comes back through ReadFlashEvent. On
        /// failure it resets the master again while attempts remain, and gives up when they run
        /// out.
        /// </summary>
        private void BootloaderHandler_ReadFlash_AutoBaudrateEvent(bool autoBaudrateSet)
        {
            if (autoBaudrateSet)
            {
                // The flash read runs on its own thread named "ReadFlash", so this handler returns
                // without waiting for it.
                new Thread(() =>
                {
                    BootloaderHandler.ReadFlash(false);
                })
                {
                    Name = "ReadFlash"
                }.Start();
                return;
            }

            // With 3 attempts set, the trace is 3 to 2 (retry), 2 to 1 (retry), then 1 to 0, which
            // ends the backup. That makes three failed auto-baudrate results in total, with two
            // extra resets.
            _bootloaderAttempts--;
            if (_bootloaderAttempts > 0)
            {
                // Waits 500 ms before resetting the master module again.
                Thread.Sleep(500);
                FtdiHandler.Ics4MasterModuleHandler.Reset(true);
                return;
            }

            // Same cleanup as on the flash path: close the bootloader, detach both handlers so
            // later events are ignored, and call Reset with false.
            BootloaderHandler.Close();
            BootloaderHandler.AutoBaudrateEvent -= BootloaderHandler_ReadFlash_AutoBaudrateEvent;
            BootloaderHandler.ReadFlashEvent -= BootloaderHandler_ReadFlashEvent;
            FtdiHandler.Ics4MasterModuleHandler.Reset(false);
            LogHandler.Log("Auto baudrate not set");
            // The progress form is handed to ShowMessage with the failure label instead of being
            // closed here.
            ShowMessage(_ics4BackupSystemForm, TranslationKeys.Labels_Failed);
        }

        /// <summary>
        /// Last step of the backup. It closes the bootloader and detaches both handlers first, so
        /// no further event reaches this run, and only then counts the fifth step of progress.
        /// </summary>
        private void BootloaderHandler_ReadFlashEvent(List<byte> flash)
        {
            BootloaderHandler.Close();
            BootloaderHandler.AutoBaudrateEvent -= BootloaderHandler_ReadFlash_AutoBaudrateEvent;
            BootloaderHandler.ReadFlashEvent -= BootloaderHandler_ReadFlashEvent;
            FtdiHandler.Ics4MasterModuleHandler.Reset(false);

            _ics4BackupSystemForm.Progress += 1;
            // A null or empty flash result fails the backup, and none of the four files is
            // written.
            if (flash.IsNullOrEmpty())
            {
                ShowMessage(_ics4BackupSystemForm, TranslationKeys.Labels_Failed);
                return;
            }

            // Four files go into the backup folder, each named with a prefix plus the base name:
            // FLASH with .txt, and PNP, FWP and PAR with .tlv.
            string dataFile1 = Program.PublicSettings.BackupFolder.DirCombine(string.Format("FLASH {0}{1}",
                _backupFileName, ".txt"));
            dataFile1.FileWriteBinary(flash);
            string dataFile2 = Program.PublicSettings.BackupFolder.DirCombine(string.Format("PNP {0}{1}",
                _backupFileName, ".tlv"));
            dataFile2.FileWriteBinary(_pnpData);
            string dataFile3 = Program.PublicSettings.BackupFolder.DirCombine(string.Format("FWP {0}{1}",
                _backupFileName, ".tlv"));
            dataFile3.FileWriteBinary(_fwData);
            string dataFile4 = Program.PublicSettings.BackupFolder.DirCombine(string.Format("PAR {0}{1}",
                _backupFileName, ".tlv"));
            // Each TlvEntry is turned into bytes with ToBytes, and the bytes are joined in
            // enumeration order to form the PAR file contents.
            var parData = new List<byte>();
            foreach (var entry in _parData)
            {
                parData.AddRange(entry.ToBytes());
            }
            dataFile4.FileWriteBinary(parData);

            // The zip takes the base name plus ".zip" and holds the four files. The loose files
            // are deleted after zipping, so only the archive stays in the backup folder.
            string zipFile = Program.PublicSettings.BackupFolder.DirCombine(string.Format("{0}{1}",
                _backupFileName, ".zip"));
            zipFile.FileZip(new List<string> { dataFile1, dataFile2, dataFile3, dataFile4 }, CompressionLevel.Optimal);
            dataFile1.FileDelete();
            dataFile2.FileDelete();
            dataFile3.FileDelete();
            dataFile4.FileDelete();

            // The progress form is closed only on this success path. Failure paths leave it to
            // ShowMessage.
            InvokeCloseAndDispose(_ics4BackupSystemForm);
        }

        /// <summary>
        /// Saves a copy of the given layout under a name the user types. The text input form fills
        /// saveAs, which starts as an empty string, and any result other than OK logs "Cancelled"
        /// and stops.
        /// </summary>
        private void SwitchboxSave_ButtonClick(SwitchboxLayout layout)
        {
            var saveAs = new MiriRio.DialogResults.Generic<string>(string.Empty);
            var dialogResult = InvokeShowDialog(new LorvatixTextInputForm(this,
                new List<TranslationKeys> { TranslationKeys.Name }, saveAs, true));
            if (dialogResult != DialogResult.OK)
            {
                LogHandler.Log("Cancelled");
                return;
            }

            // The name must be new in both public and private layouts, compared ignoring case. For
            // example, "Front" is refused when a layout named "front" already exists, and a
            // message is shown instead.
            if (EnvironmentHandler.SwitchboxPublicSettings.SwitchboxLayouts
                .Any(sw => sw.Name.EqualsIgnoreCase(saveAs.Value)) ||
                EnvironmentHandler.SwitchboxPrivateSettings.SwitchboxLayouts
                .Any(sw => sw.Name.EqualsIgnoreCase(saveAs.Value)))
            {
                ShowMessage(TranslationKeys.name_already_exists);
                return;
            }

            var form = new LorvatixDialogResultForm(this, false, TranslationKeys.Saving, TranslationKeys.Success,
                TranslationKeys.Success);
            ExecuteActionWhenFormIsShown(form, () =>
            {
                // The name is set on the object returned by Clone, not on the layout passed in.
                // That copy is what gets added to private settings and saved.
                var swLayout = (SwitchboxLayout)layout.Clone();
                swLayout.Name = saveAs.Value;
                EnvironmentHandler.SwitchboxPrivateSettings.SwitchboxLayouts.Add(swLayout);
                EnvironmentHandler.SwitchboxPrivateSettings.Save();
                // A tab for the new layout is drawn in the custom tab control before the dialog
                // form closes.
                Switchbox_DrawTab(_switchboxTabControlCustom, swLayout, true, true, true);
                InvokeCloseAndDispose(form);
            });
        }

        /// <summary>
        /// Deletes a custom layout. It finds the _switchboxControls entry whose value's key is the
        /// clicked button, disposes all four controls held in its nested pairs, and then removes
        /// that entry.
        /// </summary>
        private void SwitchboxDelete_ButtonClick(LorvatixButton button, SwitchboxLayout layout)
        {
            var switchbox = _switchboxControls.FirstOrDefault(sw => sw.Value.Key == button);
            switchbox.Key.Key.Dispose();
            switchbox.Key.Value.Dispose();
            switchbox.Value.Key.Dispose();
            switchbox.Value.Value.Dispose();
            _switchboxControls.Remove(switchbox);

            // Every private layout whose name matches ignoring case is removed, and the private
            // settings are saved right away.
            EnvironmentHandler.SwitchboxPrivateSettings.SwitchboxLayouts
                .RemoveAll(sw => sw.Name.Equals(layout.Name, StringComparison.InvariantCultureIgnoreCase));
            EnvironmentHandler.SwitchboxPrivateSettings.Save();

            // The tab is found by its text, ignoring case. First throws if no custom tab button
            // carries the layout's name, so such a tab must exist.
            InvokeRemoveTabButton(_switchboxTabControlCustom, _switchboxTabControlCustom.TabButtons
                .First(tb => tb.Text.Equals(layout.Name, StringComparison.InvariantCultureIgnoreCase)));
        }
    }
}
