/*
 * Runs two callback-chained workflows on the main form. The def-file workflow parses a definition
 * file and opens the first listed file. It then handles the remaining listed sub files one at a
 * time, and finally either reads settings back (for .ics4def) or runs a write, clear, reset,
 * verify, update, read and save chain on the connected system. Throughout, it builds a text log in
 * _log that is written to the backup folder, sets Environment.ExitCode and reports an ExitCodes
 * value to the caller's action. The calibration workflow checks a node's calibration-type flags,
 * sends four calibrate-type writes and hands off to a CalibrationContext. Its stage methods then
 * run in a fixed order (hall, stroke, minimum, maximum, measured length), each first checking
 * _calibrationCancelled and either running its step or passing straight to the next stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MiriRio;

namespace WheelchairBuilder
{
  public partial class MainForm : LorvatixMainForm
  {
    #region DefFile
    
    /// <summary>
    /// Entry point of the def-file run; an empty file argument opens a file dialog instead. The
    /// same action is threaded through every later step and receives the final exit code, whether
    /// the run succeeds or fails.
    /// </summary>
    private void DefFile_ButtonClick(string file, Action<ExitCodes> action = null)
    {
      LogHandler.LogNewSection("OpenDefFile");

      // Declining to stop live value reading ends the run here without setting an exit code or
      // calling action.
      if (!AskForReadLiveValuesStop())
        return;

      if (file.IsNullOrEmpty())
      {
        // The ICS4 filter pair is offered only when running from a supported drive; the last
        // argument is 2 when connected to an ICS4 and 1 otherwise, choosing which filter entry is
        // preselected.
        var files = OpenFileDialog(TranslationKeys.IDS_DEF_FILES,
          Program.PublicSettings.OrdersFolder,
          EnvironmentHandler.RunningFromSupportedDrive ? "{0}|{1}|{2}|{3}".FormatSpecial(TranslationKeys.IDS_DEF_FILES.Translate(), Filters.Ics3Def, TranslationKeys.IDS_ICS4_DEF_FILES.Translate(), Filters.Ics4Def) : "{0}|{1}".FormatSpecial(TranslationKeys.IDS_DEF_FILES.Translate(), Filters.Ics3Def),
          false,
          ConnectionHandler.ConnectedToIcs4 ? 2 : 1);
        // Only the first selected file is used.
        if (files.Count > 0)
          file = files[0];
      }

      // A cancelled dialog ends the run silently: no exit code is set and action is not called.
      if (file.IsNullOrEmpty())
        return;

      LogHandler.Log(file);

      // Open def file
      _defFile = new DefFile(file);

      // The log and saved config file both go to the backup folder and share the def file's name,
      // so a name N yields N.log and N.icscfg; a second run on the same def file targets the same
      // two paths.
      var defFile = file.FileGetName(false);
      _logFilePath = Program.PublicSettings.BackupFolder.DirCombine("{0}{1}".FormatSpecial(defFile, ".log"));
      _configFilePath = Program.PublicSettings.BackupFolder.DirCombine("{0}{1}".FormatSpecial(defFile, ".icscfg"));

      // Initiate log
      var machineName = Environment.MachineName;
      var userName = Environment.UserName;
      // _log is started fresh for each def file; an empty user or machine name is replaced by a
      // fixed placeholder word in the header.
      _log = new StringBuilder("Wheelchair Builder {0}\r\nICS Programming log {1} by {2}@{3}\r\n".FormatSpecial(EnvironmentHandler.ApplicationVersion, DateTimeMethods.DateTimeFileName, userName.IsNullOrEmpty() ? "username" : userName, machineName.IsNullOrEmpty() ? "computerName" : machineName));

      // On a parse failure, the parser's own log is copied into _log first so that DefFile_Failed
      // writes it to disk. Note that action has already been called with InvalidDefFile before the
      // error dialog appears.
      if (!_defFile.Valid)
      {
        DefFile_Log(_defFile.Log.ToString());
        DefFile_Failed(ExitCodes.InvalidDefFile, action);
        var form = new LorvatixDialogResultForm(this, true, TranslationKeys.IDS_SERIOUS_ERROR, TranslationKeys.IDS_OK, TranslationKeys.IDS_OK, false, TranslationKeys.IDSE_COULD_NOT_PARSE_DEF_FILE);
        ShowMessage(form, TranslationKeys.IDS_SERIOUS_ERROR);
        return;
      }

      // FilesToHandle is an enumerator shared with DefFile_HandleSubFile: the first entry is
      // opened here, and every later entry is taken from the same position by
      // DefFile_HandleSubFile, so nothing else may move or reset it during a run. An empty list
      // ends with FilesToHandleMissing.
      _defFile.FilesToHandle.Reset();
      if (_defFile.FilesToHandle.MoveNext())
        OpenOtherConfigFile_ButtonClick(_defFile.FilesToHandle.Current, new DefFileContext { mainForm = this, file = file, action = action }.HandleConfigFileOpened);
      else
      {
        DefFile_Log(_defFile.Log.ToString());
        DefFile_Failed(ExitCodes.FilesToHandleMissing, action);
      }
    }

    /// <summary>
    /// Advances FilesToHandle by one each call. On success for the current entry it calls itself
    /// again, so entries are processed strictly in order, and the program stage below is reached
    /// only after the enumerator runs out. A failing or incompatible entry stops the chain.
    /// </summary>
    private void DefFile_HandleSubFile(Action<ExitCodes> action)
    {
      // Handle sub files
      if (_defFile.FilesToHandle.MoveNext())
      {
        var subFile = _defFile.FilesToHandle.Current;
        var subFiles = new List<string>();
        subFiles.Add(subFile);
        // Each sub file is sent alone as a one-element list. Only anyNotCompatible decides the
        // outcome; anythingWritten is not used.
        SubFile_ButtonClick(subFiles, 
          (anythingWritten, anyNotCompatible) => 
          {
            if (anyNotCompatible)
            {
              DefFile_Log("Sub file {0} failed".FormatSpecial(subFile));
              ShowMessage(new List<string>() { TranslationKeys.IDSE_ONE_OR_MORE_FILES_ARENT_COMPATIBLE.Translate(), subFile } );
              DefFile_Failed(ExitCodes.SubFileNotCompatible, action);
            }
            else
            {
              Console.WriteLine(string.Format("Sub file {0} handled", subFile));
              DefFile_HandleSubFile(action);
            }
          },
          () => 
          {
            DefFile_Log("Sub file {0} failed".FormatSpecial(subFile));
            ShowMessage(new List<string>() { TranslationKeys.IDSE_COULD_NOT_OPEN_FILE.Translate(), subFile });
            DefFile_Failed(ExitCodes.SubFileFailed, action);
          });
      }
      else
      {
        // Handle program
        if (_defFile.FilePath.EndsWith(".ics4def"))
        {
          InvokeSetIsEnabledAndIsActive(_tabButtonSettings, true, true);
          ReadSettings_ButtonClick(() =>
          {
            Environment.ExitCode = (int)ExitCodes.ProgramDownLoaded;
            action.Execute(ExitCodes.ProgramDownLoaded);
          }, null, true);
        }
        else
        {
          // Fixed order: write the settings-downloaded value 1, clear the system ID, reset,
          // verify, snapshot the status tables into the log, clear the write-settings check,
          // update, append the file list and write the log, read settings, save the config file,
          // then grade node status. Each failure logs a line and ends through DefFile_Failed with
          // its own exit code; Reset is given no failure callback here.
          ConnectionHandler.RnetCommunicationHandler.WriteSettingsDownloaded(1, () =>
          {
            Console.WriteLine("Settings downloaded set");
            ConnectionHandler.RnetCommunicationHandler.ClearSystemId((bytes) =>
            {
              Console.WriteLine("System ID cleared");
              Reset(false, true, () =>
              {
                Console.WriteLine("Wheelchair reset");
                Verify_ButtonClick(true, false, () =>
                {
                  Console.WriteLine("Wheelchair verified");
                  // The status snapshot is taken after verification and before the update, so the
                  // log holds the tables as they were before the update ran.
                  DefFile_UpdateLog();
                  InvokeSetChecked(_statusCheckBoxWriteSettings, false); // Never write settings
                  Update_ButtonClick(false, () =>
                  {
                    Console.WriteLine("Wheelchair updated");
                    _log.AppendLine("\r\nFiles:");
                    // Lists the first config file, then every sub file, then a success line naming
                    // the def file.
                    _log.AppendLine("   {0}".FormatSpecial(_defFile.ConfigFiles[0]));
                    foreach (var subFile in _defFile.SubFiles)
                      _log.AppendLine("   {0}".FormatSpecial(subFile));
                    _log.AppendLine("\r\n{0} correctly written".FormatSpecial(_defFile.FilePath));

                    // Save log file
                    DefFile_WriteLogFile();

                    ReadSettings_ButtonClick(() =>
                    {
                      Console.WriteLine("Settings read");
                      // Saves to the .icscfg path fixed when the run started.
                      SaveAsConfigFile_ButtonClick(_configFilePath, (file) =>
                        {
                          Console.WriteLine("Config file saved");
                          DefFile_VerifyNodeStatus(action);
                        },
                        () =>
                        {
                          DefFile_Log("Could not save config file");
                          DefFile_Failed(ExitCodes.CouldNotSaveConfigFile, action);
                        });
                    },
                    () =>
                    {
                      DefFile_Log("Could not read from ICS");
                      DefFile_Failed(ExitCodes.CouldNotReadSettingsFromIcs, action);
                    }, true);
                  },
                  () =>
                  {
                    DefFile_Log("Could not update the system");
                    DefFile_Failed(ExitCodes.UpdateWheelchairFailed, action);
                  });
                },
                () =>
                {
                  DefFile_Log("Could not verify the system");
                  DefFile_Failed(ExitCodes.VerifyWheelchairFailed, action);
                });
              });
            },
            () =>
            {
              DefFile_Log("Could not clear system ID");
              DefFile_Failed(ExitCodes.CouldNotClearSystemId, action);
            });
          },
          () =>
          {
            DefFile_Log("Could not write settings downloaded");
            DefFile_Failed(ExitCodes.CouldNotWriteSettingsDownLoaded, action);
          });
        }
      }
    }

    /// <summary>
    /// Marshals to the UI thread, because it reads the status controls through their ToString. When
    /// separator is true it first adds a timestamped divider line, then appends the master info
    /// block and the node table, each preceded by a blank line.
    /// </summary>
    private void DefFile_UpdateLog(bool separator = false)
    {
      if (InvokeRequired)
      {
        Invoke(new Delegates.Generic<bool>(DefFile_UpdateLog),
        	separator);
      }
      else
      {
        if (separator)
          _log.AppendLine("\r\n---------- {0} ----------".FormatSpecial(DateTimeMethods.Time));
        _log.AppendLine();
        _log.AppendLine(_statusInfoControlGroupMaster.ToString());

        _log.AppendLine();
        _log.AppendLine(_statusTableNodes.ToString());
      }
    }

    /// <summary>
    /// Sends one message to three places: LogHandler, the per-run _log buffer (after a blank line)
    /// and the console.
    /// </summary>
    private void DefFile_Log(string log)
    {
      LogHandler.Log(log);

      _log.AppendLine();
      _log.AppendLine(log);
      Console.WriteLine(log);
    }

    /// <summary>
    /// Writes the whole current _log text to the path chosen in DefFile_ButtonClick. It runs after
    /// a successful update and again on every failure.
    /// </summary>
    private void DefFile_WriteLogFile()
    {
      _logFilePath.FileWriteText(_log.ToString());
      Console.WriteLine("Log file saved");
    }

    /// <summary>
    /// Grades the system after a completed run; checks are tried in order and the first match sets
    /// the exit code and calls action. Master revision flags come first, then node firmware, then
    /// node statuses. For example, statuses {OK, Restart, Calibrated} give ProgramDownLoaded, {OK,
    /// CalibrationRequired} give NotAllNodeStatusesOkCalibrationRequired, and {Calibrated,
    /// CalibrationRequired} match neither and give NotAllNodeStatusesOk. Every failing outcome also
    /// sets _writeLogAfterEveryVerify.
    /// </summary>
    private void DefFile_VerifyNodeStatus(Action<ExitCodes> action)
    {
      if (InvokeRequired)
      {
        Invoke(new Delegates.Generic<Action<ExitCodes>>(DefFile_VerifyNodeStatus),
        	action);
      }
      else
      {
        if (!WheelchairSystem.Master.FirmwareRevisionOk || !WheelchairSystem.Master.ModelRevisionOk || !WheelchairSystem.Master.UiRevisionOk || !WheelchairSystem.Master.UribVersionOk)
        {
          Environment.ExitCode = (int)ExitCodes.NotAllNodeStatusesOk;
          Console.WriteLine(TranslationKeys.IDSI_NODE_STATUS_ISNT_OK.Translate());
          LogHandler.Log("Master not ok");
          _writeLogAfterEveryVerify = true;
          action.Execute(ExitCodes.NotAllNodeStatusesOk);
        }
        else if (WheelchairSystem.Nodes.Any(n => n.FirmwareRevision > 0 && !n.FirmwareRevisionOk))
        {
          Environment.ExitCode = (int)ExitCodes.NotAllNodeStatusesOk;
          Console.WriteLine(TranslationKeys.IDSI_NODE_STATUS_ISNT_OK.Translate());
          LogHandler.Log("Not all node firmwares ok");
          _writeLogAfterEveryVerify = true;
          action.Execute(ExitCodes.NotAllNodeStatusesOk);
        }
        else if (WheelchairSystem.Nodes.All(n => n.Status == NodeStatusEnum.OK))
        {
          Environment.ExitCode = (int)ExitCodes.ProgramDownLoaded;
          Console.WriteLine(TranslationKeys.IDSI_NODE_STATUS_IS_OK.Translate());
          LogHandler.Log("No nodes");
          action.Execute(ExitCodes.ProgramDownLoaded);
        }
        else if (WheelchairSystem.Nodes.All(n => n.Status == NodeStatusEnum.OK || n.Status == NodeStatusEnum.Restart || n.Status == NodeStatusEnum.Calibrated))
        {
          Environment.ExitCode = (int)ExitCodes.ProgramDownLoaded;
          Console.WriteLine(TranslationKeys.IDSI_NODE_STATUS_IS_OK.Translate());
          LogHandler.Log("All nodes ok");
          action.Execute(ExitCodes.ProgramDownLoaded);
        }
        else if (WheelchairSystem.Nodes.All(n => n.Status == NodeStatusEnum.OK || n.Status == NodeStatusEnum.Restart || n.Status == NodeStatusEnum.CalibrationRequired))
        {
          Environment.ExitCode = (int)ExitCodes.NotAllNodeStatusesOkCalibrationRequired;
          Console.WriteLine(TranslationKeys.IDSI_NODE_NEEDS_CALIBRATION.Translate());
          LogHandler.Log("All nodes ok but calibration required");
          action.Execute(ExitCodes.NotAllNodeStatusesOkCalibrationRequired);
        }
        else
        {
          Environment.ExitCode = (int)ExitCodes.NotAllNodeStatusesOk;
          Console.WriteLine(TranslationKeys.IDSI_NODE_STATUS_ISNT_OK.Translate());
          LogHandler.Log("Not all nodes ok");
          _writeLogAfterEveryVerify = true;
          action.Execute(ExitCodes.NotAllNodeStatusesOk);
        }
      }
    }

    /// <summary>
    /// Shared failure ending: the log is saved first, so the file exists before action sees the
    /// exit code; the exit code is then set and reported.
    /// </summary>
    private void DefFile_Failed(ExitCodes exitCode, Action<ExitCodes> action)
    {
      DefFile_WriteLogFile();
      Environment.ExitCode = (int)exitCode;
      action.Execute(exitCode);
    }

    #endregion

    #region Calibration

    /// <summary>
    /// Calibrates the node shown in row systemId of the status table. It reads the index, node type
    /// and function name from columns 0 to 2 and returns silently if anything is missing or
    /// unverified. It then checks the calibration flags against the node type, asks for
    /// confirmation, and only then starts talking to the node.
    /// </summary>
    private void Calibration_PositionClick(int systemId)
    {
      LogHandler.LogNewSection("NodePosition {0}".FormatSpecial(systemId));

      if (!AskForReadLiveValuesStop())
        return;

      if (!VerifyConnection())
        return;

      var index = InvokeGetText(_statusTableNodes[0, systemId]);
      var nodeType = InvokeGetText(_statusTableNodes[1, systemId]);
      // The function name is lowercased because it is used inside the user-facing messages below.
      var name = InvokeGetText(_statusTableNodes[2, systemId]).ToLower();

      var node = WheelchairSystem.Node(systemId);

      // Any of these conditions ends the click with no message: an unverified system, an unknown
      // or missing node, empty table cells, or a node without a function node.
      if (!WheelchairSystem.NodesVerified || node == null || index.IsNullOrEmpty() || nodeType.IsNullOrEmpty() || name.IsNullOrEmpty() || node.IsMissing || node.FunctionNode == null)
        return;

      // Reads the type cell's Text directly to map the displayed name to a node type id.
      var nodeTypeId = EnvironmentHandler.GlobalSettings.GetNodeTypeId(_statusTableNodes[1, systemId].Text);
      // The function node's calibration type is converted through int into the local flag enum, so
      // every flag test below works on the same bit values.
      var type = (CalibrationTypes)(int)node.FunctionNode.CalibrationType;

      LogHandler.Log("Index: {0}, NodeType: {1}, NodeTypeId: {2}, Function: {3}, CalibrationType: {4}".FormatSpecial(index, nodeType, nodeTypeId, name, type));

      switch (nodeTypeId)
      {
        case NodeTypeIds.ACTUATOR:
          // Actuators need firmware above 1000: a revision of 1000 is rejected and 1001 is
          // accepted.
          if (node.FirmwareRevision <= 1000)
          {
            LogHandler.Log("Firmware {0} is too old", node.FirmwareRevision);
            ShowMessage(TranslationKeys.IDSE_ACTUATOR_FIRMWARE_TOO_OLD.Translate(name));
            return;
          }
          // Rejects Hall or StrokeByActuator outright, and any mix of two or more of the Minimum,
          // Maximum and MeasuredLength flags. So an actuator passes with none or exactly one of
          // those three; for example Minimum alone passes, while Minimum plus MeasuredLength is
          // rejected.
          if ((type & CalibrationTypes.Hall) > 0 || (type & CalibrationTypes.StrokeByActuator) > 0 || ((type & CalibrationTypes.StrokeByActuator) > 0 && ((type & CalibrationTypes.MinimumPositionIsCalibrationPoint) > 0 || (type & CalibrationTypes.MaximumPositionIsCalibrationPoint) > 0 || (type & CalibrationTypes.MeasuredLengthAtCalibrationIsCalibrationPoint) > 0)) || ((type & CalibrationTypes.MinimumPositionIsCalibrationPoint) > 0 && ((type & CalibrationTypes.StrokeByActuator) > 0 || (type & CalibrationTypes.MaximumPositionIsCalibrationPoint) > 0 || (type & CalibrationTypes.MeasuredLengthAtCalibrationIsCalibrationPoint) > 0)) || ((type & CalibrationTypes.MaximumPositionIsCalibrationPoint) > 0 && ((type & CalibrationTypes.StrokeByActuator) > 0 || (type & CalibrationTypes.MinimumPositionIsCalibrationPoint) > 0 || (type & CalibrationTypes.MeasuredLengthAtCalibrationIsCalibrationPoint) > 0)) || ((type & CalibrationTypes.MeasuredLengthAtCalibrationIsCalibrationPoint) > 0 && ((type & CalibrationTypes.StrokeByActuator) > 0 || (type & CalibrationTypes.MinimumPositionIsCalibrationPoint) > 0 || (type & CalibrationTypes.MaximumPositionIsCalibrationPoint) > 0)))
          {
            LogHandler.Log("The {0} calibration type is invalid: {1}", name, type);
            ShowMessage(TranslationKeys.IDS_INVALID_CALIBRATION_SEQUENCE);
            return;
          }
          break;

        case NodeTypeIds.LINEAR_ACTUATOR:
        case NodeTypeIds.LINEAR_ACTUATOR_LEFT:
        case NodeTypeIds.LINEAR_ACTUATOR_RIGHT:
          // Stricter than the actuator case: Hall, StrokeByActuator, Minimum and Maximum are each
          // rejected alone. Only MeasuredLengthAtCalibrationIsCalibrationPoint, or none of the
          // five flags, gets through.
          if ((type & CalibrationTypes.Hall) > 0 || (type & CalibrationTypes.StrokeByActuator) > 0 || (type & CalibrationTypes.MinimumPositionIsCalibrationPoint) > 0 || (type & CalibrationTypes.MaximumPositionIsCalibrationPoint) > 0 || ((type & CalibrationTypes.StrokeByActuator) > 0 && ((type & CalibrationTypes.MinimumPositionIsCalibrationPoint) > 0 || (type & CalibrationTypes.MaximumPositionIsCalibrationPoint) > 0 || (type & CalibrationTypes.MeasuredLengthAtCalibrationIsCalibrationPoint) > 0)) || ((type & CalibrationTypes.MinimumPositionIsCalibrationPoint) > 0 && ((type & CalibrationTypes.StrokeByActuator) > 0 || (type & CalibrationTypes.MaximumPositionIsCalibrationPoint) > 0 || (type & CalibrationTypes.MeasuredLengthAtCalibrationIsCalibrationPoint) > 0)) || ((type & CalibrationTypes.MaximumPositionIsCalibrationPoint) > 0 && ((type & CalibrationTypes.StrokeByActuator) > 0 || (type & CalibrationTypes.MinimumPositionIsCalibrationPoint) > 0 || (type & CalibrationTypes.MeasuredLengthAtCalibrationIsCalibrationPoint) > 0)) || ((type & CalibrationTypes.MeasuredLengthAtCalibrationIsCalibrationPoint) > 0 && ((type & CalibrationTypes.StrokeByActuator) > 0 || (type & CalibrationTypes.MinimumPositionIsCalibrationPoint) > 0 || (type & CalibrationTypes.MaximumPositionIsCalibrationPoint) > 0)))
          {
            LogHandler.Log("The {0} calibration type is invalid: {1}", name, type);
            ShowMessage(TranslationKeys.IDS_INVALID_CALIBRATION_SEQUENCE);
            return;
          }
          break;

        // Other node types are only logged; the user sees no message.
        default:
          LogHandler.Log("Can not calibrate this node type.");
          return;
      }

      if (!ShowQuestion(TranslationKeys.IDSQ_CALIBRATE_NODE.Translate(name), TranslationKeys.IDSQ_MOVE_OUT_ACTUATOR.Translate()))
        return;

      // The cancel flag is reset before the dialog opens. Closing the dialog by hand sets it
      // again, and the stage methods read it only at their start, so a cancel takes effect at the
      // next stage boundary rather than mid-step.
      WheelchairSystem.QuickWrite = false;
      _calibrationCancelled = false;

      var form = new LorvatixDialogResultForm(this, false, TranslationKeys.IDSQ_CALIBRATING.Translate(name), TranslationKeys.IDS_OK, TranslationKeys.IDS_OK, true, TranslationKeys.IDS_CANCEL);
      form.OnClosingAction = (manuallyClosed) =>
        {
          if (manuallyClosed)
            _calibrationCancelled = true;
        };
      ExecuteActionWhenFormIsShown(form, () =>
        {
          // Sends calibrate-type values 0x10, 0x20, 0x40 and 0x80 in that order, each only after
          // the previous write succeeded and followed by a 200 ms pause. Any failed write ends the
          // calibration through Calibration_Failed.
          ConnectionHandler.RnetCommunicationHandler.WriteCalibrateType((SystemId)node.SystemId, 0x10, () =>
          {
            Thread.Sleep(200);
            ConnectionHandler.RnetCommunicationHandler.WriteCalibrateType((SystemId)node.SystemId, 0x20, () =>
            {
              Thread.Sleep(200);
              ConnectionHandler.RnetCommunicationHandler.WriteCalibrateType((SystemId)node.SystemId, 0x40, () =>
              {
                Thread.Sleep(200);
                ConnectionHandler.RnetCommunicationHandler.WriteCalibrateType((SystemId)node.SystemId, 0x80, () =>
                {
                  Thread.Sleep(200);
                  // After the fourth write, the collected node, type id, flags, form and row are
                  // handed to a CalibrationContext to continue.
                  new CalibrationContext { node = node, nodeTypeId = nodeTypeId, type = type, form = form, mainForm = this, systemId = systemId }.Start();
                },
                () =>
                {
                  Calibration_Failed(form, node);
                });
              },
              () =>
              {
                Calibration_Failed(form, node);
              });
            },
            () =>
            {
              Calibration_Failed(form, node);
            });
          },
          () =>
          {
            Calibration_Failed(form, node);
          });
        });
    }

    /// <summary>
    /// Hall stage. On cancel it marks column 6 of the node's row red and closes the dialog. Without
    /// the Hall flag it passes straight on to the stroke stage. Otherwise it drives the node in,
    /// then out (with the extra argument true), and fits a circle center to the
    /// _hallSensorA/_hallSensorB samples.
    /// </summary>
    private void Calibration_HandleHasHallSensor(LorvatixDialogResultForm form, WheelchairNode node, CalibrationTypes type)
    {
      if (_calibrationCancelled)
      {
        InvokeSetBackColor(_statusTableNodes[6, node.SystemId], LorvatixColors.Red);
        InvokeCloseAndDispose(form);
      }
      else
      {
        if ((type & CalibrationTypes.Hall) == 0)
        {
          Calibration_HandleStrokeByActuator(form, node, type);
          return;
        }

        LogHandler.Log("Calibrating hall sensor");
        Calibration_DriveNodeInwards(form, node, (ushort)node.FunctionNode.CalibrationCurrentIn, () =>
        {
          Calibration_DriveNodeOutwards(form, node, (ushort)node.FunctionNode.CalibrationCurrentOut, () =>
          {
            // The fit needs at least one sample pair and two lists of equal length, because it
            // indexes both lists with the same counter.
            if (_hallSensorA.Count <= 0 || _hallSensorB.Count <= 0 || _hallSensorA.Count != _hallSensorB.Count) 
            {
              LogHandler.Log("Could not log any hall sensor values");
              Calibration_Failed(form, node);
              return;
            }

            // Find best offsets
            double bestAverageRadius = 999;
            double averageRadius = 0, bestCenterX = 0, bestCenterY = 0, bestAverageRadiusMillimeter = 0;
            double sensorValuesCount = _hallSensorA.Count;

            // Brute-force grid search: A offsets -125..169 (295 values) times B offsets -140..99
            // (240 values), 70,800 pairs in all, each costing two passes over the samples. For
            // each pair the samples are shifted, the mean radius is computed, then the mean
            // squared deviation from it; the smallest deviation wins. For example, samples (10,0)
            // and (-10,0) at offset (0,0) both have radius 10, so the deviation is 0.
            for (int offsetA = -125; offsetA < 170; offsetA++)
            {
              for (int offsetB = -140; offsetB < 100; offsetB++)
              {
                averageRadius = 0;
                for (int c = 0; c < sensorValuesCount; c++)
                  averageRadius += Math.Sqrt(Math.Pow(_hallSensorA[c] + offsetA, 2) + Math.Pow(_hallSensorB[c] + offsetB, 2));
                averageRadius /= sensorValuesCount;

                double tempRatio = 0;
                for (int c = 0; c < sensorValuesCount; c++)
                {
                  double error = averageRadius - Math.Sqrt(Math.Pow(_hallSensorA[c] + offsetA, 2) + Math.Pow(_hallSensorB[c] + offsetB, 2));
                  tempRatio += error * error;
                }
                tempRatio /= sensorValuesCount;

                if (tempRatio < bestAverageRadius)
                {
                  bestAverageRadius = tempRatio;
                  bestAverageRadiusMillimeter = averageRadius;
                  bestCenterX = offsetA;
                  bestCenterY = offsetB;
                }
              }
            }

            // Check sigma in percent
            var sigmaPercent = ((Math.Sqrt(bestAverageRadius) / bestAverageRadiusMillimeter) * 1000) / 10;
            if (sigmaPercent >= 2)
            {
              LogHandler.Log("The calculated center ({0},{1}) has too high sigma {2}", bestCenterX, bestCenterY, sigmaPercent);
              Calibration_Failed(form, node);
              return;
            }

            // The A offset is written before the B offset, and the stroke stage starts only after
            // both writes succeed.
            ConnectionHandler.RnetCommunicationHandler.WriteParameter2Bytes((SystemId)node.SystemId, (byte)_idHallSensorCalibrationA, (ushort)bestCenterX, () =>
              {
                ConnectionHandler.RnetCommunicationHandler.WriteParameter2Bytes((SystemId)node.SystemId, (byte)_idHallSensorCalibrationB, (ushort)bestCenterY, () =>
                  {
                    Calibration_HandleStrokeByActuator(form, node, type);
                  }, () =>
                  {
                    Calibration_Failed(form, node);
                  });
              }, () =>
              {
                Calibration_Failed(form, node);
              });
          }, true);
        });
      }
    }

    /// <summary>
    /// Stroke stage, with the same cancel handling as the other stages. It drives in, writes 4,
    /// drives out, writes 5, 6 and 7 with waits of 1 s, 1 s and 2 s after them, then waits for the
    /// position to settle. Without the StrokeByActuator flag it moves straight on to the minimum
    /// stage.
    /// </summary>
    private void Calibration_HandleStrokeByActuator(LorvatixDialogResultForm form, WheelchairNode node, CalibrationTypes type)
    {
      if (_calibrationCancelled)
      {
        InvokeSetBackColor(_statusTableNodes[6, node.SystemId], LorvatixColors.Red);
        InvokeCloseAndDispose(form);
      }
      else
      {
        if ((type & CalibrationTypes.StrokeByActuator) == 0)
        {
          Calibration_HandleMinimumPositionIsCalibrationPoint(form, node, type);
          return;
        }

        LogHandler.Log("Calibrating stroke by actuator");
        Calibration_DriveNodeInwards(form, node, (ushort)node.FunctionNode.CalibrationCurrentIn, () =>
          {
            ConnectionHandler.RnetCommunicationHandler.WriteCalibrateType((SystemId)node.SystemId, 4, () =>
              {
                Calibration_DriveNodeOutwards(form, node, (ushort)node.FunctionNode.CalibrationCurrentOut, () =>
                  {
                    ConnectionHandler.RnetCommunicationHandler.WriteCalibrateType((SystemId)node.SystemId, 5, () =>
                      {
                        Thread.Sleep(1000);
                        ConnectionHandler.RnetCommunicationHandler.WriteCalibrateType((SystemId)node.SystemId, 6, () =>
                          {
                            Thread.Sleep(1000);
                            ConnectionHandler.RnetCommunicationHandler.WriteCalibrateType((SystemId)node.SystemId, 7, () =>
                              {
                                Thread.Sleep(2000);
                                Calibration_StabilizePosition(form, node, () =>
                                  {
                                    Calibration_HandleMinimumPositionIsCalibrationPoint(form, node, type);
                                  });
                              }, () =>
                              {
                                Calibration_Failed(form, node);
                              });
                          },
                          () =>
                          {
                            Calibration_Failed(form, node);
                          });
                      },
                      () =>
                      {
                        Calibration_Failed(form, node);
                      });
                  },
                  false);
              },
              () =>
              {
                Calibration_Failed(form, node);
              });
          });
      }
    }

    /// <summary>
    /// Minimum stage: it drives the node in, writes 4, waits for a stable position, then continues
    /// with the maximum stage. Without the flag it skips directly there.
    /// </summary>
    private void Calibration_HandleMinimumPositionIsCalibrationPoint(LorvatixDialogResultForm form, WheelchairNode node, CalibrationTypes type)
    {
      if (_calibrationCancelled)
      {
        InvokeSetBackColor(_statusTableNodes[6, node.SystemId], LorvatixColors.Red);
        InvokeCloseAndDispose(form);
      }
      else
      {
        if ((type & CalibrationTypes.MinimumPositionIsCalibrationPoint) == 0)
        {
          Calibration_HandleMaximumPositionIsCalibrationPoint(form, node, type);
          return;
        }

        LogHandler.Log("Calibrating minimum position as calibration point");
        Calibration_DriveNodeInwards(form, node, (ushort)node.FunctionNode.CalibrationCurrentIn, () =>
        {
          ConnectionHandler.RnetCommunicationHandler.WriteCalibrateType((SystemId)node.SystemId, 4, () =>
          {
            Calibration_StabilizePosition(form, node, () =>
            {
              Calibration_HandleMaximumPositionIsCalibrationPoint(form, node, type);
            });
          },
          () =>
          {
            Calibration_Failed(form, node);
          });
        });
      }
    }

    /// <summary>
    /// Maximum stage: it drives the node out, writes 5, waits for a stable position, then continues
    /// with the measured-length stage. Without the flag it skips directly to that stage.
    /// </summary>
    private void Calibration_HandleMaximumPositionIsCalibrationPoint(LorvatixDialogResultForm form, WheelchairNode node, CalibrationTypes type)
    {
      if (_calibrationCancelled)
      {
        InvokeSetBackColor(_statusTableNodes[6, node.SystemId], LorvatixColors.Red);
        InvokeCloseAndDispose(form);
      }
      else
      {
        if ((type & CalibrationTypes.MaximumPositionIsCalibrationPoint) == 0)
        {
          Calibration_HandleMeasuredLengthAtCalibrationIsCalibrationPoint(form, node, type);
          return;
        }

        LogHandler.Log("Calibrating maximum position as calibration point");
        Calibration_DriveNodeOutwards(form, node, (ushort)node.FunctionNode.CalibrationCurrentOut, () =>
      {
        ConnectionHandler.RnetCommunicationHandler.WriteCalibrateType((SystemId)node.SystemId, 5, () =>
        {
          Calibration_StabilizePosition(form, node, () =>
          {
            Calibration_HandleMeasuredLengthAtCalibrationIsCalibrationPoint(form, node, type);
          });
        },
        () =>
        {
          Calibration_Failed(form, node);
        });
      },
      false);
      }
    }
    #endregion // Calibration
  }
}
