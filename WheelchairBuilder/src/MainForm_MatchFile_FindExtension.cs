/*
 * Works out which configuration file on disk matches the connected wheelchair and fills the
 * start-page info labels while doing so. The button handler stops live reading, checks the
 * connection and opens a progress dialog. Once the dialog is shown, it resets the stored
 * wheelchair type and both file results, connects, and hands off to an ICS3 or ICS4 read chain.
 * Each chain is a series of asynchronous reads in which every step starts the next from its
 * success callback, writing each value to a label and to WheelchairSystem. The ICS3 chain ends by
 * matching the chair's stored file name against ConfigurationSummaryFile and may also pick a more
 * recent file. The ICS4 chain sets a fixed match only on development PCs. Both chains log the info
 * groups and close the dialog, and failed reads report through ShowMessage with the dialog.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Windows.Forms;
using MiriRio;

namespace WheelchairBuilder
{
    public partial class MainForm
    {
        //**************************************************************************
        // TYPES, ENUMS, FIELDS, and CONSTANTS
        //**************************************************************************
        //**************************************************************************
        // PUBLIC FUNCTIONS and PROPERTIES
        //**************************************************************************
        //**************************************************************************
        // INTERNAL FUNCTIONS
        //**************************************************************************
        #region Matching file
        private void MatchingFile_ButtonClick()
        {
            // A new log section is opened for this operation, so the info groups logged at the end
            // of either chain follow it in the log.
            LogHandler.LogNewSection("FindMatchingConfigFile");
            // Any running live-value loop must be stopped first, because it shares the same
            // communication handler as the reads below.
            if (!AskForReadLiveValuesStop())
                return;
            // If the check fails, nothing has been reset yet, so the previous results, labels and
            // stored type stay as they were.
            if (!VerifyConnection(false, false))
                return;
            // This dialog is the one object passed down both read chains: every failure callback
            // reports into it, and each chain's final step closes and disposes it.
            var formResult = new LorvatixDialogResultForm(this,
                                                          false,
                                                          TranslationKeys.ReadingWheelchairInformation.Translate(),
                                                          TranslationKeys.Cancel,
                                                          TranslationKeys.Cancel);
            // The dialog is shown before the read chain starts, so every callback below can report
            // into it or close it.
            ExecuteActionWhenFormIsShown(formResult,
                                         () =>
                                         {
                                             // The stored wheelchair type and both file results
                                             // are reset before connecting. A failed or partial
                                             // read therefore never leaves an earlier chair's
                                             // match in place.
                                             WheelchairSystem.Type = new WheelchairType();
                                             // Resetting to null matters for ICS4 on a PC that is
                                             // not a development PC, because that chain never
                                             // assigns a match, so the match stays null.
                                             Program.FileHandler.MatchingConfigurationFile = null;
                                             // The more recent file is assigned only after a name
                                             // match whose description has a positive ItemId and
                                             // has a newer candidate. In every other outcome it
                                             // stays null from here.
                                             Program.FileHandler.MoreRecentConfigurationFile = null;
                                             Start_ClearInfo();
                                             // The first callback routes any connection message
                                             // into the dialog. The second starts the read chain
                                             // only after the connection is made.
                                             ConnectToPortAndExecuteAction(message =>
                                                                           {
                                                                               ShowMessage(formResult,
                                                                                           message);
                                                                           },
                                                                           () =>
                                                                           {
                                                                               // The two control system generations are read by
                                                                               // different chains. Each chain ends by closing the
                                                                               // dialog, or by showing a message on failure.
                                                                               if (ConnectionHandler.ConnectedToIcs4)
                                                                                   MatchingFile_Ics4(formResult);
                                                                               else
                                                                                   MatchingFile_Ics3(formResult);
                                                                           },
                                                                           true);
                                         });
        }

        /// <summary>
        /// The ICS3 chain order is: enter configuration mode, read the wheelchair serial (possibly
        /// rewriting it), read the master serial, then the reads listed on
        /// MatchingFile_Ics3_HandleSerialNumber.
        /// </summary>
        private void MatchingFile_Ics3(LorvatixDialogResultForm form)
        {
            // Configuration mode is entered before any ICS3 read. The modeChanged value is
            // ignored, and the chain continues whenever the write reports success.
            ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(true,
                                                                              modeChanged => { MatchingFile_Ics3_HandleEnterConfigurationMode(form); },
                                                                              () => { ShowMessage(form, TranslationKeys.AttemptToReadFromIcsFailed); });
        }

        /// <summary>
        /// The wheelchair serial arrives as text, and the next step validates it and may write a
        /// replacement.
        /// </summary>
        private void MatchingFile_Ics3_HandleEnterConfigurationMode(LorvatixDialogResultForm form)
        {
            ConnectionHandler
                .RnetCommunicationHandler
                .ReadWheelchairSerialNumber(serial =>
                                            {
                                                MatchingFile_Ics3_HandleWheelchairSerialNumber(form,
                                                                                               serial);
                                            },
                                            () =>
                                            {
                                                ShowMessage(form, TranslationKeys.AttemptToReadFromIcsFailed);
                                            });
        }

        private void MatchingFile_Ics3_HandleWheelchairSerialNumber(LorvatixDialogResultForm form, string serialNumber)
        {
            // The && short-circuit means IsValidSerialNumber only ever sees a value that TryParse
            // produced. The number variable is not used after validation.
            long number;
            // A serial is valid only if it parses as a long and passes the global settings check.
            // Text that is not numeric is shown in red rather than rejected.
            var validSerial = long.TryParse(serialNumber, out number)
                              && EnvironmentHandler.GlobalSettings.IsValidSerialNumber(number);
            // The raw serial text is shown as the chair reported it, even when invalid, so the
            // user sees exactly what was read.
            InvokeSetTextBackColorAndIsEnabled(_startInfoControlWheelchairSerialNumber.LabelValue,
                                               validSerial ? LorvatixColors.Green : LorvatixColors.Red,
                                               true,
                                               serialNumber);
            InvokeSetToolTip(_startInfoControlWheelchairSerialNumber.LabelValue,
                             TranslationKeys.WheelchairSerialNumberIsUsedToCreateFiles);
            if (!validSerial)
            {
                // When the chair's serial is invalid, a serial supplied to the program takes
                // priority over asking the user. The chain continues only from the write's
                // callback, and this write is given no failure callback.
                if (Program.ProvidedSerialNumber > 0)
                {
                    // On a successful write the label shows the provided number in green. Unlike
                    // the prompted path below, IsValidSerialNumber is not applied to it again.
                    ConnectionHandler
                        .RnetCommunicationHandler
                        .WriteWheelchairSerialNumber(Program.ProvidedSerialNumber.ToString(),
                                                     () =>
                                                     {
                                                         InvokeSetTextAndBackColor(_startInfoControlWheelchairSerialNumber.LabelValue,
                                                                                   LorvatixColors.Green,
                                                                                   Program.ProvidedSerialNumber.ToString());
                                                         // From here the chain resumes with the master serial
                                                         // read, exactly as on the valid-serial path.
                                                         MatchingFile_Ics3_HandleWheelchairSerialNumber_Continue(form);
                                                     });
                }
                else
                {
                    // The prompt starts at 0. It allows extra input on development PCs, following
                    // the flag passed to the form.
                    var newSerial = new DialogResults.Generic<long>(0L);
                    // newSerial is handed to the form, and its Value is what gets written after
                    // OK. It stays 0 unless the form changes it.
                    var newResult = InvokeShowDialog(new LorvatixWheelchairSerialNumberForm(this,
                                                                                            newSerial,
                                                                                            EnvironmentHandler.RunningOnDevelopmentPc
                                                                                            || EnvironmentHandler.RunningOnCoDevelopmentPc));
                    if (newResult == DialogResult.OK)
                    {
                        // The entered number is written as its decimal text, so entering 12345
                        // writes "12345".
                        ConnectionHandler
                            .RnetCommunicationHandler
                            .WriteWheelchairSerialNumber(newSerial.Value.ToString(),
                                                         () =>
                                                         {
                                                             // Validity is checked again only after the write
                                                             // succeeds. A number that fails IsValidSerialNumber
                                                             // is still written to the chair but shown in red.
                                                             validSerial = EnvironmentHandler
                                                                 .GlobalSettings
                                                                 .IsValidSerialNumber(newSerial.Value);
                                                             InvokeSetTextAndBackColor(_startInfoControlWheelchairSerialNumber.LabelValue,
                                                                                       validSerial ? LorvatixColors.Green : LorvatixColors.Red,
                                                                                       newSerial.Value.ToString());
                                                             MatchingFile_Ics3_HandleWheelchairSerialNumber_Continue(form);
                                                         });
                        // Return here so the chain is not continued twice: it resumes from the
                        // write callback. If the dialog is cancelled, reading continues with the
                        // invalid serial still shown.
                        return;
                    }
                    // Reached only when the serial dialog returns something other than OK. No
                    // write is made and the label keeps the original invalid text in red.
                    MatchingFile_Ics3_HandleWheelchairSerialNumber_Continue(form);
                }
            }
            else
            {
                // With a valid serial nothing is written, and the chain goes straight to the
                // master serial read.
                MatchingFile_Ics3_HandleWheelchairSerialNumber_Continue(form);
            }
        }

        /// <summary>
        /// Reads the master serial as a uint, the link between the wheelchair serial steps and the
        /// revision reads.
        /// </summary>
        private void MatchingFile_Ics3_HandleWheelchairSerialNumber_Continue(LorvatixDialogResultForm form)
        {
            ConnectionHandler
                .RnetCommunicationHandler
                .ReadSerialNumber(serial => { MatchingFile_Ics3_HandleSerialNumber(form, serial); },
                                  () => { ShowMessage(form, TranslationKeys.AttemptToReadFromIcsFailed); });
        }

        /// <summary>
        /// The ICS3 reads run strictly in sequence: master serial, seat, chassis, firmware, model,
        /// UI, latched drive, stored file. Each step starts the next from its success callback, so
        /// any failure ends the chain with a message.
        /// </summary>
        private void MatchingFile_Ics3_HandleSerialNumber(LorvatixDialogResultForm form, uint serialNumber)
        {
            // Each step updates its label and WheelchairSystem before starting the next read. If a
            // later read fails, the values gathered so far stay visible and stored.
            InvokeSetText(_startInfoControlMasterSerialNumber.LabelValue, serialNumber.ToString());
            WheelchairSystem.Master.SerialNumber = serialNumber;
            ConnectionHandler
                .RnetCommunicationHandler
                .ReadSeatingType(seatingType =>
                                        {
                                            MatchingFile_Ics3_HandleSeatingType(form, seatingType);
                                        },
                                        () =>
                                        {
                                            ShowMessage(form,
                                                        TranslationKeys.AttemptToReadFromIcsFailed);
                                        });
        }

        private void MatchingFile_Ics3_HandleSeatingType(LorvatixDialogResultForm form, ushort seatingType)
        {
            // Only the label uses the looked-up seat name. WheelchairSystem.Type keeps the raw
            // numeric code.
            var seating = EnvironmentHandler.GlobalSettings.GetSeatName(seatingType);
            InvokeSetText(_startInfoControlSeatType.LabelValue, seating);
            WheelchairSystem.Type.SeatType = seatingType;
            ConnectionHandler
                .RnetCommunicationHandler
                .ReadChassisType(chassisType =>
                                    {
                                        MatchingFile_Ics3_HandleChassisType(form, chassisType);
                                    },
                                    () =>
                                    {
                                        ShowMessage(form,
                                                    TranslationKeys.AttemptToReadFromIcsFailed);
                                    });
        }

        private void MatchingFile_Ics3_HandleChassisType(LorvatixDialogResultForm form, ushort chassisType)
        {
            // As with the seat, the label gets the looked-up chassis name and Type keeps the raw
            // code.
            var chassis = EnvironmentHandler.GlobalSettings.GetChassisName(chassisType);
            InvokeSetText(_startInfoControlChassisType.LabelValue, chassis);
            WheelchairSystem.Type.ChassisType = chassisType;
            ConnectionHandler
                .RnetCommunicationHandler
                .ReadFirmwareRevision(firmware =>
                                            {
                                                MatchingFile_Ics3_HandleFirmwareRevision(form,
                                                                                                firmware);
                                            },
                                            () =>
                                            {
                                                ShowMessage(form,
                                                            TranslationKeys.AttemptToReadFromIcsFailed);
                                            });
        }

        private void MatchingFile_Ics3_HandleFirmwareRevision(LorvatixDialogResultForm form, ushort firmwareRevision)
        {
            InvokeSetText(_startInfoControlFirmware.LabelValue, firmwareRevision.ToString());
            // This stored value is what the stored-file step compares against the matched file's
            // FirmwareRevision to decide the label colour.
            WheelchairSystem.Type.FirmwareRevision = firmwareRevision;
            ConnectionHandler
                .RnetCommunicationHandler
                .ReadModelRevision(model =>
                                    {
                                        MatchingFile_Ics3_HandleModelRevision(form, model);
                                    },
                                    () =>
                                    {
                                        ShowMessage(form,
                                                    TranslationKeys.AttemptToReadFromIcsFailed);
                                    });
        }

        private void MatchingFile_Ics3_HandleModelRevision(LorvatixDialogResultForm form, ushort modelRevision)
        {
            InvokeSetText(_startInfoControlModelRevision.LabelValue, modelRevision.ToString());
            // Stored for the exact-equality sameModel check in the stored-file step.
            WheelchairSystem.Type.ModelRevision = modelRevision;
            ConnectionHandler
                .RnetCommunicationHandler
                .ReadUiRevision(ui => { MatchingFile_Ics3_HandleUiRevision(form, ui); },
                                () => { ShowMessage(form, TranslationKeys.AttemptToReadFromIcsFailed); });
        }

        private void MatchingFile_Ics3_HandleUiRevision(LorvatixDialogResultForm form, ushort uiRevision)
        {
            InvokeSetText(_startInfoControlUiRevision.LabelValue, uiRevision.ToString());
            // Stored for the exact-equality sameUi check in the stored-file step.
            WheelchairSystem.Type.UiRevision = uiRevision;
            ConnectionHandler
                .RnetCommunicationHandler
                .ReadLatchedDrive(latched => { MatchingFile_Ics3_HandleLatchedDrive(form, latched); },
                                  () => { ShowMessage(form, TranslationKeys.AttemptToReadFromIcsFailed); });
        }

        private void MatchingFile_Ics3_HandleLatchedDrive(LorvatixDialogResultForm form, ushort latchedDrive)
        {
            // Any nonzero value is shown as latched.
            InvokeSetText(_startInfoControlLatchedDrive.LabelValue,
                          latchedDrive == 0 ? TranslationKeys.Unlatched : TranslationKeys.Latched);
            // The raw value is kept even though the label only distinguishes zero from nonzero. A
            // read of 2 is stored as 2 and shown as latched.
            WheelchairSystem.Type.LatchedDrive = latchedDrive;
            ConnectionHandler
                .RnetCommunicationHandler
                .ReadStoredConfigFile(storedConfigFile =>
                                      {
                                          MatchingFile_Ics3_HandleStoredConfigFile(form, storedConfigFile);
                                      },
                                      () =>
                                      {
                                          // The match is cleared on failure, so no stale match is
                                          // left behind when the stored name could not be read.
                                          Program.FileHandler.MatchingConfigurationFile = null;
                                          ShowMessage(form, TranslationKeys.AttemptToReadFromIcsFailed);
                                      });
        }

        /// <summary>
        /// Final ICS3 step. It decides MatchingConfigurationFile and MoreRecentConfigurationFile
        /// from the stored file name, shows the outcome, logs the info groups and closes the
        /// dialog.
        /// </summary>
        private void MatchingFile_Ics3_HandleStoredConfigFile(LorvatixDialogResultForm form, string storedConfigFile)
        {
            InvokeSetText(_startInfoControlStoredConfigFile.LabelValue, storedConfigFile);
            // A null name is stored as empty so that the Replace calls below cannot throw. An
            // empty name can still match a summary entry whose file name is also empty.
            WheelchairSystem.Type.WrittenConfigFile = storedConfigFile ?? string.Empty;
            // Names are compared case-insensitively, with spaces treated as underscores, so "My
            // Cfg" matches "my_cfg". Entries whose file is missing on disk are excluded.
            var sameWrittenNamePackage = Program
                                        .FileHandler
                                        .ConfigurationSummaryFile
                                        .Files.Where(m => m.Path.FileGetName(false)
                                                                .Replace(" ", "_")
                                                                .Equals(WheelchairSystem.Type.WrittenConfigFile.Replace(" ", "_"),
                                                                        StringComparison.InvariantCultureIgnoreCase)
                                                          && m.Path.FileExists()).ToList();
            // The four lists split sameWrittenNamePackage by Backup and by FileIsOld, so each
            // entry falls into exactly one of them. For example, an old backup lands in
            // sameWrittenNameFileBackupOld, which ranks third below.
            var sameWrittenNameFile = sameWrittenNamePackage.Where(m => !m.Backup && !m.Path.FileIsOld()).ToList();
            var sameWrittenNameFileOld = sameWrittenNamePackage.Where(m => !m.Backup && m.Path.FileIsOld()).ToList();
            var sameWrittenNameFileBackup = sameWrittenNamePackage.Where(m => m.Backup && !m.Path.FileIsOld()).ToList();
            var sameWrittenNameFileBackupOld =
                sameWrittenNamePackage.Where(m => m.Backup && m.Path.FileIsOld()).ToList();

            // The priority order is: current backup, current file, old backup, old file. The first
            // entry in each list wins. If none match, MatchingConfigurationFile stays null because
            // it was reset at the start.
            if (sameWrittenNameFileBackup.Count > 0)
                Program.FileHandler.MatchingConfigurationFile = sameWrittenNameFileBackup[0];
            else if (sameWrittenNameFile.Count > 0)
                Program.FileHandler.MatchingConfigurationFile = sameWrittenNameFile[0];
            else if (sameWrittenNameFileBackupOld.Count > 0)
                Program.FileHandler.MatchingConfigurationFile = sameWrittenNameFileBackupOld[0];
            else if (sameWrittenNameFileOld.Count > 0)
                Program.FileHandler.MatchingConfigurationFile = sameWrittenNameFileOld[0];

            // Everything in this branch runs only when one of the four lists supplied an entry.
            if (Program.FileHandler.MatchingConfigurationFile != null)
            {
                // For files below OldVersion the firmware must match exactly. For newer files, any
                // chair firmware at or above the file's revision counts as the same.
                var sameFirmware = Program.FileHandler.MatchingConfigurationFile.FirmwareRevision
                                   < WheelchairSystem.OldVersion
                                       ? WheelchairSystem.Type.FirmwareRevision ==
                                         Program.FileHandler.MatchingConfigurationFile.FirmwareRevision
                                       : WheelchairSystem.Type.FirmwareRevision >=
                                         Program.FileHandler.MatchingConfigurationFile.FirmwareRevision;
                // Worked example: with a file at or above OldVersion with firmware F, a chair at
                // F+1 gives sameFirmware true. If the file's model is 3 and the chair's is 4,
                // sameModel is false and the label turns light green.
                var sameModel = Program.FileHandler.MatchingConfigurationFile.ModelRevision
                                == WheelchairSystem.Type.ModelRevision;
                var sameUi = Program.FileHandler.MatchingConfigurationFile.UiRevision
                             == WheelchairSystem.Type.UiRevision;
                // Red means the file is below OldVersion. Green means firmware, model and UI all
                // agree. Light green means a match by name only, with some revision differing.
                InvokeSetTextBackColorAndIsEnabled(_startInfoControlMatchingConfigFile.LabelValue,
                                                   Program.FileHandler.MatchingConfigurationFile.FirmwareRevision
                                                   < WheelchairSystem.OldVersion
                                                       ? LorvatixColors.Red
                                                       : sameFirmware
                                                         && sameModel
                                                         && sameUi
                                                             ? LorvatixColors.Green
                                                             : LorvatixColors.LightGreen,
                                                   true,
                                                   Program.FileHandler.MatchingConfigurationFile.Path.FileGetName(false));
                // The tooltip carries the full path, while the label shows only the name returned
                // by FileGetName.
                InvokeSetToolTip(_startInfoControlMatchingConfigFile.LabelValue,
                                 TranslationKeys.ConfigFileIsUsedForCreatingFiles,
                                 Program.FileHandler.MatchingConfigurationFile.Path);
                // ItemId comes from parsing the matching file's path into a FileDescription. The
                // search for a newer file below keys on that value.
                var matchingDescription = new FileDescription(Program.FileHandler.MatchingConfigurationFile.Path);
                // A newer file is searched for only when the matching file's description carries a
                // positive ItemId.
                if (matchingDescription.ItemId > 0)
                {
                    // Candidates must be non-backup files with a higher Version and the same
                    // ItemId, and their files must exist. A FileDescription is built for each file
                    // path while filtering.
                    var sameItemIdAndNewerButNotBackup = Program
                                                        .FileHandler
                                                        .ConfigurationSummaryFile
                                                        .Files.Where(m => !m.Backup
                                                                          && m.Version >
                                                                          Program.FileHandler.MatchingConfigurationFile
                                                                             .Version
                                                                          && m.Path.FileExists()
                                                                          && new FileDescription(m.Path)
                                                                                 .ItemId.Equals(matchingDescription
                                                                                                   .ItemId)).ToList();
                    // Newer candidates are split by FileIsOld so that files that are not old can
                    // be preferred.
                    var sameItemIdAndNewerAndNotOldButNotBackup =
                        sameItemIdAndNewerButNotBackup.Where(m => !m.Path.FileIsOld()).ToList();
                    var sameItemIdAndNewerButOldAndNotBackup =
                        sameItemIdAndNewerButNotBackup.Where(m => m.Path.FileIsOld()).ToList();
                    // Files that are not old take precedence. Within a group, Last() picks the
                    // final entry in summary order, which is not necessarily the highest Version.
                    if (sameItemIdAndNewerAndNotOldButNotBackup.Count > 0)
                        Program.FileHandler.MoreRecentConfigurationFile =
                            sameItemIdAndNewerAndNotOldButNotBackup.Last();
                    else if (sameItemIdAndNewerButOldAndNotBackup.Count > 0)
                        Program.FileHandler.MoreRecentConfigurationFile =
                            sameItemIdAndNewerButOldAndNotBackup.Last();

                    // Null here means no newer candidate was found, since the field was reset in
                    // the button handler.
                    if (Program.FileHandler.MoreRecentConfigurationFile != null)
                    {
                        // Unlike the matching label, this colour depends only on OldVersion. The
                        // newer file's model and UI revisions are not compared, so it is either
                        // red or green.
                        InvokeSetTextBackColorAndIsEnabled(_startInfoControlMoreRecentConfigFile.LabelValue,
                                                           Program.FileHandler.MoreRecentConfigurationFile
                                                                  .FirmwareRevision < WheelchairSystem.OldVersion
                                                               ? LorvatixColors.Red
                                                               : LorvatixColors.Green,
                                                           true,
                                                           Program.FileHandler.MoreRecentConfigurationFile.Path
                                                                  .FileGetName(false));
                        InvokeSetToolTip(_startInfoControlMoreRecentConfigFile.LabelValue,
                                         TranslationKeys.ConfigFileIsMoreRecent,
                                         Program.FileHandler.MoreRecentConfigurationFile.Path);
                    }
                }
            }
            else
            {
                // With no name match, the user is told that no matching file exists and that files
                // cannot be created. Logging and closing the dialog below still follow.
                ShowMessage(form,
                            new List<TranslationKeys>
                            {
                                TranslationKeys.CouldNotFindMatchingConfigFile,
                                TranslationKeys.CantCreateFiles
                            });
            }
            // The three info groups are logged in both outcomes, before the dialog closes.
            LogHandler.Log(_startInfoControlGroupWheelchair.ToString());
            LogHandler.Log(_startInfoControlGroupIcsSystem.ToString());
            LogHandler.Log(_startInfoControlGroupMatchingConfigFiles.ToString());
            // Closing the dialog is the normal end of the ICS3 chain and is reached on both the
            // matched and unmatched paths.
            InvokeCloseAndDispose(form);
        }

        /// <summary>
        /// The ICS4 chain has no configuration-mode write. It reads the wheelchair serial, then the
        /// configuration info through RnetFtdiHandler, then the wheelchair type.
        /// </summary>
        private void MatchingFile_Ics4(LorvatixDialogResultForm form)
        {
            ConnectionHandler
                .RnetCommunicationHandler
                .ReadWheelchairSerialNumber(serialNumber =>
                                            {
                                                MatchingFile_Ics4_HandleWheelchairSerial(form,
                                                                                        serialNumber);
                                            },
                                            () =>
                                            {
                                                ShowMessage(form,
                                                            TranslationKeys.AttemptToReadFromIcsFailed);
                                            });
        }

        private void MatchingFile_Ics4_HandleWheelchairSerial(LorvatixDialogResultForm form, string serialNumber)
        {
            // An ICS4 serial is valid only as exactly two space-separated parts with a numeric
            // first part. For example, "12345 A" qualifies but "12345" does not.
            var s = serialNumber.Split(' ');
            long number;
            // Split(' ') counts every single space, so "12345  A" with two spaces yields three
            // parts and is invalid, as is "12345 A B".
            var validSerial = s.Length == 2 && long.TryParse(s[0], out number)
                              && EnvironmentHandler.GlobalSettings.IsValidSerialNumber(number);
            InvokeSetTextBackColorAndIsEnabled(_startInfoControlWheelchairSerialNumber.LabelValue,
                                               validSerial ? LorvatixColors.Green : LorvatixColors.Red,
                                               true,
                                               serialNumber);
            // Unlike ICS3, an invalid ICS4 serial is only coloured red; it is never rewritten or
            // prompted for.
            ConnectionHandler
                .RnetFtdiHandler
                .ReadConfigurationInfo(configInfo =>
                                       {
                                           MatchingFile_Ics4_HandleConfigurationInfo(form, configInfo);
                                       },
                                       () =>
                                       {
                                           ShowMessage(form,
                                                       TranslationKeys.AttemptToReadFromIcsFailed);
                                       });
        }

        private void MatchingFile_Ics4_HandleConfigurationInfo(LorvatixDialogResultForm form, Ics4ConfigurationInformation configInfo)
        {
            // Master serial, firmware version and seat plugin version all come from one
            // configuration info read, where ICS3 needs separate reads.
            InvokeSetText(_startInfoControlMasterSerialNumber.LabelValue, configInfo.SerialNumber.ToString());
            WheelchairSystem.Master.SerialNumber = configInfo.SerialNumber;
            InvokeSetText(_startInfoControlFirmware.LabelValue, configInfo.Version.ToDoubleString());
            WheelchairSystem.Type.FirmwareRevision = (ushort) configInfo.Version;
            InvokeSetText(_startInfoControlModelRevision.LabelValue, configInfo.SeatPluginVersion.ToDoubleString());
            WheelchairSystem.Type.ModelRevision = (ushort) configInfo.SeatPluginVersion;
            // Chassis and seat arrive together in one callback, unlike the two separate ICS3
            // reads.
            ConnectionHandler.RnetFtdiHandler.ReadWheelchairType((chassisType, seatingType) =>
                                                                 {
                                                                     MatchingFile_Ics4_HandleWheelchairType(form,
                                                                                                            chassisType,
                                                                                                            seatingType);
                                                                 }
                                                               , () =>
                                                                 {
                                                                     ShowMessage(form,
                                                                                 TranslationKeys.AttemptToReadFromIcsFailed);
                                                                 });
        }

        private void MatchingFile_Ics4_HandleWheelchairType(LorvatixDialogResultForm form, uint chassisType, uint seatingType)
        {
            InvokeSetText(_startInfoControlSeatType.LabelValue,
                          EnvironmentHandler.GlobalSettings.GetSeatName(seatingType));
            // Both types are narrowed to ushort to fit the same WheelchairType fields the ICS3
            // chain fills.
            WheelchairSystem.Type.SeatType = (ushort) seatingType;
            InvokeSetText(_startInfoControlChassisType.LabelValue,
                          EnvironmentHandler.GlobalSettings.GetChassisName(chassisType));
            WheelchairSystem.Type.ChassisType = (ushort) chassisType;
            // Only on development PCs is a fixed file used as the match, with a default
            // WheelchairType. On other PCs no match is set for ICS4, and no message is shown.
            if (EnvironmentHandler.RunningOnDevelopmentPc || EnvironmentHandler.RunningOnCoDevelopmentPc)
            {
                // The match path combines FilesDirectory with a fixed file name and does not
                // depend on anything read from the chair.
                var path = EnvironmentHandler.FilesDirectory.DirCombine("F5VS_gm-tilt.ics4cfg", false);
                // The summary object is built directly rather than looked up in
                // ConfigurationSummaryFile, so ICS4 runs no name, firmware or revision matching.
                Program.FileHandler.MatchingConfigurationFile = new ConfigurationFileSummary(path,
                                                                                             new WheelchairType(),
                                                                                             false);
                // The label is always green here because no revision comparison is made for the
                // fixed file.
                InvokeSetTextBackColorAndIsEnabled(_startInfoControlMatchingConfigFile.LabelValue,
                                                   LorvatixColors.Green,
                                                   true,
                                                   "F5VS_gm-tilt");
                InvokeSetToolTip(_startInfoControlMatchingConfigFile.LabelValue,
                                 TranslationKeys.ConfigFileIsUsedForCreatingFiles,
                                 path);
            }
            // The same three info groups are logged as at the end of the ICS3 chain.
            LogHandler.Log(_startInfoControlGroupWheelchair.ToString());
            LogHandler.Log(_startInfoControlGroupIcsSystem.ToString());
            LogHandler.Log(_startInfoControlGroupMatchingConfigFiles.ToString());
            // The dialog is closed on every ICS4 path that reaches this step, whether or not a
            // match was set.
            InvokeCloseAndDispose(form);
        }
        #endregion

        //**************************************************************************
        // EVENTS, DELEGATES, and CALLBACK FUNCTIONS
        //**************************************************************************
    }
}
