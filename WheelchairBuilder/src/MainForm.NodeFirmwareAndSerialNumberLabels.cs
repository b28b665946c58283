/*
 * Handles the main form's clicks on firmware, serial number and node labels, plus the live-status
 * button. Each handler runs a chain of guards and returns on the first failed one, such as
 * stopping live reading, checking the verified system or checking the connection. Most guards
 * return silently; a few log or show a message first. It then asks the user through a dialog and
 * runs the device work inside a progress or dialog form via ExecuteActionWhenFormIsShown, passing
 * success and failure callbacks to the communication handler. Firmware files are listed by
 * GetFirmwarePaths, which reads a revision number from each file name and sorts ascending. Writes
 * clear WheelchairSystem.QuickWrite first, and programming keeps its progress form in
 * _progressFormForProgramming.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using MiriRio;
using static MiriRio.DialogResults;

namespace WheelchairBuilder
{
	public partial class MainForm : LorvatixMainForm
	{
		#region Code

		#region Events

		/// <summary>
		/// Closes the calling form, then shows FunctionNodeForm with the proposed change. Only on
		/// OK does it write to the device, and the follow-up in FunctionNode_Update runs only after
		/// that write succeeds.
		/// </summary>
		private void FunctionNode_ChangeNode(LorvatixDialogResultForm form, WheelchairFunctionAndNode newWheelchairFunctionAndNode, WheelchairNode originalNode, uint functionId, uint functionNodeIndex)
		{
			InvokeCloseAndDispose(form);

			if (InvokeShowDialog(new FunctionNodeForm(this, newWheelchairFunctionAndNode, originalNode, functionId, functionNodeIndex, false)) != DialogResult.OK)
			{
				LogHandler.Log("Cancelled");
				return;
			}

			LorvatixDialogResultForm updateNodeForm = new LorvatixDialogResultForm(this, false, TranslationKeys.Programming.Translate(), TranslationKeys.Progress_PleaseWait, TranslationKeys.Progress_PleaseWait, false, TranslationKeys.Building);

			ExecuteActionWhenFormIsShown(updateNodeForm, delegate
			{
				WheelchairSystem.QuickWrite = false;

				// A NodeIndex of -1 is sent as WriteNodeRequired with 0 instead of as node info.
				// Any other value is cast to ushort, so only 0 to 65535 passes through unchanged.
				if (newWheelchairFunctionAndNode.NodeIndex == -1)
				{
					ConnectionHandler.RnetCommunicationHandler.WriteNodeRequired(originalNode.SystemId, 0, () => FunctionNode_Update(updateNodeForm), () => ShowMessage(updateNodeForm, TranslationKeys.CommunicationFailed));
					return;
				}

				ConnectionHandler.RnetCommunicationHandler.WriteNodeInfo(originalNode.SystemId, (ushort)newWheelchairFunctionAndNode.NodeIndex, () => FunctionNode_Update(updateNodeForm), () => ShowMessage(updateNodeForm, TranslationKeys.CommunicationFailed));
			});
		}

		/// <summary>
		/// Clears the system id after a node change. On success it closes the wait form before
		/// Reset, whose callback runs Verify_ButtonClick so the changed system is read again.
		/// </summary>
		private void FunctionNode_Update(LorvatixDialogResultForm form)
		{
			ConnectionHandler.RnetCommunicationHandler.ClearSystemId(
				delegate
				{
					InvokeCloseAndDispose(form);
					Reset(true, true, () => Verify_ButtonClick(true, false, null, null, true, false));
				},
				() => ShowMessage(form, TranslationKeys.CommunicationFailed));
		}

		private void Firmware_Master_LabelClick()
		{
			LogHandler.LogNewSection("MasterFirmware");

			if (!AskForReadLiveValuesStop())
			{
				return;
			}

			// Without a verified master or a loaded ICS3 configuration, the click does nothing and
			// shows no message.
			if (!(WheelchairSystem.MasterVerified && WheelchairSystem.Master != null && Program.FileHandler.ConfigurationFileIcs3 != null))
			{
				return;
			}

			if (!VerifyConnection())
			{
				return;
			}

			if (!VerifyExtended())
			{
				return;
			}

			if (WheelchairSystem.Master.FirmwareFileName.IsNullOrEmpty())
			{
				LogHandler.Log("Could not determine the master firmware file name");
				ShowMessage(TranslationKeys.ErrorsOccurredPleaseContactLorvatix);
				return;
			}

			// Sorted ascending by revision. An empty name or a folder with no matching files gives
			// an empty list, so the dialog offers nothing.
			List<KeyValuePair<string, int>> firmwarePaths = GetFirmwarePaths(WheelchairSystem.Master.FirmwareFileName);

			Generic<string> revision = new Generic<string>(string.Empty);

			// Each revision is paired with a flag that is true when it is at least the ICS3
			// configuration type's FirmwareRevision. For example, with 12 required, revisions 11,
			// 12 and 13 get false, true and true.
			if (InvokeShowDialog(new LorvatixSelectionForm(this, TranslationKeys.RevisionsFound, revision, firmwarePaths.Select(f => new KeyValuePair<string, bool>(f.Value.ToString(), f.Value >= Program.FileHandler.ConfigurationFileIcs3!.Type.FirmwareRevision)).ToList())) != DialogResult.OK)
			{
				LogHandler.Log("Cancelled");
				return;
			}

			// Matches on the revision text the dialog returned. If two files share a revision, the
			// one earlier in the sorted list is used.
			KeyValuePair<string, int> file = firmwarePaths.First(f => f.Value.ToString() == revision.Value);

			if (!ShowQuestion(TranslationKeys.FlashMaster1To2Q.Translate(file.Value)))
			{
				return;
			}

			WheelchairSystem.QuickWrite = false;
			// The file path (Key) goes to HexHandler, not the revision number, together with the
			// update and finish callbacks.
			ExecuteActionWhenFormIsShown(_progressFormForProgramming = new LorvatixProgressForm(this, false, TranslationKeys.Progress_ProgrammingMaster, false, TranslationKeys.Building), () => new HexHandler().ProgramMaster(file.Key, UpdateProgrammingProcess, FinishProgrammingProcess));
		}

		private void Firmware_MasterModel_LabelClick()
		{
			LogHandler.LogNewSection("MasterModel");

			if (!AskForReadLiveValuesStop())
			{
				return;
			}

			if (!(WheelchairSystem.MasterVerified && WheelchairSystem.Master != null && Program.FileHandler.ConfigurationFileIcs3 != null))
			{
				return;
			}

			if (!VerifyConnection())
			{
				return;
			}

			if (!VerifyExtended())
			{
				return;
			}

			// Unlike the master firmware click, this stops early when the model revision is
			// already reported as OK.
			if (WheelchairSystem.Master.ModelRevisionOk)
			{
				ShowMessage(TranslationKeys.ModelAlreadyUptodate);
				return;
			}

			if (WheelchairSystem.Master.ModelFileName.IsNullOrEmpty())
			{
				LogHandler.Log("Could not determine the model firmware file name");
				ShowMessage(TranslationKeys.ErrorsOccurredPleaseContactLorvatix);
				return;
			}

			// The model file is looked up by name in the model folder only. A missing file stops
			// the click before the confirmation question.
			string file = Program.PublicSettings.ModelFolder.DirCombine(WheelchairSystem.Master.ModelFileName);

			if (!file.FileExists())
			{
				LogHandler.Log("Could not find {0}", WheelchairSystem.Master.ModelFileName);
				ShowMessage(TranslationKeys.MissingFirmwareFile);
				return;
			}

			if (!ShowQuestion(TranslationKeys.FlashMasterModelQ))
			{
				return;
			}

			WheelchairSystem.QuickWrite = false;

			ExecuteActionWhenFormIsShown(_progressFormForProgramming = new LorvatixProgressForm(this, false, TranslationKeys.Progress_ProgrammingMasterModel, false, TranslationKeys.Building), () => new ModelHandler().ProgramMaster(file, UpdateProgrammingProcess, FinishProgrammingProcess));
		}

		private void Firmware_MasterUi_LabelClick()
		{
			LogHandler.LogNewSection("MasterUi");

			if (!AskForReadLiveValuesStop())
			{
				return;
			}

			if (!(WheelchairSystem.MasterVerified && WheelchairSystem.Master != null && Program.FileHandler.ConfigurationFileIcs3 != null))
			{
				return;
			}

			if (!VerifyConnection())
			{
				return;
			}

			if (!VerifyExtended())
			{
				return;
			}

			// Same early stop as the model click, using the UI revision and the UI folder.
			if (WheelchairSystem.Master.UiRevisionOk)
			{
				ShowMessage(TranslationKeys.UiAlreadyUptodate);
				return;
			}

			if (WheelchairSystem.Master.UiFileName.IsNullOrEmpty())
			{
				LogHandler.Log("Could not determine the UI firmware file name");
				ShowMessage(TranslationKeys.ErrorsOccurredPleaseContactLorvatix);
				return;
			}

			string file = Program.PublicSettings.UiFolder.DirCombine(WheelchairSystem.Master.UiFileName);

			if (!file.FileExists())
			{
				LogHandler.Log("Could not find {0}", WheelchairSystem.Master.UiFileName);
				ShowMessage(TranslationKeys.MissingFirmwareFile);
				return;
			}

			if (!ShowQuestion(TranslationKeys.FlashMasterUiQ))
			{
				return;
			}

			WheelchairSystem.QuickWrite = false;

			ExecuteActionWhenFormIsShown(_progressFormForProgramming = new LorvatixProgressForm(this, false, TranslationKeys.Progress_ProgrammingMasterUi, false, TranslationKeys.Building), () => new UserInterfaceHandler().ProgramMaster(file, UpdateProgrammingProcess, FinishProgrammingProcess));
		}

		private void Firmware_Node_LabelClick(int systemId)
		{
			LogHandler.LogNewSection($"NodeFirmware {systemId}");

			if (!AskForReadLiveValuesStop())
			{
				return;
			}

			if (!VerifyConnection())
			{
				return;
			}

			WheelchairNode? node = WheelchairSystem.Node(systemId);

			if (!(WheelchairSystem.NodesVerified && node != null))
			{
				return;
			}

			// Requires a FunctionNodeIndex above zero, so index 0 is refused along with missing or
			// unverified nodes.
			if (!(node.FunctionNodeIndex > 0 && node.Function != null && node.FunctionNode != null && !node.IsMissing && node.NodeTypeVerified))
			{
				return;
			}

			// Node type 2 with a serial of 2326000 or lower is refused. 2326001 passes. The
			// message text is not translated.
			if (node.NodeTypeId == 2 && node.SerialNumber <= 2326000)
			{
				ShowMessage("Actuator is to old to upgrade.");
				return;
			}

			List<KeyValuePair<string, int>> firmwarePaths = GetFirmwarePaths(node.FunctionNode.FirmwareFileName);

			Generic<string> revision = new Generic<string>(string.Empty);

			// Here the flag compares against the node's own current revision, not the
			// configuration type. With current revision 5, files 4, 5 and 6 get false, true and
			// true.
			if (InvokeShowDialog(new LorvatixSelectionForm(this, TranslationKeys.RevisionsFound, revision, firmwarePaths.Select(f => new KeyValuePair<string, bool>(f.Value.ToString(), node.FunctionNode.FirmwareRevision <= f.Value)).ToList())) != DialogResult.OK)
			{
				LogHandler.Log("Cancelled");
				return;
			}

			KeyValuePair<string, int> file = firmwarePaths.First(f => f.Value.ToString() == revision.Value);

			if (!ShowQuestion(TranslationKeys.FlashNodeNameToRevisionQ.Translate(node.FunctionName, file.Value)))
			{
				return;
			}

			WheelchairSystem.QuickWrite = false;

			ExecuteActionWhenFormIsShown(_progressFormForProgramming = new LorvatixProgressForm(this, false, TranslationKeys.ProgrammingNodeName.Translate(node.FunctionName), false, TranslationKeys.Building), () => new HexHandler().ProgramNode(file.Key, systemId, UpdateProgrammingProcess, FinishProgrammingProcess));
		}

		/// <summary>
		/// Returns a firmware path with its bytes, or an empty path and empty list. Files below
		/// requiredVersion or minimumVersion are dropped. getLatest takes the last (highest)
		/// remaining file; otherwise only an exact requiredVersion match counts. For example, with
		/// revisions 3, 5 and 7, required 5 and minimum 4, files 5 and 7 remain: getLatest gives 7,
		/// otherwise 5. Required 6 with getLatest false returns empty.
		/// </summary>
		private KeyValuePair<string, List<byte>> GetFirmwarePath(string fileName, int requiredVersion = 0, long minimumVersion = 0, bool getLatest = true)
		{
			List<KeyValuePair<string, int>> firmwarePaths = GetFirmwarePaths(fileName);

			if (firmwarePaths.IsNullOrEmpty())
			{
				// No file meets both the required and the minimum version, so callers get an empty
				// path with no bytes rather than an exception.
				return new KeyValuePair<string, List<byte>>(string.Empty, new List<byte>());
			}

			List<KeyValuePair<string, int>> firmwarePaths2 = firmwarePaths.Where(file => file.Value >= requiredVersion && file.Value >= minimumVersion).ToList();

			if (firmwarePaths2.IsNullOrEmpty())
			{
				return new KeyValuePair<string, List<byte>>(string.Empty, new List<byte>());
			}

			if (getLatest)
			{
				return ReadFirmware(firmwarePaths2.Last());
			}

			if (firmwarePaths2.Any(f => f.Value == requiredVersion))
			{
				return ReadFirmware(firmwarePaths2.First(f => f.Value == requiredVersion));
			}

			return new KeyValuePair<string, List<byte>>(string.Empty, new List<byte>());
		}

		/// <summary>
		/// The chosen file's path with its bytes, which the programming steps are handed.
		/// </summary>
		private static KeyValuePair<string, List<byte>> ReadFirmware(KeyValuePair<string, int> file)
		{
			return new KeyValuePair<string, List<byte>>(file.Key, file.Key.FileReadAllBytes());
		}

		/// <summary>
		/// Lists files whose name starts with fileName, ignoring case. The folder is
		/// EnvironmentHandler.FirmwareDirectory when an ICS4 configuration is loaded, otherwise the
		/// public settings firmware folder.
		/// </summary>
		private List<KeyValuePair<string, int>> GetFirmwarePaths(string fileName)
		{
			if (fileName.IsNullOrEmpty())
			{
				return new List<KeyValuePair<string, int>>();
			}

			List<string> files = (Program.FileHandler.ConfigurationFileIcs4 != null ? EnvironmentHandler.FirmwareDirectory : Program.PublicSettings.FirmwareFolder!).DirGetFiles(false).Where(file => new FileInfo(file).Name.StartsWith(fileName, StringComparison.InvariantCultureIgnoreCase)).ToList();

			List<KeyValuePair<string, int>> splittedFiles = new List<KeyValuePair<string, int>>();

			foreach (string file in files)
			{
				// The full path is lowercased, so a name ending "_12.HEX" also matches and yields
				// 12. Files without an underscore-number-hex part are left out.
				Match match = Regex.Match(file.ToLower(), "_(?<version>[0-9]+).hex");

				if (match.Success)
				{
					splittedFiles.Add(new KeyValuePair<string, int>(file, match.Groups["version"].Value.ToInt()));
				}
			}

			if (!splittedFiles.IsNullOrEmpty())
			{
				// Ascending order is what lets callers treat the last entry as the newest
				// revision.
				return splittedFiles.OrderBy(f => f.Value).ToList();
			}

			return new List<KeyValuePair<string, int>>();
		}

		private void WheelchairSerialNumber_LabelClick()
		{
			LogHandler.LogNewSection("WheelchairSerialNumber");

			if (!AskForReadLiveValuesStop())
			{
				return;
			}

			if (!VerifyConnection())
			{
				return;
			}

			// Starts at 0 and is filled by the form. The flag passed in is true on development and
			// co-development PCs.
			Generic<long> input = new Generic<long>(0);
			DialogResult dlgResult = InvokeShowDialog(new LorvatixWheelchairSerialNumberForm(this, input, EnvironmentHandler.RunningOnDevelopmentPc || EnvironmentHandler.RunningOnCoDevelopmentPc));

			if (dlgResult != DialogResult.OK)
			{
				LogHandler.Log("Cancelled");
				return;
			}

			LorvatixDialogResultForm programSerialNumberForm = new LorvatixDialogResultForm(this, false, TranslationKeys.Programming.Translate(), TranslationKeys.Progress_PleaseWait, TranslationKeys.Progress_PleaseWait, false, TranslationKeys.Building);

			ExecuteActionWhenFormIsShown(programSerialNumberForm, delegate
			{
				// Configuration mode is switched on first, then the serial is written as text. The
				// wait form closes only after mode is switched off again. A failure at either
				// write leaves the form open showing the failure message.
				ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(true, delegate (bool modeChanged)
				{
					ConnectionHandler.RnetCommunicationHandler.WriteWheelchairSerialNumber($"{input.Value}", delegate
					{
						LogHandler.Log("New serial number: {0}", input.Value);
						// The label turns red for numbers the global settings reject, which the
						// form accepts on development PCs only.
						bool valid = EnvironmentHandler.GlobalSettings.IsValidSerialNumber(input.Value);
						InvokeSetText(_startInfoControlWheelchairSerialNumber.LabelValue, input.Value.ToString());
						InvokeSetBackColor(_startInfoControlWheelchairSerialNumber.LabelValue, valid ? LorvatixColors.Green : LorvatixColors.Red);
						ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(false, () => InvokeCloseAndDispose(programSerialNumberForm));
					}, delegate (bool dongleNotConnected)
					{
						ShowMessage(programSerialNumberForm, TranslationKeys.CommunicationFailed);
					});
				}, () => ShowMessage(programSerialNumberForm, TranslationKeys.CommunicationFailed));
			});
		}

		private void SerialNumber_Master_LabelClick()
		{
			LogHandler.LogNewSection("MasterSerialNumber");

			// Short-circuit order matters: when serial changes are not allowed, the live-values
			// stop prompt is never shown. A master serial of uint.MaxValue also stops here.
			if (!Program.PublicSettings!.AllowSerialNumberChange || !AskForReadLiveValuesStop() || !WheelchairSystem.MasterVerified || WheelchairSystem.Master == null || WheelchairSystem.Master.SerialNumber == uint.MaxValue)
			{
				return;
			}

			if (!VerifyConnection())
			{
				return;
			}

			// Starts at the current serial, and entering the same value counts as cancelled.
			Generic<long> input = new Generic<long>(WheelchairSystem.Master.SerialNumber);
			// Only RunningOnDevelopmentPc is passed here; the co-development PC is not included.
			DialogResult dlgResult = InvokeShowDialog(new LorvatixNumericInputForm(this, new List<string> { TranslationKeys.Master.Translate(), TranslationKeys.NewSerialNumber.Translate() }, input, EnvironmentHandler.RunningOnDevelopmentPc, false, false, true));

			if (dlgResult != DialogResult.OK || WheelchairSystem.Master.SerialNumber == input.Value)
			{
				LogHandler.Log("Cancelled");
				return;
			}

			LorvatixDialogResultForm programSerialNumberForm = new LorvatixDialogResultForm(this, false, TranslationKeys.Programming.Translate(), TranslationKeys.Progress_PleaseWait, TranslationKeys.Progress_PleaseWait, false, TranslationKeys.Building);

			ExecuteActionWhenFormIsShown(programSerialNumberForm, delegate
			{
				ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(true, delegate (bool modeChanged)
				{
					ConnectionHandler.RnetCommunicationHandler.WriteMasterSerialNumber(input.Value, delegate
					{
						LogHandler.Log("New serial number: {0}", input.Value);
						// Only the text is updated; the master label is not recoloured the way the
						// wheelchair serial label is.
						InvokeSetText(_startInfoControlMasterSerialNumber.LabelValue, input.Value.ToString());
						ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(false, () => InvokeCloseAndDispose(programSerialNumberForm));
					}, delegate (bool dongleNotConnected)
					{
						ShowMessage(programSerialNumberForm, TranslationKeys.CommunicationFailed);
					});
				}, () => ShowMessage(programSerialNumberForm, TranslationKeys.CommunicationFailed));
			});
		}

		private void SerialNumber_Node_labelClick(int systemId)
		{
			LogHandler.LogNewSection($"NodeSerialNumber {systemId}");

			if (!AskForReadLiveValuesStop())
			{
				return;
			}

			if (!VerifyConnection())
			{
				return;
			}

			WheelchairNode? originalNode = WheelchairSystem.Node(systemId);

			// Unlike the master click, the serial-change setting is checked only after the stop
			// prompt and the connection check.
			if (!(Program.PublicSettings!.AllowSerialNumberChange && WheelchairSystem.NodesVerified && originalNode != null))
			{
				return;
			}

			Generic<long> input = new Generic<long>(originalNode.SerialNumber);
			// The caption is taken from column 2 of the node row indexed by SystemId. Column 3 of
			// the same row gets the new serial on success.
			DialogResult dlgResult = InvokeShowDialog(new LorvatixNumericInputForm(this, new List<string> { InvokeGetText(_statusTableNodes[2, originalNode.SystemId]), TranslationKeys.NewSerialNumber.Translate() }, input, EnvironmentHandler.RunningOnDevelopmentPc, false, false, true));

			if (dlgResult != DialogResult.OK || originalNode.SerialNumber == input.Value)
			{
				LogHandler.Log("Cancelled");
				return;
			}

			// Rejects a serial already held by any node. The node's own current value was already
			// turned away above.
			if (WheelchairSystem.Nodes.Any(node => node.SerialNumber == input.Value))
			{
				ShowMessage(TranslationKeys.AlreadyInLibrary.Translate(input.Value));
				return;
			}

			LorvatixDialogResultForm programSerialNumberForm = new LorvatixDialogResultForm(this, false, TranslationKeys.Programming.Translate(), TranslationKeys.Progress_PleaseWait, TranslationKeys.Progress_PleaseWait, false, TranslationKeys.Building);

			ExecuteActionWhenFormIsShown(programSerialNumberForm, delegate
			{
				// Node serials are written directly, without the configuration mode switches used
				// for the wheelchair and master serials.
				ConnectionHandler.RnetCommunicationHandler.WriteNodeSerialNumber(originalNode.SystemId, input.Value, delegate
				{
					LogHandler.Log("New serial number: {0}", input.Value);
					InvokeSetText(_statusTableNodes[3, originalNode.SystemId], input.Value.ToString());
					InvokeCloseAndDispose(programSerialNumberForm);
				}, () => ShowMessage(programSerialNumberForm, TranslationKeys.CommunicationFailed));
			});
		}

		/// <summary>
		/// Acts as a toggle on _readLiveValueState. A click while CancellingReadingStatus matches
		/// no case and does nothing.
		/// </summary>
		private void ReadLiveStatus_ButtonClick()
		{
			LogHandler.LogNewSection("ReadLiveStatus");

			switch (_readLiveValueState)
			{
				case ReadLiveValuesStates.NotReading:
					// With no configuration loaded, this only logs and shows the user nothing.
					if (Program.FileHandler.ConfigurationFileIcs3 == null && Program.FileHandler.ConfigurationFileIcs4 == null)
					{
						LogHandler.Log("No config file loaded");
						return;
					}

					if (!WheelchairSystem.MasterVerified || !WheelchairSystem.NodesVerified)
					{
						LogHandler.Log("System not yet verified");
						ShowMessage(TranslationKeys.MakeSureVerificationIsDone.Translate());
						return;
					}

					if (!VerifyConnection())
					{
						return;
					}

					// State and button change before connecting, so a second click during the read
					// goes to the cancel branch.
					_readLiveValueState = ReadLiveValuesStates.ReadingStatus;
					InvokeSetTextAndToolTip(_statusButtonReadLiveValues, TranslationKeys.Actions_Stop, TranslationKeys.ReadingLiveValues);

					Action<string> stopAction = delegate (string message)
					{
						ReadLiveStatus_Stop(message);
					};

					Action action = delegate
					{
						// Configuration mode is requested on only when an ICS3 configuration is
						// loaded; with ICS4 it is written as off. The read then continues in
						// ReadLiveStatus_HandleWheelchairSerialNumber, and any failure ends it
						// through ReadLiveStatus_Stop.
						ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(Program.FileHandler.ConfigurationFileIcs3 != null, delegate (bool modeChanged)
						{
							ConnectionHandler.RnetCommunicationHandler.ReadWheelchairSerialNumber(delegate (string serial)
							{
								ReadLiveStatus_HandleWheelchairSerialNumber(serial);
							}, () => ReadLiveStatus_Stop(TranslationKeys.CommunicationFailed.Translate()));
						}, () => ReadLiveStatus_Stop(TranslationKeys.CommunicationFailed.Translate()));
					};

					ConnectToPortAndExecuteAction(stopAction, action, true);
					break;

				case ReadLiveValuesStates.ReadingStatus:
					_readLiveValueState = ReadLiveValuesStates.CancellingReadingStatus;
					break;

				case ReadLiveValuesStates.ReadingSettings:
				case ReadLiveValuesStates.CancellingReadingSettings:
					AskForReadLiveValuesStop();
					break;
			}
		}

		#endregion

		#endregion
	}
}
