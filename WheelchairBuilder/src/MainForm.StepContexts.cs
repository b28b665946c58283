/*
 * Holds the state objects that MainForm hands to dialog and RNet communication callbacks, plus
 * view-level filters that keep an entry, section or node when Program.UserLevel is less than or
 * equal to its view level (user level 1 keeps view levels 1 and 2 but not 0). Each context stores
 * the main form, the open dialog or progress form and any success or failure actions, so a later
 * callback can carry on with the same step in MainForm. Serial-number contexts colour the serial
 * label green or red and then resume a read, write, live or matching-file step. Programming
 * contexts chain connect, configuration mode, programming, reset and verify. The master, model and
 * UI revision contexts clear _progressFormForProgramming in each failure handler and once
 * programming completes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using MiriRio;
using static MiriRio.DialogResults;

namespace WheelchairBuilder
{
    public partial class MainForm : LorvatixMainForm
    {
        #region Methods (user)

        /// <summary>
        /// Filter for the configuration file entries to only show the entries matching the view level of the user
        /// </summary>
        private static bool IsEntryVisible(ConfigurationFileEntry e) => Program.UserLevel <= e.ViewLevel;
        /// <summary>
        /// Filter for the configuration file entries to only show the entries matching the view level of the user
        /// </summary>
        private static bool IsEntryViewable(ConfigurationFileEntry e) => Program.UserLevel <= e.ViewLevel;
        /// <summary>
        /// Filter for the sections to only show the sections matching the view level of the user
        /// </summary>
        private static bool IsSectionVisible(SectionElement s) => Program.UserLevel <= s.View;
        /// <summary>
        /// Filter for the sections to only show the sections matching the view level of the user
        /// </summary>
        private static bool IsSectionViewable(SectionElement e) => Program.UserLevel <= e.View;
        /// <summary>
        /// Filter for the sections to only show the sections matching the view level of the user
        /// </summary>
        private static bool IsSectionShown(SectionElement e) => Program.UserLevel <= e.View;
        /// <summary>
        /// Filter for the nodes to only show the nodes matching the view level of the user
        /// </summary>
        private static bool IsNodeVisible(WheelchairNodeElement e) => Program.UserLevel <= e.View;

        #endregion
        /// <summary>
        /// Carries what the copy-layout dialog needs: the text input holding the new name, the
        /// dialog to close, the owning form and the layout being copied. IsNameTaken and
        /// IsDuplicateName test a candidate against input.Value, and CopyLayout runs once a name is
        /// accepted.
        /// </summary>
        private sealed class SwitchboxLayoutCopyContext
        {
            internal Generic<string> input;

            internal LorvatixDialogResultForm form;

            internal MainForm mainForm;

            internal SwitchboxLayout layout;

            /// <summary>
            /// Compares ignoring case under invariant culture rules, so an existing layout named
            /// "Front" matches an entered "FRONT"; input.Value is read on every call, so the test
            /// follows whatever the input holds at that moment.
            /// </summary>
            internal bool IsNameTaken(SwitchboxLayout sw) => sw.Name.Equals(input.Value, StringComparison.InvariantCultureIgnoreCase);

            /// <summary>
            /// Gives the same result as IsNameTaken for any layout and input.
            /// </summary>
            internal bool IsDuplicateName(SwitchboxLayout sw) => sw.Name.Equals(input.Value, StringComparison.InvariantCultureIgnoreCase);

            internal void CopyLayout()
            {
                // Only the object returned by Clone is renamed, added and drawn; the layout field
                // itself is not written to here.
                SwitchboxLayout switchboxLayout = (SwitchboxLayout)layout.Clone();
                switchboxLayout.Name = input.Value;
                EnvironmentHandler.SwitchboxPrivateSettings.SwitchboxLayouts.Add(switchboxLayout);
                // Save runs after Add so the stored settings already include the new layout when
                // its tab is drawn.
                EnvironmentHandler.SwitchboxPrivateSettings.Save();
                mainForm.Switchbox_DrawTab(mainForm._switchboxTabControlCustom, switchboxLayout, true, true, true);
                // The dialog is closed only after the layout is saved and its tab drawn, so the
                // copy is in place by the time the dialog goes away.
                mainForm.InvokeCloseAndDispose(form);
            }
        }

        /// <summary>
        /// State for the write-settings serial-number step: the progress form and the success and
        /// failure actions to pass on, plus validSerial, which WriteSerialNumberInputContext sets
        /// from the entered number.
        /// </summary>
        private sealed class WriteSerialNumberContext
        {
            internal bool validSerial;

            internal MainForm mainForm;

            internal LorvatixProgressForm form;

            internal Action<bool> actionSucceeded;

            internal Action actionFailed;

            /// <summary>
            /// Shows Program.ProvidedSerialNumber in green without running the validity check, then
            /// resumes the write-settings step with the stored form and actions.
            /// </summary>
            internal void UseProvidedSerialNumber()
            {
                mainForm.InvokeSetTextAndBackColor(mainForm._startInfoControlWheelchairSerialNumber.LabelValue, LorvatixColors.Green, Program.ProvidedSerialNumber.ToString());
                mainForm.WriteSettings_Ics3_HandleWheelchairSerialNumber_Continue(form, actionSucceeded, actionFailed);
            }
        }

        /// <summary>
        /// Pairs the number input with its WriteSerialNumberContext, so the entered value can be
        /// checked and the verdict written into that shared context.
        /// </summary>
        private sealed class WriteSerialNumberInputContext
        {
            internal WriteSerialNumberContext context;

            internal Generic<long> input;

            internal void ApplyEnteredSerialNumber()
            {
                // The check result is stored on the shared context as well as used for the colour,
                // so it stays available after this method returns.
                context.validSerial = EnvironmentHandler.GlobalSettings.IsValidSerialNumber(input.Value);
                context.mainForm.InvokeSetTextAndBackColor(context.mainForm._startInfoControlWheelchairSerialNumber.LabelValue, context.validSerial ? LorvatixColors.Green : LorvatixColors.Red, input.Value.ToString());
                // The step continues whether the number is valid or not; an invalid number only
                // turns the label red.
                context.mainForm.WriteSettings_Ics3_HandleWheelchairSerialNumber_Continue(context.form, context.actionSucceeded, context.actionFailed);
            }
        }

        /// <summary>
        /// Routes the firmware-version read of the write-settings flow back into MainForm with the
        /// progress form and both actions this context was filled with.
        /// </summary>
        private sealed class WriteFirmwareVersionContext
        {
            internal MainForm mainForm;

            internal LorvatixProgressForm form;

            internal Action<bool> actionSucceeded;

            internal Action actionFailed;

            internal void HandleFirmwareVersion(ushort version)
            {
                // The version read back is passed on unchanged as the last argument.
                mainForm.WriteSettings_Ics3_HandleFirmwareVersion(form, actionSucceeded, actionFailed, version);
            }

            internal void HandleReadFailed()
            {
                // A failed read shows the message for translation key F0277 on the progress form
                // and passes actionFailed along with it.
                mainForm.ShowMessage(form, TranslationKeys.F0277, actionFailed);
            }
        }

        /// <summary>
        /// Read-settings counterpart of WriteSerialNumberContext; it adds reloadScreens, which is
        /// handed through unchanged to the continue method.
        /// </summary>
        private sealed class ReadSerialNumberContext
        {
            internal bool validSerial;

            internal MainForm mainForm;

            internal LorvatixProgressForm form;

            internal Action actionSucceeded;

            internal Action actionFailed;

            internal bool reloadScreens;

            internal void UseProvidedSerialNumber()
            {
                mainForm.InvokeSetTextAndBackColor(mainForm._startInfoControlWheelchairSerialNumber.LabelValue, LorvatixColors.Green, Program.ProvidedSerialNumber.ToString());
                mainForm.ReadSettings_Ics3_HandleWheelchairSerialNumber_Continue(form, actionSucceeded, actionFailed, reloadScreens);
            }
        }

        private sealed class ReadSerialNumberInputContext
        {
            internal ReadSerialNumberContext context;

            internal Generic<long> input;

            /// <summary>
            /// Same check, colour and continue sequence as the write variant, but resumes the
            /// read-settings step with reloadScreens taken from the shared context.
            /// </summary>
            internal void ApplyEnteredSerialNumber()
            {
                context.validSerial = EnvironmentHandler.GlobalSettings.IsValidSerialNumber(input.Value);
                context.mainForm.InvokeSetTextAndBackColor(context.mainForm._startInfoControlWheelchairSerialNumber.LabelValue, context.validSerial ? LorvatixColors.Green : LorvatixColors.Red, input.Value.ToString());
                context.mainForm.ReadSettings_Ics3_HandleWheelchairSerialNumber_Continue(context.form, context.actionSucceeded, context.actionFailed, context.reloadScreens);
            }
        }

        /// <summary>
        /// Read-settings counterpart of WriteFirmwareVersionContext, forwarding reloadScreens
        /// together with the version.
        /// </summary>
        private sealed class ReadFirmwareVersionContext
        {
            internal MainForm mainForm;

            internal LorvatixProgressForm form;

            internal Action actionSucceeded;

            internal Action actionFailed;

            internal bool reloadScreens;

            internal void HandleFirmwareVersion(ushort version)
            {
                mainForm.ReadSettings_Ics3_HandleFirmwareVersion(form, actionSucceeded, actionFailed, version, reloadScreens);
            }

            internal void HandleReadFailed()
            {
                mainForm.ShowMessage(form, TranslationKeys.F0277, actionFailed);
            }
        }

        /// <summary>
        /// Lets a search match configuration entries by position: index is zero-based while labels
        /// are one-based text.
        /// </summary>
        private sealed class EntryLabelContext
        {
            internal int index;

            /// <summary>
            /// The label is compared to index plus one as an ordinal string comparison, so index 0
            /// matches label "1" and index 9 matches "10", but not "010" or " 10".
            /// </summary>
            internal bool MatchesLabel(ConfigurationFileEntry h) => h.Label.Equals((index + 1).ToString());
        }

        /// <summary>
        /// Shared state for the live-settings serial step; it holds no form or actions because the
        /// live continue method takes no arguments.
        /// </summary>
        private sealed class LiveSerialNumberContext
        {
            internal bool validSerial;

            internal MainForm mainForm;
        }

        private sealed class LiveSerialNumberInputContext
        {
            internal LiveSerialNumberContext context;

            internal Generic<long> input;

            internal void ApplyEnteredSerialNumber()
            {
                context.validSerial = EnvironmentHandler.GlobalSettings.IsValidSerialNumber(input.Value);
                context.mainForm.InvokeSetTextAndBackColor(context.mainForm._startInfoControlWheelchairSerialNumber.LabelValue, context.validSerial ? LorvatixColors.Green : LorvatixColors.Red, input.Value.ToString());
                // Unlike the read and write variants, nothing is passed on; the live step is
                // resumed with no arguments.
                context.mainForm.ReadLiveSettings_HandleWheelchairSerialNumber_Continue();
            }
        }

        /// <summary>
        /// State for the serial-number check made while matching a configuration file; the dialog
        /// form is the only thing the continue method receives.
        /// </summary>
        private sealed class MatchingFileSerialNumberContext
        {
            internal bool validSerial;

            internal MainForm mainForm;

            internal LorvatixDialogResultForm form;

            internal void UseProvidedSerialNumber()
            {
                mainForm.InvokeSetTextAndBackColor(mainForm._startInfoControlWheelchairSerialNumber.LabelValue, LorvatixColors.Green, Program.ProvidedSerialNumber.ToString());
                // The provided number is shown in green without a validity check before matching
                // continues.
                mainForm.MatchingFile_Ics3_HandleWheelchairSerialNumber_Continue(form);
            }
        }

        private sealed class MatchingFileSerialNumberInputContext
        {
            internal MatchingFileSerialNumberContext context;

            internal Generic<long> input;

            internal void ApplyEnteredSerialNumber()
            {
                context.validSerial = EnvironmentHandler.GlobalSettings.IsValidSerialNumber(input.Value);
                context.mainForm.InvokeSetTextAndBackColor(context.mainForm._startInfoControlWheelchairSerialNumber.LabelValue, context.validSerial ? LorvatixColors.Green : LorvatixColors.Red, input.Value.ToString());
                // Matching continues with the same dialog whether the entered number passed the
                // check or not.
                context.mainForm.MatchingFile_Ics3_HandleWheelchairSerialNumber_Continue(context.form);
            }
        }

        /// <summary>
        /// Receives a stored configuration string and hands it to MainForm's matching step only
        /// after a configuration-mode write has completed.
        /// </summary>
        private sealed class StoredConfigFileContext
        {
            internal MainForm mainForm;

            internal LorvatixDialogResultForm form;

            internal void HandleStoredConfig(string config)
            {
                // The config string is kept on a separate ConfigModeContext because the write
                // callback takes no arguments; that callback reads config and the parent's form
                // from there.
                ConfigModeContext context = new ConfigModeContext();
                context.parent = this;
                context.config = config;
                // WriteConfigurationMode is called with false and only a success callback, so the
                // stored configuration is processed only once that write reports success.
                ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(false, context.HandleConfigurationModeWritten);
            }

            internal void HandleReadFailed()
            {
                // Same F0277 message as the other read failures, but with no failure action passed
                // on.
                mainForm.ShowMessage(form, TranslationKeys.F0277);
            }

            /// <summary>
            /// Keeps the config string across the configuration-mode write, with parent supplying
            /// the main form and dialog.
            /// </summary>
            internal sealed class ConfigModeContext
            {
                internal StoredConfigFileContext parent;

                internal string config;

                internal void HandleConfigurationModeWritten()
                {
                    parent.mainForm.MatchingFile_Ics3_HandleStoredConfigFile(parent.form, config);
                }
            }
        }

        /// <summary>
        /// Holds the description of the currently matched file so candidate summaries can be
        /// compared against its item.
        /// </summary>
        private sealed class NewerConfigFileContext
        {
            internal FileDescription description;

            /// <summary>
            /// Accepts a summary only when it is not a backup, has a higher version than
            /// Program.FileHandler.MatchingConfigurationFile and its file exists, and then only
            /// when it describes the same item ID. With a matching version of 5, a summary at
            /// version 5 is rejected at once, while an existing non-backup one at 6 goes on to the
            /// item check.
            /// </summary>
            internal bool IsNewerVersionOfSameItem(ConfigurationFileSummary m)
            {
                if (m.Backup || m.Version <= Program.FileHandler.MatchingConfigurationFile.Version || !m.Path.FileExists())
                {
                    return false;
                }
                // A FileDescription is built from the path only after the existence check has
                // passed, so none is ever built for a missing file.
                return new FileDescription(m.Path).ItemId.Equals(description.ItemId);
            }
        }

        /// <summary>
        /// Ics4 configuration-information callbacks: success hands the data to MainForm's matching
        /// step, failure shows the F0277 message on the dialog.
        /// </summary>
        private sealed class Ics4ConfigurationInfoContext
        {
            internal MainForm mainForm;

            internal LorvatixDialogResultForm form;

            internal void HandleConfigurationInfo(Ics4ConfigurationInformation configInfo)
            {
                mainForm.MatchingFile_Ics4_HandleConfigurationInfo(form, configInfo);
            }

            internal void HandleReadFailed()
            {
                mainForm.ShowMessage(form, TranslationKeys.F0277);
            }
        }

        /// <summary>
        /// Same pattern for the Ics4 wheelchair type, passing chassis and seating types on
        /// unchanged.
        /// </summary>
        private sealed class Ics4WheelchairTypeContext
        {
            internal MainForm mainForm;

            internal LorvatixDialogResultForm form;

            internal void HandleWheelchairType(uint chassisType, uint seatingType)
            {
                mainForm.MatchingFile_Ics4_HandleWheelchairType(form, chassisType, seatingType);
            }

            internal void HandleReadFailed()
            {
                mainForm.ShowMessage(form, TranslationKeys.F0277);
            }
        }

        /// <summary>
        /// Drives master firmware programming: connect, write configuration mode true, read the
        /// wheelchair serial number, program, write configuration mode false, reset, write the
        /// serial numbers back and verify. file.Key is what ProgramMaster receives and is logged;
        /// file.Value is the number shown on success and compared by MatchesRevision.
        /// </summary>
        private sealed class MasterFirmwareContext
        {
            internal Generic<string> revision;

            internal KeyValuePair<string, int> file;

            internal MainForm mainForm;

            /// <summary>
            /// The int revision is formatted with ToString before the comparison, so a value of 12
            /// matches "12" but not "012" or " 12".
            /// </summary>
            internal bool MatchesRevision(KeyValuePair<string, int> f) => f.Value.ToString() == revision.Value;

            internal void Start()
            {
                // EnterConfigurationMode is the action handed to the connection call, with
                // HandleConnectionFailed receiving a message string instead.
                mainForm.ConnectToPortAndExecuteAction(HandleConnectionFailed, EnterConfigurationMode, true);
            }

            private void HandleConnectionFailed(string message)
            {
                // The message goes to the progress form and the field is then set to null, ending
                // this run's use of that form.
                mainForm.ShowMessage(mainForm._progressFormForProgramming, message);
                mainForm._progressFormForProgramming = null;
            }

            internal void EnterConfigurationMode()
            {
                ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(true, HandleConfigurationMode, HandleConfigurationModeFailed);
            }

            internal void HandleConfigurationMode(bool modeChanged)
            {
                mainForm.InvokeSetTextAndBackColor(mainForm._statusInfoControlFirmware.LabelValue, LorvatixColors.Yellow, 
                TranslationKeys.F0515);
                LogHandler.Log(file.Key);
                // The wheelchair serial number is read before ProgramMaster so it can be written
                // back after the reset that follows programming.
                ConnectionHandler.RnetCommunicationHandler.ReadWheelchairSerialNumber(HandleWheelchairSerialNumber, HandleSerialNumberFailed);
            }

            private void HandleConfigurationModeFailed()
            {
                mainForm.ShowMessage(mainForm._progressFormForProgramming, TranslationKeys.F0277);
                mainForm._progressFormForProgramming = null;
            }

            internal void HandleWheelchairSerialNumber(string wheelchairSerial)
            {
                // A ProgrammedContext keeps the serial string for the completion callbacks, which
                // take no arguments of their own.
                ProgrammedContext context = new ProgrammedContext();
                context.parent = this;
                context.wheelchairSerial = wheelchairSerial;
                ConnectionHandler.RnetCommunicationHandler.ProgramMaster(file.Key, context.HandleProgrammed, HandleProgrammingFailed);
            }

            private void HandleSerialNumberFailed()
            {
                // Reading the serial failed, so ProgramMaster has not been called; the label turns
                // red with F0362, F0277 is shown, the progress form reference is cleared and a
                // reset is followed by a verify.
                mainForm.InvokeSetTextAndBackColor(mainForm._statusInfoControlFirmware.LabelValue, LorvatixColors.Red, TranslationKeys.F0362);
                mainForm.ShowMessage(mainForm._progressFormForProgramming, TranslationKeys.F0277);
                mainForm._progressFormForProgramming = null;
                mainForm.Reset(false, true, VerifyAfterSerialNumberFailed);
            }

            private void HandleProgrammingFailed()
            {
                mainForm.InvokeSetTextAndBackColor(mainForm._statusInfoControlFirmware.LabelValue, LorvatixColors.Red, TranslationKeys.F0362);
                mainForm.ShowMessage(mainForm._progressFormForProgramming, TranslationKeys.F0277);
                mainForm._progressFormForProgramming = null;
                // After the reset the verify runs with its last argument false, whereas
                // VerifyAfterProgramming passes true.
                mainForm.Reset(false, true, VerifyAfterProgrammingFailed);
            }

            private void VerifyAfterProgrammingFailed()
            {
                mainForm.Verify_ButtonClick(true, false, null, null, true, false);
            }

            private void VerifyAfterSerialNumberFailed()
            {
                mainForm.Verify_ButtonClick(true, false, null, null, true, false);
            }

            /// <summary>
            /// Carries the serial number read before programming into the steps that finish the
            /// run.
            /// </summary>
            internal sealed class ProgrammedContext
            {
                internal MasterFirmwareContext parent;

                internal string wheelchairSerial;

                internal void HandleProgrammed()
                {
                    // On success the label shows file.Value, the revision just programmed, in
                    // green; configuration mode is then written false with
                    // HandleConfigurationModeLeft as its only callback.
                    parent.mainForm.InvokeSetTextAndBackColor(parent.mainForm._statusInfoControlFirmware.LabelValue, LorvatixColors.Green, parent.file.Value.ToString());
                    ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(false, HandleConfigurationModeLeft);
                }

                internal void HandleConfigurationModeLeft()
                {
                    LogHandler.Log("Programmed");
                    parent.mainForm.InvokeCloseAndDispose(parent.mainForm._progressFormForProgramming);
                    parent.mainForm._progressFormForProgramming = null;
                    // After the reset, the wheelchair serial number read earlier is written first
                    // and WheelchairSystem.Master.SerialNumber second, and only then does the
                    // verify start, with its last argument true.
                    parent.mainForm.Reset(false, true, () =>
                    {
                        ConnectionHandler.RnetCommunicationHandler.WriteWheelchairSerialNumber(wheelchairSerial, () =>
                        {
                            ConnectionHandler.RnetCommunicationHandler.WriteSerialNumber(WheelchairSystem.Master.SerialNumber, VerifyAfterProgramming);
                        });
                    });
                }

                /// <summary>
                /// Runs the same two writes and verify as the lambda in
                /// HandleConfigurationModeLeft, chained through RestoreSerialNumber, without a
                /// reset first.
                /// </summary>
                internal void RestoreWheelchairSerialNumber()
                {
                    ConnectionHandler.RnetCommunicationHandler.WriteWheelchairSerialNumber(wheelchairSerial, RestoreSerialNumber);
                }

                private void RestoreSerialNumber()
                {
                    ConnectionHandler.RnetCommunicationHandler.WriteSerialNumber(WheelchairSystem.Master.SerialNumber, VerifyAfterProgramming);
                }

                private void VerifyAfterProgramming()
                {
                    parent.mainForm.Verify_ButtonClick(true, false, null, null, true, true);
                }
            }
        }

        /// <summary>
        /// Programs a model-revision file on the master: connect, write configuration mode true,
        /// ProgramMaster, reset and verify. Unlike MasterFirmwareContext it reads and restores no
        /// serial numbers and makes no configuration-mode write after programming.
        /// </summary>
        private sealed class ModelRevisionContext
        {
            internal string file;

            internal MainForm mainForm;

            internal void Start()
            {
                // The lambda makes the same call as EnterConfigurationMode.
                mainForm.ConnectToPortAndExecuteAction(HandleConnectionFailed, () => ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(true, HandleConfigurationMode, HandleConfigurationModeFailed), true);
            }

            private void HandleConnectionFailed(string message)
            {
                mainForm.ShowMessage(mainForm._progressFormForProgramming, message);
                mainForm._progressFormForProgramming = null;
            }

            internal void EnterConfigurationMode()
            {
                ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(true, HandleConfigurationMode, HandleConfigurationModeFailed);
            }

            internal void HandleConfigurationMode(bool modeChanged)
            {
                mainForm.InvokeSetTextAndBackColor(mainForm._statusInfoControlModelRevision.LabelValue, LorvatixColors.Yellow,
                TranslationKeys.F0515);
                LogHandler.Log(file);
                ConnectionHandler.RnetCommunicationHandler.ProgramMaster(file, HandleProgrammed, HandleProgrammingFailed);
            }

            private void HandleConfigurationModeFailed()
            {
                mainForm.ShowMessage(mainForm._progressFormForProgramming, TranslationKeys.F0277);
                mainForm._progressFormForProgramming = null;
            }

            private void HandleProgrammed()
            {
                LogHandler.Log("Programmed");
                // The label shows the model revision of the loaded Ics3 configuration file, as
                // ProgramMaster's success callback returns no value.
                mainForm.InvokeSetTextAndBackColor(mainForm._statusInfoControlModelRevision.LabelValue, LorvatixColors.Green, Program.FileHandler.ConfigurationFileIcs3.Type.ModelRevision.ToString());
                mainForm.InvokeCloseAndDispose(mainForm._progressFormForProgramming);
                mainForm._progressFormForProgramming = null;
                // Success and failure both reset and then verify with the same arguments; success
                // closes the progress form, while failure shows F0277 on it.
                mainForm.Reset(false, true, VerifyAfterProgramming);
            }

            private void HandleProgrammingFailed()
            {
                mainForm.InvokeSetTextAndBackColor(mainForm._statusInfoControlModelRevision.LabelValue, LorvatixColors.Red, TranslationKeys.F0362);
                mainForm.ShowMessage(mainForm._progressFormForProgramming, TranslationKeys.F0277);
                mainForm._progressFormForProgramming = null;
                mainForm.Reset(false, true, VerifyAfterProgrammingFailed);
            }

            private void VerifyAfterProgramming()
            {
                mainForm.Verify_ButtonClick(true, false, null, null, true, false);
            }

            private void VerifyAfterProgrammingFailed()
            {
                mainForm.Verify_ButtonClick(true, false, null, null, true, false);
            }
        }

        /// <summary>
        /// UI-revision counterpart of ModelRevisionContext, updating _statusInfoControlUiRevision
        /// and showing the UiRevision of the loaded Ics3 file on success.
        /// </summary>
        private sealed class UiRevisionContext
        {
            internal string file;

            internal MainForm mainForm;

            internal void Start()
            {
                mainForm.ConnectToPortAndExecuteAction(HandleConnectionFailed, () => ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(true, HandleConfigurationMode, HandleConfigurationModeFailed), true);
            }

            private void HandleConnectionFailed(string message)
            {
                mainForm.ShowMessage(mainForm._progressFormForProgramming, message);
                mainForm._progressFormForProgramming = null;
            }

            internal void EnterConfigurationMode()
            {
                ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(true, HandleConfigurationMode, HandleConfigurationModeFailed);
            }

            internal void HandleConfigurationMode(bool modeChanged)
            {
                mainForm.InvokeSetTextAndBackColor(mainForm._statusInfoControlUiRevision.LabelValue, LorvatixColors.Yellow, TranslationKeys.F0515);
                LogHandler.Log(file);
                ConnectionHandler.RnetCommunicationHandler.ProgramMaster(file, HandleProgrammed, HandleProgrammingFailed);
            }

            private void HandleConfigurationModeFailed()
            {
                mainForm.ShowMessage(mainForm._progressFormForProgramming, TranslationKeys.F0277);
                mainForm._progressFormForProgramming = null;
            }

            private void HandleProgrammed()
            {
                LogHandler.Log("Programmed");
                // As in the model-revision flow, the green text comes from the loaded file rather
                // than from the programming call.
                mainForm.InvokeSetTextAndBackColor(mainForm._statusInfoControlUiRevision.LabelValue, LorvatixColors.Green, Program.FileHandler.ConfigurationFileIcs3.Type.UiRevision.ToString());
                mainForm.InvokeCloseAndDispose(mainForm._progressFormForProgramming);
                mainForm._progressFormForProgramming = null;
                mainForm.Reset(false, true, VerifyAfterProgramming);
            }

            private void HandleProgrammingFailed()
            {
                mainForm.InvokeSetTextAndBackColor(mainForm._statusInfoControlUiRevision.LabelValue, LorvatixColors.Red, TranslationKeys.F0362);
                mainForm.ShowMessage(mainForm._progressFormForProgramming, TranslationKeys.F0277);
                mainForm._progressFormForProgramming = null;
                mainForm.Reset(false, true, VerifyAfterProgrammingFailed);
            }

            private void VerifyAfterProgramming()
            {
                mainForm.Verify_ButtonClick(true, false, null, null, true, false);
            }

            private void VerifyAfterProgrammingFailed()
            {
                mainForm.Verify_ButtonClick(true, false, null, null, true, false);
            }
        }

        private sealed partial class NodeFirmwareContext
        {
            /// <summary>
            /// node supplies the current firmware revision used by ToRevisionOption and the node
            /// type id passed to ProgramNode.
            /// </summary>
            internal WheelchairNode node;

            internal Generic<string> revision;

            internal KeyValuePair<string, int> file;

            internal MainForm mainForm;

            /// <summary>
            /// systemId both picks the status cell in _statusTableNodes and, cast to SystemId,
            /// tells ProgramNode which system to program.
            /// </summary>
            internal int systemId;

            /// <summary>
            /// Builds a choice entry whose text is the revision number and whose flag is true when
            /// that revision is at least the node's current one: with the node at 7, a file at 5
            /// gives ("5", false) and one at 7 gives ("7", true).
            /// </summary>
            internal KeyValuePair<string, bool> ToRevisionOption(KeyValuePair<string, int> f) => new KeyValuePair<string, bool>(f.Value.ToString(), f.Value >= node.FunctionNode.FirmwareRevision);

            /// <summary>
            /// Same string comparison as MasterFirmwareContext.MatchesRevision, so 12 matches "12"
            /// but not "012".
            /// </summary>
            internal bool MatchesRevision(KeyValuePair<string, int> f) => f.Value.ToString() == revision.Value;

            internal void Start()
            {
                // Same connect-then-configuration-mode start as the other programming contexts,
                // with ale in the position where they pass their failure handler.
                mainForm.ConnectToPortAndExecuteAction(HandleConnectionFailed, () => ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(true, HandleConfigurationMode, ale), true);
            }

            private void HandleConnectionFailed(string message)
            {
                mainForm.ShowMessage(mainForm._progressFormForProgramming, message);
                mainForm._progressFormForProgramming = null;
            }

            internal void EnterConfigurationMode()
            {
                ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(true, HandleConfigurationMode, ale);
            }

            internal void HandleConfigurationMode(bool modeChanged)
            {
                // The node's status cell at indices 4 and systemId turns yellow with F0515 before
                // ProgramNode is called.
                mainForm.InvokeSetTextAndBackColor(mainForm._statusTableNodes[4, systemId], LorvatixColors.Yellow, TranslationKeys.F0515);
                LogHandler.Log(file.Key);
                // The int systemId is cast to the SystemId type that ProgramNode takes, and
                // file.Key, not the revision number, is what gets programmed.
                ConnectionHandler.RnetCommunicationHandler.ProgramNode(file.Key, (SystemId) systemId, node.NodeTypeId, alf, alg);
            }
        }
    }
}
