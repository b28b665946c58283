/*
 * Runs the rescue and sub-file flows of the main form, each as a chain of callbacks so no step
 * blocks the UI thread. A master rescue writes two firmware images to the serial port inside a
 * progress form and reports through RescueMasterMethods.RescueEvent. RescueMaster_EventAction
 * handles that event: it moves the progress bar, and at the end either shows an error or writes
 * back a stored serial number and config file, then runs the follow-up held in
 * _rescueMasterActionDone. ICS4 rescue hands progress to bootloader events, and node rescue resets
 * a node address before opening its firmware. Sub-file handling takes paths one at a time from a
 * shared list. For each path it enters configuration mode and checks the wheelchair serial number.
 * It then keeps the entries that match the chassis and seating type and checks each entry's
 * general, firmware and model requirements in turn. When the last path is done it leaves
 * configuration mode and reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Windows.Forms;
using MiriRio;

namespace WheelchairBuilder
{
    public partial class MainForm : LorvatixMainForm
    {
        #region Reset

        /// <summary>
        /// Closes a finished reset in this order: the progress animation is stopped first, then the
        /// form is closed and disposed, and only then does the caller's follow-up action run.
        /// </summary>
        private void Reset_Succeeded(LorvatixProgressForm form, Action actionAfterReset)
        {
            form.StopProgress();
            InvokeCloseAndDispose(form);
            actionAfterReset.Execute();
        }

        #endregion
        #region Rescue master

        /// <summary>
        /// Starts an ICS3 master rescue. It records the follow-up, makes sure an ICS3 link exists,
        /// asks for confirmation when requested, and then runs the two image writes once the
        /// progress form is on screen. The result arrives later through RescueMaster_EventAction.
        /// </summary>
        private void RescueMaster_Ics3_ButtonClick(bool confirmation)
        {
            LogHandler.Log("RescueMasterIcs3");

            // The follow-up is kept in a field rather than run here because the rescue ends
            // asynchronously in RescueMaster_EventAction. When the status tab is enabled, the
            // follow-up activates that tab and starts an update.
            _rescueMasterActionDone = () =>
                                             {
                                                 Start_ClearInfo();
                                                 Status_ClearInfo();
                                                 if (_tabButtonStatus.IsEnabled)
                                                 {
                                                     InvokeSetIsActive(_tabButtonStatus);
                                                     Update_ButtonClick(true, null, null);
                                                 }
                                             };

            // With no ICS3 link, the user is told to connect, the ports are closed and the
            // connectivity dialog is shown modally.
            if (!ConnectionHandler.ConnectedToIcs3)
            {
                ShowMessage(TranslationKeys.WHEELCHAIRBUILDER_MAINFORM_CONNECT_TO_ICS3);
                ClosePorts();
                InvokeShowDialog(new LorvatixConnectivityForm(this, true, false, true));
                // The link is checked again after the dialog returns. If there is still no ICS3
                // connection, the method logs, shows the no-wired-connection message and stops
                // before anything is written.
                if (!ConnectionHandler.ConnectedToIcs3)
                {
                    LogHandler.Log("Not connected to serial cable");
                    ShowMessage(TranslationKeys.CONNECTOR_MODELESSFORM_NO_WIRED_CONNECTIONS.Translate(), null);
                    return;
                }
            }

            // The question is asked only when confirmation is true. A false answer returns before
            // any handler is subscribed or form is created.
            if (confirmation && !ShowQuestion(new List<string>
                                                  {
                                                      TranslationKeys.WHEELCHAIRBUILDER_MAINFORM_RESCUE_ABORT.Translate(),
                                                      TranslationKeys.WHEELCHAIRBUILDER_MAINFORM_RESCUE_CONTINUE.Translate()
                                                  }))
            {
                return;
            }

            // The rescue's progress and end come through RescueMaster_EventAction, which ends this form.
            RescueMasterMethods.RescueEvent -= RescueMaster_EventAction;
            // Unsubscribing before subscribing leaves a single subscription even if an earlier
            // rescue left the handler attached, so one event is not handled twice.
            RescueMasterMethods.RescueEvent += RescueMaster_EventAction;
            // The form goes into _rescueMasterForm because the event handler updates its Total and
            // Progress and later closes it.
            var form = _rescueMasterForm = new LorvatixProgressForm(this, false, TranslationKeys.CONNECTOR_MODELESSFORM_PLEASE_WAIT.Translate(), false, TranslationKeys.BACKGROUNDWORKER_CANCELBUTTON);
            // The two writes are attempted independently. A failure in the first write is caught
            // and stored, and the second write still runs.
            ExecuteActionWhenFormIsShown(form, () =>
                                                   {
                                                       bool citWriteOk = false;
                                                       Exception citException = new Exception();
                                                       if (!citWriteOk)
                                                       {
                                                           try
                                                           {
                                                               // Writes the main rescue image through the port
                                                               // named in the port settings. An exception here only
                                                               // marks this write as failed.
                                                               RescueMasterMethods.RescueMaster(EnvironmentHandler.PortSettings.SerialPortName, Program.FileHandler.RescueMainCitrusSystemRescueIcs3Path);
                                                               citWriteOk = true;
                                                           }
                                                           catch (Exception ex)
                                                           {
                                                               citException = ex;
                                                               citWriteOk = false;
                                                           }
                                                       }

                                                       bool speedieWriteOk = false;
                                                       Exception speedieException = new Exception();
                                                       if (!speedieWriteOk)
                                                       {
                                                           try
                                                           {
                                                               // Writes the arm rescue image on the same port,
                                                               // whatever the outcome of the main image.
                                                               RescueMasterMethods.RescueArmMaster(EnvironmentHandler.PortSettings.SerialPortName, Program.FileHandler.RescueMainCitrusSystemArmRescueIcs3Path);
                                                               speedieWriteOk = true;
                                                           }
                                                           catch (Exception ex)
                                                           {
                                                               speedieException = ex;
                                                               speedieWriteOk = false;
                                                           }
                                                       }


                                                       // One successful write is enough to finish without
                                                       // error. For example, if the main write throws and
                                                       // the arm write succeeds, the event is raised with
                                                       // done true and error false. The event reports an
                                                       // error, and both messages are logged, only when
                                                       // both writes threw.
                                                       if (citWriteOk || speedieWriteOk)
                                                       {
                                                           RescueMasterMethods.TriggerRescueEvent(0, 0, true, false);
                                                       }
                                                       else
                                                       {
                                                           LogHandler.Log(citException.Message);
                                                           LogHandler.Log(speedieException.Message);
                                                           RescueMasterMethods.TriggerRescueEvent(0, 0, true, true);
                                                       }
                                                   });
        }
        /// <summary>
        /// Saves the wheelchair serial, master serial and stored config file in fields so
        /// RescueMaster_EventAction can write them back once the rescue finishes. It then replaces
        /// the current progress form with a new one and writes the two Speedie images.
        /// _rescueMasterActionDone is not set here, so it keeps the value set by the caller's flow.
        /// </summary>
        private void RescueMaster_HandleSerialNumberAndStoredConfigFile(LorvatixProgressForm form, string wheelchairSerial, int masterSerial, string configFile)
        {
            _rescueWheelchairSerial = wheelchairSerial;
            _rescueMasterSerial = masterSerial;
            _rescueMasterStoredConfigFile = configFile;

            // The old form's progress is stopped and zeroed, and the ports are closed, before that
            // form is disposed and replaced.
            form.StopProgress();
            form.Progress = 0;
            ClosePorts();
            InvokeCloseAndDispose(form);

            // Same single-subscription pattern as the ICS3 path. The handler unsubscribes itself
            // when the rescue reports done.
            RescueMasterMethods.RescueEvent -= RescueMaster_EventAction;
            RescueMasterMethods.RescueEvent += RescueMaster_EventAction;

            // Reassigning the field points later progress events at this new form instead of the
            // disposed one.
            _rescueMasterForm = new LorvatixProgressForm(this, false, TranslationKeys.WHEELCHAIRBUILDER_MAINFORM_RESCUEMASTER_RESXCE_PROGRESS, false, TranslationKeys.BACKGROUNDWORKER_CANCELBUTTON);

            ExecuteActionWhenFormIsShown(_rescueMasterForm, () =>
                                                    {
                                                        bool midrangeWriteOk = false;
                                                        Exception midrangeException = new Exception();
                                                        if (!midrangeWriteOk)
                                                        {
                                                            try
                                                            {
                                                                // Same independent-attempt pattern as the ICS3
                                                                // rescue. A thrown exception is stored so it can be
                                                                // logged if the arm write also fails.
                                                                RescueMasterMethods.RescueMaster(EnvironmentHandler.PortSettings.SerialPortName, Program.FileHandler.RescueMainSpeedieIcs3Path);
                                                                midrangeWriteOk = true;
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                midrangeException = ex;
                                                                midrangeWriteOk = false;
                                                            }
                                                        }

                                                        bool speedieWriteOk = false;
                                                        Exception speedieException = new Exception();
                                                        if (!speedieWriteOk)
                                                        {
                                                            try
                                                            {
                                                                RescueMasterMethods.RescueArmMaster(EnvironmentHandler.PortSettings.SerialPortName, Program.FileHandler.RescueMainSpeedieIcs3ArmPath);
                                                                speedieWriteOk = true;
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                speedieException = ex;
                                                                speedieWriteOk = false;
                                                            }
                                                        }


                                                        // As in the ICS3 path, either write succeeding
                                                        // counts as success. Only a double failure logs both
                                                        // messages and raises the event with error true.
                                                        if (midrangeWriteOk || speedieWriteOk)
                                                        {
                                                            RescueMasterMethods.TriggerRescueEvent(0, 0, true, false);
                                                        }
                                                        else
                                                        {
                                                            LogHandler.Log(midrangeException.Message);
                                                            LogHandler.Log(speedieException.Message);
                                                            RescueMasterMethods.TriggerRescueEvent(0, 0, true, true);
                                                        }
                                                    });

        }

        /// <summary>
        /// Handles rescue events. While done is false it only moves the progress bar. On done it
        /// unsubscribes, then shows an error, or finishes directly, or first writes the saved
        /// serials and config file back over the connection.
        /// </summary>
        private void RescueMaster_EventAction(int progress, int total, bool done, bool error)
        {
            if (!done)
            {
                // Progress events that arrive before the form exists or is initialized are
                // dropped, not queued.
                if (_rescueMasterForm != null && _rescueMasterForm.Initialized)
                {
                    // A total of 0 leaves the previous Total in place. For example, events (5, 0)
                    // then (6, 0) only move Progress against the total set earlier.
                    if (total > 0)
                    {
                        _rescueMasterForm.Total = total;
                    }

                    _rescueMasterForm.Progress = progress;
                }
            }
            else
            {
                // Unsubscribing at the end pairs with the -=/+= in the starters, so events raised
                // later by other operations do not reach this handler.
                RescueMasterMethods.RescueEvent -= RescueMaster_EventAction;
                if (error)
                {
                    LogHandler.Log("Error");
                    // The form reference is passed to ShowMessage, together with the follow-up,
                    // before the field is cleared.
                    ShowMessage(_rescueMasterForm, TranslationKeys.WHEELCHAIRBUILDER_MAINFORM_RESCUE_ERROR, _rescueMasterActionDone);
                    _rescueMasterForm = null;
                }
                else
                {
                    LogHandler.Log("Done");
                    // With no positive master serial stored, there is nothing to write back, so
                    // the form is closed and the follow-up runs at once.
                    if (_rescueMasterSerial <= 0)
                    {
                        InvokeCloseAndDispose(_rescueMasterForm);
                        _rescueMasterForm = null;
                        _rescueMasterActionDone.Execute();
                    }
                    else
                    {
                        // The failure path ignores its message and ends exactly like a success, so
                        // the follow-up runs even when the port cannot be opened.
                        Action<string> resetFailed = message =>
                                                        {
                                                            InvokeCloseAndDispose(_rescueMasterForm);
                                                            _rescueMasterForm = null;
                                                            _rescueMasterActionDone.Execute();
                                                        };

                        // Writes in a fixed sequence, each step inside the previous step's
                        // callback: wheelchair serial, then master serial, then the config file if
                        // one is stored. The master serial is positive here, so the uint cast
                        // keeps its value, for example 4711 becomes 4711u. An empty config file
                        // skips its write, and both branches finish by closing the form, clearing
                        // the field and running the follow-up.
                        Action writtenOk = () =>
                                                         {
                                                             ConnectionHandler.RnetCommunicationHandler.WriteWheelchairSerialNumber(_rescueWheelchairSerial, () => ConnectionHandler.RnetCommunicationHandler.WriteSerialNumber((uint) _rescueMasterSerial, () =>
                                                                     {
                                                                         if (_rescueMasterStoredConfigFile.IsNotNullOrEmpty())
                                                                         {
                                                                             ConnectionHandler.RnetCommunicationHandler.WriteStoredConfigFile(_rescueMasterStoredConfigFile, () =>
                                                                                     {
                                                                                         InvokeCloseAndDispose(_rescueMasterForm);
                                                                                         _rescueMasterForm = null;
                                                                                         _rescueMasterActionDone.Execute();
                                                                                     });
                                                                         }
                                                                         else
                                                                         {
                                                                             InvokeCloseAndDispose(_rescueMasterForm);
                                                                             _rescueMasterForm = null;
                                                                             _rescueMasterActionDone.Execute();
                                                                         }
                                                                     }));
                                                         };

                        // The write chain is handed over as the success action and resetFailed as
                        // the failure action.
                        ConnectToPortAndExecuteAction(resetFailed, writtenOk, true);
                    }
                }
            }
        }

        /// <summary>
        /// Starts an ICS4 master rescue with the same follow-up, connection check and confirmation
        /// as the ICS3 path. After that, the work goes through the bootloader handler and a master
        /// module reset instead of RescueMasterMethods, and progress is shown on _ics4UpdateForm.
        /// </summary>
        private void RescueMaster_Ics4_ButtonClick(bool confirmation)
        {
            LogHandler.Log("RescueMasterIcs4");

            _rescueMasterActionDone = () =>
                                             {
                                                 Start_ClearInfo();
                                                 Status_ClearInfo();
                                                 if (_tabButtonStatus.IsEnabled)
                                                 {
                                                     InvokeSetIsActive(_tabButtonStatus);
                                                     Update_ButtonClick(true, null, null);
                                                 }
                                             };

            if (!ConnectionHandler.ConnectedToIcs4)
            {
                ShowMessage(TranslationKeys.WHEELCHAIRBUILDER_MAINFORM_CONNECT_TO_ICS4);
                ClosePorts();
                InvokeShowDialog(new LorvatixConnectivityForm(this, true, false, true));
                if (!ConnectionHandler.ConnectedToIcs4)
                {
                    LogHandler.Log("Not connected to serial cable");
                    ShowMessage(TranslationKeys.CONNECTOR_MODELESSFORM_NO_WIRED_CONNECTIONS.Translate(), null);
                    return;
                }
            }

            if (confirmation && !ShowQuestion(new List<string>
                                                  {
                                                      TranslationKeys.WHEELCHAIRBUILDER_MAINFORM_RESCUE_ABORT.Translate(),
                                                      TranslationKeys.WHEELCHAIRBUILDER_MAINFORM_RESCUE_CONTINUE.Translate()
                                                  }))
            {
                return;
            }

            _ics4UpdateForm = new LorvatixProgressForm(this, false, TranslationKeys.CONNECTOR_MODELESSFORM_PLEASE_WAIT, false, TranslationKeys.BACKGROUNDWORKER_CANCELBUTTON);

            ExecuteActionWhenFormIsShown(_ics4UpdateForm, () =>
                                                         {
                                                             // Total is fixed before the bootloader is opened, so
                                                             // the form has a scale before any programming event
                                                             // can arrive.
                                                             _ics4UpdateForm.Total = 200;

                                                             // Both rescue program file paths are stored in
                                                             // fields before the bootloader is opened and the
                                                             // module is reset.
                                                             _ics4SelectedProgramFile1 = Program.FileHandler.RescueMainCitrusSystemRescueIcs4Path;
                                                             _ics4SelectedProgramFile2 = Program.FileHandler.RescueS200CitrusSystemRescueIcs4Path;

                                                             // Single-subscription pattern for both bootloader
                                                             // events, so repeated rescues do not stack handlers.
                                                             BootloaderHandler.AutoBaudrateEvent -= BootloaderHandler_AutoBaudrateEvent;
                                                             BootloaderHandler.AutoBaudrateEvent += BootloaderHandler_AutoBaudrateEvent;
                                                             BootloaderHandler.ProgrammingEvent -= BootloaderHandler_ProgrammingEvent;
                                                             BootloaderHandler.ProgrammingEvent += BootloaderHandler_ProgrammingEvent;
                                                             BootloaderHandler.Open();

                                                             // The attempt counter is set to 3 before the reset
                                                             // is requested, which is the last step of this
                                                             // action.
                                                             _bootloaderAttempts = 3;

                                                             FtdiHandler.Ics4MasterModuleHandler.Reset(true, true);
                                                         });
        }

        /// <summary>
        /// Rescues one node. Value1 selects the node type and Value2 is the text shown in messages.
        /// The method checks the connection, resolves a firmware file, asks for confirmation, then
        /// opens the port and resets the node's address before the firmware is handled.
        /// </summary>
        private void RescueNode_ButtonClick(DialogResults.Generic<uint, string> input)
        {
            LogHandler.Log("RescueNode {0}", input.Value2);

            // The previous node form reference is cleared at entry, so early returns leave no
            // stale form behind.
            _rescueNodeForm = null;

            if (!VerifyConnection())
            {
                return;
            }

            // The default firmware file name comes from the global node type settings for the
            // selected type id.
            string fileName = EnvironmentHandler.GlobalSettings.GetNodeType(input.Value1).DefaultFirmwareFileName;

            KeyValuePair<string, List<byte>> file;
            // The extra argument is used only for type 2 whose text ends in "prior 2012". For
            // example, type 2 with that suffix takes the first branch, while type 2 with other
            // text, or type 3 with the suffix, takes the default branch.
            if (input.Value1 == 2 && input.Value2.EndsWith("prior 2012"))
            {
                file = GetFirmwarePath(fileName, 5448); // 1,48 ICS 3 keypad
            }
            else
            {
                file = GetFirmwarePath(fileName);
            }

            // An empty path ends the rescue before any confirmation is shown or the port is
            // touched.
            if (file.Key.IsNullOrEmpty())
            {
                LogHandler.Log("Firmware not found");
                ShowMessage(TranslationKeys.COMMON_FILE_NOT_FOUND.Translate());
                return;
            }

            LogHandler.Log(file.Key);

            // Three lines are shown, two of them carrying the node text. Declining returns with
            // _rescueNodeForm still null.
            if (!ShowConfirmation(new List<string>
                                      {
                                          TranslationKeys.WHEELCHAIRBUILDER_MAINFORM_RESCUE_ABOUT_TO_RESCUE.Translate(input.Value2),
                                          TranslationKeys.WHEELCHAIRBUILDER_MAINFORM_RESCUE_ENSURE1.Translate(),
                                          TranslationKeys.WHEELCHAIRBUILDER_MAINFORM_RESCUE_ENSURE2.Translate(input.Value2)
                                      }))
            {
                return;
            }

            // The progress form's caption includes the node text. The form is kept in a field so
            // the later callbacks can report to it.
            _rescueNodeForm = new LorvatixProgressForm(this, false, TranslationKeys.WHEELCHAIRBUILDER_MAINFORM_RESCUE_PROGRESS.Translate(input.Value2), false, TranslationKeys.BACKGROUNDWORKER_CANCELBUTTON);

            // The port is opened and the node address reset first. Only after its callback is the
            // reset count set and the firmware file chosen.
            ExecuteActionWhenFormIsShown(_rescueNodeForm, () => ConnectToPortAndExecuteAction(message => ShowMessage(_rescueNodeForm, message), () => ConnectionHandler.RnetCommunicationHandler.ResetNodeAddress((byte) input.Value1, () =>
                                                                                                     {
                                                                                                         // We'll try to reset the node a total of x times to ensure that the address is reset,
                                                                                                         // because of unstable power
                                                                                                         _rescueNodeResets = 3 + 1; // Add 1 for opening the file

                                                                                                         // The file and type id are stored in fields because
                                                                                                         // the reset and open steps run in later callbacks,
                                                                                                         // after this method has returned.
                                                                                                         _rescueNodeFile = file;
                                                                                                         _rescueNodeTypeId = input.Value1;
                                                                                                         if (_rescueNodeFile.Key.IsNullOrEmpty())
                                                                                                         {
                                                                                                             // Operate with no file (factory bootloader)
                                                                                                             RescueNode_Reset(null);
                                                                                                         }
                                                                                                         else if (_rescueNodeFile.Key.EndsWith(".ics4node", StringComparison.InvariantCultureIgnoreCase))
                                                                                                         {
                                                                                                             // Handle the program file as a bundle of node program files
                                                                                                             Open(_rescueNodeFile.Key, RescueNode_HandleIcs4Node);
                                                                                                         }
                                                                                                         else
                                                                                                         {
                                                                                                             // Open the program file
                                                                                                             RescueNode_Reset(_rescueNodeFile.Key);
                                                                                                         }
                                                                                                     })));
        }

        #endregion
        #region Sub file

        /// <summary>
        /// Entry point for applying sub files. Live-value reading must be stopped first. If no
        /// files are passed, a file dialog supplies them. The chosen files are then processed one
        /// after another by SubFile_HandleSubFile in name order.
        /// </summary>
        private void SubFile_ButtonClick(List<string> files, Action<bool, bool> actionSucceeded = null, Action actionFailed = null)
        {
            LogHandler.LogNewSection("OpenSubFile");

            // If the user does not agree to stop reading live values, the flow ends through
            // actionFailed.
            if (!AskForReadLiveValuesStop())
            {
                actionFailed.Execute();
                return;
            }

            if (files.IsNullOrEmpty())
            {
                // The filter is built as description|pattern pairs. On development PCs it also
                // offers ICS4 sub files, and otherwise it offers ICS3 only. The last argument
                // picks the second filter when connected to ICS4 and the first one otherwise.
                files = OpenFileDialog(TranslationKeys.WHEELCHAIRBUILDER_MAINFORM_SELECT_SUB_FILE, Program.PublicSettings.ChairsFolder, EnvironmentHandler.RunningOnDevelopmentPc || EnvironmentHandler.RunningOnCoDevelopmentPc ? string.Format("{0}|{1}|{2}|{3}", TranslationKeys.CONFIGURATION_FILE_ICS3.Translate(), Filters.Ics3Sub, TranslationKeys.CONFIGURATION_FILE_ICS4.Translate(), Filters.Ics4Sub) : string.Format("{0}|{1}", TranslationKeys.CONFIGURATION_FILE_ICS3.Translate(), Filters.Ics3Sub), true, ConnectionHandler.ConnectedToIcs4 ? 2 : 1);
            }

            if (files.IsNotNullOrEmpty())
            {
                // OrderBy(...).ToList() builds a new list, so removals during processing do not
                // touch the caller's list. For example, ["b.sub", "a.sub"] is processed as a.sub,
                // then b.sub.
                SubFile_HandleSubFile(actionSucceeded, actionFailed, files.OrderBy(f => f.FileGetName(true)).ToList(), false);
            }
            else
            {
                // A cancelled or empty dialog ends the flow through actionFailed.
                actionFailed.Execute();
            }
        }

        /// <summary>
        /// Handles the first path of the shared list. It removes that path and shows a verifying
        /// form named after the file. It then opens the port, switches to configuration mode and
        /// reads the wheelchair serial. Read failures show a message and run actionFailed. The
        /// remaining paths are handled later by SubFile_Ics3_HandleNextSubFileEntry, which calls
        /// back into this method.
        /// </summary>
        private void SubFile_HandleSubFile(Action<bool, bool> actionSucceeded, Action actionFailed, List<string> paths, bool anythingWritten)
        {
            // An empty list returns without calling either actionSucceeded or actionFailed.
            if (paths.IsNullOrEmpty()) return;

            string path = paths[0];
            // Removing the path here is what moves the queue forward. The same list object is
            // passed down and checked again after the file's entries are done.
            paths.RemoveAt(0);

            LogHandler.Log(path);

            LorvatixDialogResultForm form = new LorvatixDialogResultForm(this, false, new List<string>
                                                                                      {
                                                                                          TranslationKeys.WHEELCHAIRBUILDER_MAINFORM_VERIFYING.Translate(),
                                                                                          path.FileGetName(false)
                                                                                      }, TranslationKeys.COMMON_ICON_WORK, TranslationKeys.COMMON_ICON_WORK);

            // Callback chain: port connection, then configuration mode on, then serial number
            // read, then serial handling. A failed port connection shows its message over this
            // form and runs actionFailed.
            ExecuteActionWhenFormIsShown(form, () => ConnectToPortAndExecuteAction(message => ShowMessage(form, message, actionFailed), () => ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(true, modeChanged => ConnectionHandler.RnetCommunicationHandler.ReadWheelchairSerialNumber(serial => SubFile_HandleWheelchairSerialNumber(form, actionSucceeded, actionFailed, paths, path, anythingWritten, serial), () => ShowMessage(form, TranslationKeys.COMMON_RNET_READ_ERROR, actionFailed)), () => ShowMessage(form, TranslationKeys.COMMON_RNET_READ_ERROR, actionFailed)), true));
        }

        /// <summary>
        /// Decides how the sub file continues based on the wheelchair serial. A valid serial
        /// continues at once. An invalid one is replaced by Program.ProvidedSerialNumber when that
        /// is positive, and otherwise the user is asked for a value.
        /// </summary>
        private void SubFile_HandleWheelchairSerialNumber(LorvatixDialogResultForm form, Action<bool, bool> actionSucceeded, Action actionFailed, List<string> paths, string path, bool anythingWritten, string serialNumber)
        {
            long serialNumberLong;
            // A failed parse leaves the value at 0, which counts as invalid. For example, "ABC"
            // gives 0 and is invalid, while "12345" is valid only if IsValidSerialNumber accepts
            // it.
            long.TryParse(serialNumber, out serialNumberLong);
            bool validSerial = serialNumberLong > 0 && EnvironmentHandler.GlobalSettings.IsValidSerialNumber(serialNumberLong);
            // The serial label shows the raw text read from the chair, in green when valid and red
            // otherwise.
            InvokeSetTextBackColorAndIsEnabled(_startInfoControlWheelchairSerialNumber.LabelValue, validSerial ? LorvatixColors.Green : LorvatixColors.Red, true, serialNumber);
            if (validSerial)
            {
                SubFile_HandleWheelchairSerialNumber_Continue(form, actionSucceeded, actionFailed, paths, path, anythingWritten);
            }
            else
            {
                if (Program.ProvidedSerialNumber > 0)
                {
                    // The provided number is written to the chair, and only in its success
                    // callback does the label turn green and processing continue. No failure
                    // callback is passed.
                    ConnectionHandler.RnetCommunicationHandler.WriteWheelchairSerialNumber(Program.ProvidedSerialNumber.ToString(), () =>
                                                                           {
                                                                               InvokeSetTextAndBackColor(_startInfoControlWheelchairSerialNumber.LabelValue,
                                                                                                         LorvatixColors.Green,
                                                                                                         Program.ProvidedSerialNumber.ToString());
                                                                               SubFile_HandleWheelchairSerialNumber_Continue(form, actionSucceeded, actionFailed,
                                                                                                                             paths, path, anythingWritten);
                                                                           });
                }
                else
                {
                    // The input box starts with the parsed number when it is positive, and empty
                    // otherwise.
                    InputForm inputForm = new InputForm(this,
                                                        new DialogResults.Generic<string>(
                                                            serialNumberLong > 0 ? serialNumberLong.ToString() : string.Empty),
                                                        TranslationKeys.WHEELCHAIRBUILDER_MAINFORM_INVALID_WHEELCHAIR_SERIAL_NUMBER,
                                                        TranslationKeys.WHEELCHAIRBUILDER_MAINFORM_ASK_FOR_VALID_WHEELCHAIR_SERIAL_NUMBER,
                                                        eraseButton: false);
                    var result = InvokeShowDialog(inputForm);

                    if (result == DialogResult.OK)
                    {
                        // The entered text is parsed the same way as the read value, so an
                        // unparsable entry becomes 0 and shows red.
                        long newValue = 0;
                        long.TryParse(inputForm.Value0LabelText, out newValue);

                        validSerial = newValue > 0 && EnvironmentHandler.GlobalSettings.IsValidSerialNumber(newValue);
                        InvokeSetTextAndBackColor(_startInfoControlWheelchairSerialNumber.LabelValue, validSerial ? LorvatixColors.Green : LorvatixColors.Red, newValue.ToString());
                    }

                    // Processing continues after the dialog whatever its result, including when
                    // the user cancels.
                    SubFile_HandleWheelchairSerialNumber_Continue(form, actionSucceeded, actionFailed, paths, path, anythingWritten);
                }
            }
        }

        /// <summary>
        /// Turns QuickWrite off before any entry is applied. It then routes by extension: only
        /// names ending in ".ics4sub", compared without regard to case (for example
        /// "Chair.ICS4SUB"), go to the ICS4 path, and every other name goes to the ICS3 path.
        /// </summary>
        private void SubFile_HandleWheelchairSerialNumber_Continue(LorvatixDialogResultForm form, Action<bool, bool> actionSucceeded, Action actionFailed, List<string> paths, string path, bool anythingWritten)
        {
            WheelchairSystem.QuickWrite = false;

            if (path.EndsWith(".ics4sub", StringComparison.InvariantCultureIgnoreCase))
            {
                SubFile_Ics4_HandleWheelchairSerialNumber_Continue(form, actionSucceeded, actionFailed, paths, path, anythingWritten);
            }
            else
            {
                SubFile_Ics3_HandleWheelchairSerialNumber_Continue(form, actionSucceeded, actionFailed, paths, path, anythingWritten);
            }
        }

        /// <summary>
        /// Parses the ICS3 sub file, resets the per-file counters, and starts the check against the
        /// chair's chassis and seating type.
        /// </summary>
        private void SubFile_Ics3_HandleWheelchairSerialNumber_Continue(LorvatixDialogResultForm form, Action<bool, bool> actionSucceeded, Action actionFailed, List<string> paths, string path, bool anythingWritten)
        {
            SubFileIcs3 subFile;
            try
            {
                subFile = new SubFileIcs3(path);
            }
            catch (FileException ex)
            {
                LogHandler.Log(string.Format("SubFile exception in {0}:\r\n{1}", path, ex.Message));
                // The e-mail subject is built from the application name, version, machine name and
                // user name, followed by a fixed label.
                EmailHandler.SendEmail(string.Format("{0}\r\n{1}", path, ex.Message), string.Format("{0} {1} {2} ({3}) - {4}", EnvironmentHandler.ApplicationName, EnvironmentHandler.ApplicationVersion, Environment.MachineName, Environment.UserName, "SubFile exception"));
                ShowMessage(form, TranslationKeys.WHEELCHAIRBUILDER_MAINFORM_UNEXPECTED_ERROR.Translate(), ex.Message, string.Empty, TranslationKeys.EMAIL_HAS_BEEN_SENT_TO_LORVATIX.Translate());
                return;
            }

            // The entries meant for this chair's chassis and seat are gathered here; the recursion
            // below removes items from this list.
            List<SubFileEntry> subFileEntries = new List<SubFileEntry>();
            // Both fields are reset for each file. The not-meant-for-this-system flag reported at
            // the end therefore reflects the last file processed.
            _entriesHandled = 0;
            _anyNotMeantForThisSystem = false;

            SubFile_Ics3_HandleChassisType(form, actionSucceeded, actionFailed, subFile, subFileEntries, paths, anythingWritten);
        }

        /// <summary>
        /// 999 in an entry acts as a wildcard for chassis or seating type, as does a type the entry
        /// does not name (0). An entry is added only when both fields match. Entries keep their
        /// sub-file order.
        /// </summary>
        private void SubFile_Ics3_HandleChassisType(LorvatixDialogResultForm form, Action<bool, bool> actionSucceeded, Action actionFailed, SubFileIcs3 subFile, List<SubFileEntry> subFileEntries, List<string> paths, bool anythingWritten)
        {
            // Reads the chassis type, then the seating type inside its callback. A failure in
            // either read shows the verify-failed message and runs actionFailed. For example, with
            // chassis 12 and seating 3, entries (999, 3) and (0, 0) are kept, while (12, 5) is
            // dropped.
            ConnectionHandler.RnetCommunicationHandler.ReadChassisType(chassisType => ConnectionHandler.RnetCommunicationHandler.ReadSeatingType(seatingType =>
            {
                foreach (var entry in subFile.Entries)
                {
                    var ct = entry.ChassisType;
                    var at = entry.SeatingType;
                    if (ct == 999 || ct == 0 || ct == chassisType)
                    {
                        if (at == 999 || at == 0 || at == seatingType)
                        {
                            subFileEntries.Add(entry);
                        }
                    }
                }

                // Entry processing starts only after both reads have succeeded and the list is
                // filled.
                SubFile_Ics3_HandleNextSubFileEntry(form, actionSucceeded, actionFailed, subFileEntries, paths, anythingWritten);
            }, () => {
                ShowMessage(form, TranslationKeys.VERIFY_FAILED_TRY_AGAIN, actionFailed);
            }), () => {
                ShowMessage(form, TranslationKeys.VERIFY_FAILED_TRY_AGAIN, actionFailed);
            });
        }

        /// <summary>
        /// Takes the next matching entry and starts its requirement checks. When no entries remain,
        /// it moves to the next path or, after the last one, leaves configuration mode and reports.
        /// </summary>
        private void SubFile_Ics3_HandleNextSubFileEntry(LorvatixDialogResultForm form, Action<bool, bool> actionSucceeded, Action actionFailed, List<SubFileEntry> entries, List<string> paths, bool anythingWritten)
        {
            if (entries.Count > 0)
            {
                SubFileEntry entry = entries[0];
                entries.RemoveAt(0);

                List<List<KeyValuePair<string, string>>> generalRequirements = new List<List<KeyValuePair<string, string>>>();
                // The general requirements are copied into a new list because the checks remove
                // items from the front, and the entry's own list must stay intact.
                generalRequirements.AddRange(entry.GeneralRequirements);

                SubFile_Ics3_HandleNextGeneralRequirement(form, actionSucceeded, actionFailed, entries, entry, generalRequirements, paths, anythingWritten);
            }
            else
            {
                // With no entries handled, the file is flagged as not meant for this system.
                // Otherwise the status info is cleared.
                if (_entriesHandled > 0)
                {
                    Status_ClearInfo();
                }
                else
                {
                    _anyNotMeantForThisSystem = true;
                }

                // With more paths left, this form is closed and the next file starts its own chain
                // without leaving configuration mode. The next file switches configuration mode on
                // again.
                if (paths.Count > 0)
                {
                    InvokeCloseAndDispose(form);
                    SubFile_HandleSubFile(actionSucceeded, actionFailed, paths, anythingWritten);
                }
                else
                {
                    // Configuration mode is left only once the last file is done. The form is
                    // closed inside that write's callback.
                    ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(false, () =>
                                                               {
                                                                   InvokeCloseAndDispose(form);

                                                                   if (actionSucceeded != null)
                                                                   {
                                                                       // actionSucceeded receives whether anything was
                                                                       // written and whether the last file had no matching
                                                                       // entries.
                                                                       actionSucceeded.Execute(anythingWritten, _anyNotMeantForThisSystem);
                                                                   }
                                                                   else
                                                                   {
                                                                       // Without a success callback, the master is reset
                                                                       // instead.
                                                                       ConnectionHandler.RnetCommunicationHandler.ResetMaster();
                                                                   }
                                                               });
                }
            }
        }

        /// <summary>
        /// Checks an entry's general requirements one at a time, each through an asynchronous
        /// setting read. A pass moves to the next requirement, and the first failure drops the
        /// whole entry and moves on to the next entry. Once the list is empty, the firmware
        /// requirements follow.
        /// </summary>
        private void SubFile_Ics3_HandleNextGeneralRequirement(LorvatixDialogResultForm form, Action<bool, bool> actionSucceeded, Action actionFailed, List<SubFileEntry> entries, SubFileEntry entry, List<List<KeyValuePair<string, string>>> generalRequirements, List<string> paths, bool anythingWritten)
        {
            if (generalRequirements.Count > 0)
            {
                List<KeyValuePair<string, string>> req0 = generalRequirements[0];
                generalRequirements.RemoveAt(0);

                uint valueRead = 0;
                SubFileEntryRequirement req = new SubFileEntryRequirement(req0);
                // An Id of 0 or less cannot be read. The flow stops with an unexpected-error
                // message and actionFailed instead of skipping the requirement.
                if (req.Id > 0)
                {
                    // The setting is read by id at X and Y, both narrowed to bytes. A read error
                    // shows a message and runs actionFailed, which ends the whole run.
                    ConnectionHandler.RnetCommunicationHandler.ReadSettingInt((SettingId)req.Id, (byte)req.X, (byte)req.Y, readValue =>
                                                                     {
                                                                         valueRead = readValue;
                                                                         // The raw value is converted with the requirement's
                                                                         // bitmask, sign flag and scale before the
                                                                         // comparison, so the check works on the decoded
                                                                         // value, not the raw one.
                                                                         bool pass = SubFile_Ics3_VerifyValue(req,
                                                                                                              ConfigurationFileEntry.CalculateValue(
                                                                                                                  valueRead,
                                                                                                                  (uint)
                                                                                                                  req.
                                                                                                                      Bitmask,
                                                                                                                  req.
                                                                                                                      Signed,
                                                                                                                  req.
                                                                                                                      Scale));
                                                                         if (pass)
                                                                         {
                                                                             SubFile_Ics3_HandleNextGeneralRequirement
                                                                                 (form, actionSucceeded, actionFailed,
                                                                                  entries,
                                                                                  entry, generalRequirements, paths,
                                                                                  anythingWritten);
                                                                         }
                                                                         else
                                                                         {
                                                                             // A failing requirement skips the rest of this
                                                                             // entry's checks, and the entry's settings are not
                                                                             // used here.
                                                                             SubFile_Ics3_HandleNextSubFileEntry
                                                                                 (form, actionSucceeded, actionFailed,
                                                                                  entries,
                                                                                  paths, anythingWritten);
                                                                         }
                                                                     },
                                                                          () => ShowMessage(form,
                                                                                            TranslationKeys.COMMON_RNET_READ_ERROR,
                                                                                            actionFailed));
                }
                else
                {
                    LogHandler.Log("The sub file contains a requirement with invalid ID");
                    ShowMessage(form, TranslationKeys.WHEELCHAIRBUILDER_MAINFORM_UNEXPECTED_ERROR,
                                actionFailed);
                }
            }
            else
            {
                // Verify firmware requirements
                List<List<KeyValuePair<string, string>>> firmwareRequirements = new List<List<KeyValuePair<string, string>>>();
                // The firmware requirements are copied for the same reason as the general ones:
                // the checks below consume the list from the front.
                firmwareRequirements.AddRange(entry.FirmwareRequirements);

                // The firmware revision is read only when there is something to check. With none,
                // a 0 is passed and the empty list leads straight to the model checks.
                if (firmwareRequirements.Count > 0)
                {
                    ConnectionHandler.RnetCommunicationHandler.ReadFirmwareRevision(firmware => SubFile_Ics3_HandleNextFirmwareRequirement(form, actionSucceeded,
                                                                                       actionFailed,
                                                                                       entries, entry,
                                                                                       firmwareRequirements,
                                                                                       firmware, paths,
                                                                                       anythingWritten),
                                                                       () => ShowMessage(form,
                                                                                         TranslationKeys.COMMON_RNET_READ_ERROR,
                                                                                         actionFailed));
                }
                else
                {
                    SubFile_Ics3_HandleNextFirmwareRequirement(form, actionSucceeded, actionFailed, entries, entry,
                                                               firmwareRequirements, 0, paths, anythingWritten);
                }
            }
        }

        /// <summary>
        /// Checks every firmware requirement against the single revision read earlier, and the
        /// first failure moves to the next entry. When the list is empty, it starts the model
        /// requirements the same way: one read when there is something to check, and 0 otherwise.
        /// </summary>
        private void SubFile_Ics3_HandleNextFirmwareRequirement(LorvatixDialogResultForm form, Action<bool, bool> actionSucceeded, Action actionFailed, List<SubFileEntry> entries, SubFileEntry entry, List<List<KeyValuePair<string, string>>> firmwareRequirements,
            uint firmware, List<string> paths, bool anythingWritten)
        {
            if (firmwareRequirements.Count > 0)
            {
                List<KeyValuePair<string, string>> firmwareRequirement = firmwareRequirements[0];
                firmwareRequirements.RemoveAt(0);

                // The revision is cast to int for the comparison.
                if (SubFile_Ics3_VerifyValue(new SubFileEntryRequirement(firmwareRequirement), (int)firmware))
                {
                    SubFile_Ics3_HandleNextFirmwareRequirement(form, actionSucceeded, actionFailed, entries, entry, firmwareRequirements,
                                                               firmware, paths, anythingWritten);
                }
                else
                {
                    SubFile_Ics3_HandleNextSubFileEntry(form, actionSucceeded, actionFailed, entries, paths,
                                                        anythingWritten);
                }
            }
            else
            {
                // Verify model requirements
                List<List<KeyValuePair<string, string>>> modelRequirements = new List<List<KeyValuePair<string, string>>>();
                modelRequirements.AddRange(entry.ModelRequirements);

                // The model revision is read only when model requirements exist, mirroring the
                // firmware step. A read error shows a message and runs actionFailed.
                if (modelRequirements.Count > 0)
                {
                    ConnectionHandler.RnetCommunicationHandler.ReadModelRevision(model => SubFile_Ics3_HandleNextModelRequirement(form, actionSucceeded,
                                                                                      actionFailed,
                                                                                      entries, entry,
                                                                                      modelRequirements,
                                                                                      model, paths,
                                                                                      anythingWritten),
                                                                      () => ShowMessage(form,
                                                                                        TranslationKeys.COMMON_RNET_READ_ERROR,
                                                                                        actionFailed));
                }
                else
                {
                    SubFile_Ics3_HandleNextModelRequirement(form, actionSucceeded, actionFailed, entries, entry,
                                                            modelRequirements, 0, paths, anythingWritten);
                }
            }
        }
        #endregion
    }
}
