/*
 * Drives three main-form actions on configuration files: finding a backup by serial number and
 * opening a local copy of it, saving the loaded configuration under a chosen path, and preparing
 * the settings and status tabs once a configuration is loaded. Each entry point re-invokes itself
 * on the UI thread when called from another thread. The open and save paths do their work inside a
 * progress dialog through ExecuteActionWhenFormIsShown. They then hand the result on to
 * OpenOtherConfigFile_ButtonClick or to the caller's callbacks. Where both loaded configurations
 * in Program.FileHandler are tested, the ICS3 one is checked before the ICS4 one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Sockets;
using System.Drawing.Printing;
using System.Windows.Forms;
using MiriRio;

namespace WheelchairBuilder
{
	public partial class MainForm : LorvatixMainForm
	{
		#region Open / save configuration files
		private void OpenBackupConfigFile_ButtonClick()
		{
			// The early return after Invoke stops the body from running a second time on the
			// calling thread.
			if (InvokeRequired)
			{
				Invoke(new Delegates.Empty(OpenBackupConfigFile_ButtonClick));
				return;
			}

			LogHandler.LogNewSection("OpenBackupConfigFile");

			// If the user does not agree to stop reading live values, the action ends before any
			// dialog appears.
			if (!AskForReadLiveValuesStop())
				return;

			// Set by the search inside the second dialog and read after its loop; it keeps its
			// initial value when no folder yields a match.
			var _file = string.Empty;

			var _form = new LorvatixDialogResultForm(this, false, TranslationKeys.info.Translate(), TranslationKeys.done, TranslationKeys.done, false, TranslationKeys.this_form_will_close_automatically_when_done);
			ExecuteActionWhenFormIsShown(_form, () =>
			{
				// This only checks that at least one backup finder folder exists; the search below
				// still goes through every folder in the list.
				var _dirExists = false;
				foreach (var _folder in Program.PublicSettings.BackupFinderFolders)
				{
					if (_folder.DirExists())
					{
						_dirExists = true;
						break;
					}
				}

				if (!_dirExists)
				{
					ShowMessage(_form, TranslationKeys.this_backup_folder_does_not_exist);
					return;
				}

				// The progress form is closed before the serial number dialog opens, and a fresh
				// one is created if the user confirms.
				InvokeCloseAndDispose(_form);

				// The input form writes the entered number into _serial.Value, which the search
				// reads.
				var _serial = new DialogResults.Generic<long>(0);
				var _dialogResult = InvokeShowDialog(new LorvatixNumericInputForm(this, new List<TranslationKeys>() { TranslationKeys.please_enter_serial_number, TranslationKeys.this_form_will_close_automatically_after_2_seconds }, _serial, false, false, false, true));

				// Any result other than OK ends the action with no further message.
				if (_dialogResult == DialogResult.OK)
				{
					_form = new LorvatixDialogResultForm(this, false, TranslationKeys.info.Translate(), TranslationKeys.done, TranslationKeys.done, false, TranslationKeys.this_form_will_close_automatically_when_done);
					ExecuteActionWhenFormIsShown(_form, () =>
					{
						// Folders are tried in settings order and the first folder with any match
						// wins. Within a folder a .zip match beats an .icscfg match, and the last
						// entry of the result list is taken.
						foreach (var _folder in Program.PublicSettings.BackupFinderFolders)
						{
							var _list = ProducedOrder.Search(_folder, _serial.Value, ".zip");
							if (_list.Count > 0)
							{
								_file = _list[_list.Count - 1].Path;
								break;
							}

							_list = ProducedOrder.Search(_folder, _serial.Value, ".icscfg");
							if (_list.Count > 0)
							{
								_file = _list[_list.Count - 1].Path;
								break;
							}
						}

						if (!_file.FileExists())
						{
							LogHandler.Log("File not found");
							ShowMessage(_form, TranslationKeys.this_file_name_extension_is_not_supported);
						}
						else
						{
							var _extractedFile = string.Empty;
							if (_file.FileHasExtension(".zip"))
							{
								// The .icscfg entry is extracted into the backup folder, and a
								// non-empty returned path is required before that extracted file
								// is opened.
								_extractedFile = _file.FileUnzip(Program.PublicSettings.BackupFolder, ".icscfg");
								if (_extractedFile.IsNotNullOrEmpty())
								{
									InvokeCloseAndDispose(_form);
									OpenOtherConfigFile_ButtonClick(_extractedFile, null);
								}
								else
								{
									ShowMessage(_form, TranslationKeys.this_file_could_not_be_unzipped);
								}
							}
							else if (_file.FileHasExtension(".icscfg"))
							{
								// The .icscfg file is copied into the backup folder, so the copy
								// is opened rather than the file in the finder folder. The
								// target's existence afterwards confirms that the copy worked.
								var _dirName = Program.PublicSettings.BackupFolder.DirCombine(_file.FileGetName(true), false);
								_file.FileCopy(_dirName, true);

								if (_dirName.FileExists())
								{
									InvokeCloseAndDispose(_form);
									OpenOtherConfigFile_ButtonClick(_dirName, null);
								}
								else
								{
									LogHandler.Log("Could not copy file");
									ShowMessage(_form, TranslationKeys.file_could_not_be_saved);
								}
							}
							else
							{
								LogHandler.Log("Incorrect extension");
								ShowMessage(_form, TranslationKeys.this_file_name_extension_is_not_supported);
							}
						}
					});
				}
			});
		}

		/// <summary>
		/// Saves the loaded configuration to file, asking for a path when file is null or empty. On
		/// success, actionSucceeded receives the saved path; otherwise actionFailed is called.
		/// </summary>
		private void SaveAsConfigFile_ButtonClick(string file, Action<string> actionSucceeded, Action actionFailed)
		{
			if (InvokeRequired)
			{
				Invoke(new Delegates.Generic<string, Action<string>, Action>(SaveAsConfigFile_ButtonClick), file, actionSucceeded, actionFailed);
				return;
			}

			LogHandler.LogNewSection("SaveConfigFile");

			if (!AskForReadLiveValuesStop())
				actionFailed.Execute();
			else
			{
				if (file.IsNullOrEmpty())
				{
					// The suggested name comes from the ICS3 file, else the ICS4 file. With ICS3
					// loaded, the filter offers ICS3, plus ICS4 on development PCs. Otherwise it
					// offers ICS4 only.
					file = SaveFileDialog(TranslationKeys.save_configuration_file,
						Program.PublicSettings.BackupFolder,
						(Program.FileHandler.ConfigurationFileIcs3 != null) ? Program.FileHandler.ConfigurationFileIcs3.FilePath.FileGetName(false) : ((Program.FileHandler.ConfigurationFileIcs4 != null) ? Program.FileHandler.ConfigurationFileIcs4.FilePath.FileGetName(false) : string.Empty),
						(Program.FileHandler.ConfigurationFileIcs3 != null) ?
						((EnvironmentHandler.RunningOnDevelopmentPc || EnvironmentHandler.RunningOnCoDevelopmentPc) ?
						string.Format("{0}|{1}|{2}|{3}", TranslationKeys.IcsConfigurationContent.Translate(), Filters.Ics3Cfg, TranslationKeys.IcsNodeConfigurationContent.Translate(), Filters.Ics4Cfg) :
						string.Format("{0}|{1}", TranslationKeys.IcsConfigurationContent.Translate(), Filters.Ics3Cfg)) :
						string.Format("{0}|{1}", TranslationKeys.IcsNodeConfigurationContent.Translate(), Filters.Ics4Cfg),
						false, 1);
					// An empty path back from the dialog counts as failure.
					if (file.IsNullOrEmpty())
					{
						actionFailed.Execute();
						return;
					}
				}

				var _form = new LorvatixDialogResultForm(this, false, "Info", TranslationKeys.done, TranslationKeys.this_form_will_close_automatically_when_done, false);
				ExecuteActionWhenFormIsShown(_form, () =>
				{
					try
					{
						// The path is lowercased first, so an upper-case extension also selects
						// the ICS4 branch.
						if (file.ToLower().EndsWith(".ics4cfg"))
						{
							// A loaded ICS3 configuration is converted into a new ICS4 file at
							// this path. If neither configuration is loaded, only the message is
							// shown and neither callback runs.
							if (Program.FileHandler.ConfigurationFileIcs3 != null)
							{
								var _config4 = new ConfigurationFileIcs4(file, Program.FileHandler.ConfigurationFileIcs3);
								_config4.Save("");
							}
							else if (Program.FileHandler.ConfigurationFileIcs4 != null)
							{
								Program.FileHandler.ConfigurationFileIcs4.Save(file);
							}
							else
							{
								ShowMessage(_form, TranslationKeys.something_went_wrong);
								return;
							}
						}
						else
						{
							// Any other extension writes the ICS3 entries to the file.
							Program.FileHandler.ConfigurationFileIcs3.WriteEntries(file);

							// A path missing from the summary (compared case-insensitively) is
							// added with its type. The list is then re-sorted by path and the
							// summary is saved.
							if (!Program.FileHandler.ConfigurationSummaryFile.Files.Any((f) => f.Path.Equals(file, StringComparison.InvariantCultureIgnoreCase)))
							{
								Program.FileHandler.ConfigurationSummaryFile.AddWheelchairType(file, Program.FileHandler.ConfigurationFileIcs3.Type, true);
								Program.FileHandler.ConfigurationSummaryFile.Files = Program.FileHandler.ConfigurationSummaryFile.Files.OrderBy((f) => f.Path).ToList();
								Program.FileHandler.ConfigurationSummaryFile.Save(Program.FileHandler.ConfigurationSummaryFilePath);
							}
						}

						LogHandler.Log("Saved as {0}", file);

						InvokeCloseAndDispose(_form);
						actionSucceeded.Execute(file);
					}
					catch (Exception _e)
					{
						// Any exception is logged with its message, then the form closes and
						// failure is reported.
						LogHandler.Log("Exception: {0} when saving file: {1}", _e.Message, file);
						InvokeCloseAndDispose(_form);
						actionFailed.Execute();
					}
				});
			}
		}
		#endregion

		#region Other
		/// <summary>
		/// Prepares the settings and status tabs for the loaded configuration.
		/// </summary>
		private void Start_InitializeOtherTabs(int tabButtonToActivate)
		{
			if (InvokeRequired)
			{
				Invoke(new Delegates.Generic<int>(Start_InitializeOtherTabs), tabButtonToActivate);
				return;
			}

			// Quick writing is switched off each time the tabs are set up.
			WheelchairSystem.QuickWrite = false;

			// With ICS3 loaded, the tooltip lists the path and the required firmware, model and UI
			// revisions, whereas ICS4 shows only the path. With neither loaded, clearing the
			// status info and displaying the settings still run.
			if (Program.FileHandler.ConfigurationFileIcs3 != null)
			{
				InvokeSetToolTip(_tabButtonSettings, string.Format("{0}\r\nRequired firmware version: {1}\r\nRequired model version: {2}\r\nRequired UI version: {3}",
					Program.FileHandler.ConfigurationFileIcs3.FilePath,
					Program.FileHandler.ConfigurationFileIcs3.Type.FirmwareRevision,
					Program.FileHandler.ConfigurationFileIcs3.Type.ModelRevision,
					Program.FileHandler.ConfigurationFileIcs3.Type.UiRevision));

				Status_ActivateIcs3();
			}
			else if (Program.FileHandler.ConfigurationFileIcs4 != null)
			{
				InvokeSetToolTip(_tabButtonSettings, Program.FileHandler.ConfigurationFileIcs4.FilePath);

				Status_ActivateIcs4();
			}
			Status_ClearInfo();
			Settings_DisplayAll();
			// 1 activates the settings tab and 2 the status tab; any other value enables both and
			// activates neither, and the tab on show stays on show.
			InvokeSetIsEnabledAndIsActive(_tabButtonSettings, true, (tabButtonToActivate == 1) ? true : _tabButtonSettings.IsActive);
			InvokeSetIsEnabledAndIsActive(_tabButtonStatus, true, (tabButtonToActivate == 2) ? true : _tabButtonStatus.IsActive);
		}
		#endregion
	}
}
