/*
 * Runs an automated parameter-validation loop and builds the developer test tab, the main window's
 * menu and tabs, and font sizing from the window size. For each file, the validation chain runs as
 * nested callbacks. It resets every setting, loads the file as a def file, reads all settings
 * back, resets again and runs the builder. It then reads the settings again, compares the two
 * reads and emails the outcome. Each step starts only from the previous step's callback, so files
 * are processed strictly one after another. The settings reset walks _parameterIdSettings.Settings
 * one entry per write callback.
 */
namespace WheelchairBuilder {
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Text;
	using System.Threading;
	using System.Windows.Forms;
	using MiriRio;
	public partial class MainForm : LorvatixMainForm {
		/// <summary>
		/// The list is consumed in place: the first entry is removed and the rest is handed to a
		/// recursive call from each end branch, so the next file starts only after the current one
		/// has finished or been reported.
		/// </summary>
		private void Test_StartTest_ButtonClick(List<string> files) {
			LogHandler.LogNewSection("StartTest");
			// With no files given, the user picks them in a dialog; cancelling ends the run
			// without any message.
			if(files.IsNullOrEmpty()) {
				files = OpenFileDialog(TranslationKeys._Select_parameter_file_to_validate, Program.PublicSettings.OrdersFolder.DirCombine(@"Temp folder"), $"{TranslationKeys.Parameter_files.Translate()}|{Filters.Ics3Def}", true);
				if(files.IsNullOrEmpty()) {
					return;
				}
			}
			if(files.IsNotNullOrEmpty()) {
				var file = files[0];
				files.RemoveAt(0);
				Test_ResetAllSettings_ButtonClick(delegate () {
					DefFile_ButtonClick(file, delegate (ExitCodes exitCode1) {
						// QuestionnaireNotOk and ModelTypeNotOk still let the test continue; any
						// other non-Ok code is emailed as "Invalid" and the file is skipped.
						if(exitCode1 == ExitCodes.Ok || exitCode1 == ExitCodes.QuestionnaireNotOk || exitCode1 == ExitCodes.ModelTypeNotOk) {
							Reset(true, false, delegate () {
								// file1 is the read-back after the def file was loaded; it is
								// later compared with file2, read after the builder has run.
								Test_ReadAllSettings_ButtonClick(delegate (string file1) {
									Test_ResetAllSettings_ButtonClick(delegate () {
										Test_StartWheelchairBuilder_ButtonClick(file, delegate (int exitCode2) {
											// The one-second pause comes before the reset that
											// follows the builder exiting, on the link opened again.
											Thread.Sleep(1000);
											// The link is reopened and the form reset before
											// exitCode2 is inspected, so both branches start from
											// the same state.
											ConnectToPortAndExecuteAction(message => ShowMessage(message), () => Reset(true, false, delegate () {
												if(exitCode2 == 0) {
													Test_ReadAllSettings_ButtonClick(delegate (string file2) {
														// Both outcomes email the file name and the
														// comparison log; only the subject differs
														// ("Success" or "Fail"), and the loop continues
														// either way.
														Test_CompareParameterFiles_ButtonClick([file1, file2], delegate (bool success, string log2) {
															if(success) {
																EmailHandler.SendEmail($"{file}\r\n\r\n{log2}", "Success");
																if(files.IsNotNullOrEmpty()) {
																	Test_StartTest_ButtonClick(files);
																}
																else {
																	ShowMessage("Done!");
																}
															}
															else {
																EmailHandler.SendEmail($"{file}\r\n\r\n{log2}", "Fail");
																if(files.IsNotNullOrEmpty()) {
																	Test_StartTest_ButtonClick(files);
																}
																else {
																	ShowMessage("Done!");
																}
															}
														});
													});
												}
												else {
													// A non-zero builder exit is reported under the
													// subject "Exitcode", with a separate wording when
													// the code equals WheelchairBuilderTimedOut.
													EmailHandler.SendEmail(exitCode2 == (int)ExitCodes.WheelchairBuilderTimedOut ? $"{file}\r\n\r\nWB timed out" : $"{file}\r\n\r\nWB closed with exit code {exitCode2}", "Exitcode");
													if(files.IsNotNullOrEmpty()) {
														Test_StartTest_ButtonClick(files);
													}
													else {
														ShowMessage("Done!");
													}
												}
											}), true);
										}, 600000);
									});
								});
							});
						}
						else {
							EmailHandler.SendEmail($"{file}\r\n\r\n{"Invalid def file"}: {exitCode1}", "Invalid");
							if(files.IsNotNullOrEmpty()) {
								Test_StartTest_ButtonClick(files);
							}
							else {
								ShowMessage("Done!");
							}
						}
					});
				});
			}
			else {
				ShowMessage("Done!");
			}
		}
		/// <summary>
		/// If live reading is not stopped or the connection check fails, it returns before action
		/// runs, which silently ends a running validation chain.
		/// </summary>
		private void Test_ResetAllSettings_ButtonClick(Action action = null) {
			LogHandler.LogNewSection("ResetAllTocs");
			if(!AskForReadLiveValuesStop()) {
				return;
			}
			if(!VerifyConnection()) {
				return;
			}
			WheelchairSystem.QuickWrite = false;
			var form = new LorvatixProgressForm(this, false, "Resetting all settings and parameters...", false, TranslationKeys.Close);
			ExecuteActionWhenFormIsShown(form, () => {
				ConnectToPortAndExecuteAction(message => ShowMessage(form, message), () => {
					// Total is one step per parameter id plus one, while HandleNextSetting adds
					// one per enumerated setting.
					form.Total = _parameterIdSettings.ParameterIds.Count + 1;
					// Configuration mode is switched on first; Settings.Reset rewinds the
					// enumerator so the first MoveNext lands on the first entry.
					ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(true, modeChanged => {
						_parameterIdSettings.Settings.Reset();
						Test_ResetAllSettings_HandleNextSetting(form, action);
					}, () => {
						ShowMessage(form, TranslationKeys.Got_error_message_from_wheelchair);
					});
				}, true);
			});
		}
		/// <summary>
		/// Writes 0 to the current setting, then recurses from the write's callback. Success and
		/// error callbacks both advance, so a failed write does not stop the sweep. When the
		/// enumerator is exhausted, it clears the parameter list and leaves configuration mode.
		/// Only then does it close the progress form and run action.
		/// </summary>
		private void Test_ResetAllSettings_HandleNextSetting(LorvatixProgressForm form, Action action) {
			if(!_parameterIdSettings.Settings.MoveNext()) {
				ConnectionHandler.RnetCommunicationHandler.ClearParameterList(() => {
					ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(false, () => {
						InvokeCloseAndDispose(form);
						action.Execute();
					});
				});
				return;
			}
			var parameterIdSetting = _parameterIdSettings.Settings.Current;
			// X and Y are cast to byte, so values above 255 keep only their low eight bits.
			ConnectionHandler.RnetCommunicationHandler.WriteSettingInt((SettingId)parameterIdSetting.Id, 0, (byte)parameterIdSetting.X, (byte)parameterIdSetting.Y, () => {
				form.Progress += 1;
				Test_ResetAllSettings_HandleNextSetting(form, action);
			}, () => {
				form.Progress += 1;
				Test_ResetAllSettings_HandleNextSetting(form, action);
			});
		}
		private void Test_InitializePanel() {
			var xOffset = 10;
			var buttonsInRow = 4;
			// Fits four buttons and five 10-pixel gaps across the panel; e.g. width 850 gives (850
			// - 50) / 4 = 200 per button.
			var buttonWidth = (_panelOfTabButtonTest.Width - (buttonsInRow + 1) * xOffset) / buttonsInRow;
			_panelOfTabButtonTest.Controls.Add(_buttonResetAll = new LorvatixButton(ToolTip, xOffset, xOffset, buttonWidth, Fonts.ButtonRegular, TranslationKeys.All_settings.ToObject(), args => {
				Test_ResetAllSettings_ButtonClick();
			}));
			// Each button is placed from the previous button's Right, so the creation order fixes
			// the layout: three buttons on the first row, three on the second.
			_panelOfTabButtonTest.Controls.Add(_buttonReadAll = new LorvatixButton(ToolTip, _buttonResetAll.Right + xOffset, xOffset, buttonWidth, Fonts.ButtonRegular, TranslationKeys.All_parameters.ToObject(), args => {
				Test_ReadAllSettings_ButtonClick();
			}));
			// Dropped files are filtered to .xml, and several may be dropped at once, matching the
			// two-file comparison used by the validation chain.
			_panelOfTabButtonTest.Controls.Add(_buttonCompareParameterFiles = new LorvatixDragDropButton(ToolTip, _buttonReadAll.Right + xOffset, xOffset, buttonWidth, Fonts.ButtonRegular, TranslationKeys.Compare_parameters.ToObject(), files => {
				Test_CompareParameterFiles_ButtonClick(files);
			}) {
				Extensions = [".xml"],
				MultipleFilesAllowed = true
			});
			_panelOfTabButtonTest.Controls.Add(_buttonStartWheelchairBuilder = new LorvatixButton(ToolTip, xOffset, _buttonResetAll.Bottom + xOffset, buttonWidth, Fonts.ButtonRegular, TranslationKeys.Start_builder.ToObject(), args => {
				Test_StartWheelchairBuilder_ButtonClick();
			}));
			_panelOfTabButtonTest.Controls.Add(_buttonPrepareOrders = new LorvatixButton(ToolTip, _buttonStartWheelchairBuilder.Right + xOffset, _buttonResetAll.Bottom + xOffset, buttonWidth, Fonts.ButtonRegular, TranslationKeys.Prepare_order_files.ToObject(), args => {
				Test_PrepareOrderFiles();
			}));
			// The method itself is passed as the click handler, so whatever list the button
			// supplies becomes files; an empty or null list leads to the file dialog.
			_panelOfTabButtonTest.Controls.Add(_buttonStartTest = new LorvatixButton(ToolTip, _buttonPrepareOrders.Right + xOffset, _buttonResetAll.Bottom + xOffset, buttonWidth, Fonts.ButtonRegular, TranslationKeys.Validate_parameters.ToObject(), Test_StartTest_ButtonClick));
		}
		private void Test_RedrawPanel() {
			var xOffset = 10;
			var buttonsInRow = 4;
			// Sizes are applied by InvokeRedraw before the locations below, because each location
			// reads the previous button's new Right and Bottom.
			var buttonWidth = (_panelOfTabButtonStart.Width - (buttonsInRow + 1) * xOffset) / buttonsInRow;
			InvokeRedraw(buttonWidth, Fonts.ButtonRegular, _buttonResetAll, _buttonReadAll, _buttonCompareParameterFiles, _buttonStartWheelchairBuilder, _buttonPrepareOrders, _buttonStartTest);
			_buttonResetAll.Location = new Point(xOffset, xOffset);
			_buttonReadAll.Location = new Point(_buttonResetAll.Right + xOffset, xOffset);
			_buttonCompareParameterFiles.Location = new Point(_buttonReadAll.Right + xOffset, xOffset);
			_buttonStartWheelchairBuilder.Location = new Point(xOffset, _buttonResetAll.Bottom + xOffset);
			_buttonPrepareOrders.Location = new Point(_buttonStartWheelchairBuilder.Right + xOffset, _buttonResetAll.Bottom + xOffset);
			_buttonStartTest.Location = new Point(_buttonPrepareOrders.Right + xOffset, _buttonResetAll.Bottom + xOffset);
		}
		private readonly List<KeyValuePair<KeyValuePair<LorvatixScrollPanel, LorvatixPictureBox>, KeyValuePair<LorvatixButton, LorvatixTable>>> _switchboxControls = [];
		private List<FileDescription> _configFiles = [];
		private List<FileDescription> _subFiles = [];
		/// <summary>
		/// _nameWidth and _valueWidth are only starting values; SetFonts overwrites both from the
		/// window size.
		/// </summary>
		private int _xOffset = 5;
		private int _xTableOffset = 2;
		private int _yOffset = 5;
		private int _yOffsetExtra = 2;
		private int _nameWidth = 260;
		private int _valueWidth = 85;
		private int _valueWidthScale = 3;
		private string _logFilePath = string.Empty;
		private string _configFilePath = string.Empty;
		private StringBuilder _log = new StringBuilder();
		private readonly List<short> _hallSensorA = [];
		private readonly List<short> _hallSensorB = [];
		private string _ics4SelectedProgramFile1 = string.Empty, _ics4SelectedProgramFile2 = string.Empty;
		private uint _bootloaderAttempts = 3;
		private string _rescueWheelchairSerial = string.Empty;
		private int _rescueMasterSerial = -1;
		private string _rescueMasterStoredConfigFile = string.Empty;
		private readonly List<LorvatixTabControl> _settingsSubTabControls = [];
		private readonly List<LorvatixScrollPanel> _settingsSubPanels = [];
		private readonly List<ConfigurationFileEntry> _settingsEntriesWithControl = [];
		private readonly List<Action> _settingsRelocateActions = [];
		private readonly List<Action> _settingsReloadAllActions = [];
		private readonly List<KeyValuePair<uint, Action>> _settingsReloadIdActions = [];
		/// <summary>
		/// Starts with an empty path; its Settings enumerator is what the reset sweep walks.
		/// </summary>
		private ParameterIdSettings _parameterIdSettings = new ParameterIdSettings(string.Empty);
		/// <summary>
		/// Passes two images and five language choices, in this order, to the base form.
		/// </summary>
		public MainForm() : base(Properties.Resources.WheelchairBuilderWhite, Properties.Resources.WB_Transparent, [
			new KeyValuePair<string, Cultures>($"English", Cultures.en),
			new KeyValuePair<string, Cultures>($"Svenska", Cultures.sv),
			new KeyValuePair<string, Cultures>($"Nederlands", Cultures.nl),
			new KeyValuePair<string, Cultures>($"Français", Cultures.fr),
			new KeyValuePair<string, Cultures>($"Deutsch", Cultures.de)
		]) {
		}
		protected override void SetFonts(Size size) {
			// Column widths follow the window width; e.g. 1280 gives 1280 - 15 - 14 - 30 = 1221,
			// so names get 244 and values 122.
			var width = size.Width - 3 * _xOffset - 7 * _xTableOffset - 30;
			_nameWidth = width / 5;
			_valueWidth = width / 10;
			// Both dimensions must reach a tier; 1280x900 gets the medium fonts, while 1500x800
			// drops to small because its height is below 830.
			if(size.Width >= 1450 && size.Height >= 960) {
				_extraColumnWidth = 50;
				_extraNameValueWidth = 70;
				Fonts.SetLarge();
			}
			else if(size.Width >= 1225 && size.Height >= 830) {
				_extraColumnWidth = 25;
				_extraNameValueWidth = 35;
				Fonts.SetMedium();
			}
			else if(size.Width >= 1000 && size.Height >= 720) {
				_extraColumnWidth = 0;
				_extraNameValueWidth = 0;
				Fonts.SetSmall();
			}
			else {
				_extraColumnWidth = 0;
				_extraNameValueWidth = 0;
				Fonts.SetExtraSmall();
			}
		}
		/// <summary>
		/// The Start, Settings and Status tabs are added here. Switchbox appears only on a
		/// development or co-development PC, and Test only on a development PC. All five panels are
		/// still initialized, so their controls exist even when the tab is hidden.
		/// </summary>
		protected override void DefineUi() {
			AddMenuButton("Connectivity", Bitmaps.Usb, TranslationKeys.ToolTips_Connectivity, PictureBoxConnectivity_Click);
			AddMenuButton("Settings", Bitmaps.Settings, TranslationKeys.Settings_menu, PictureBoxSettings_Click);
			AddMenuButton("Restart", Bitmaps.Restart, TranslationKeys.Restart, PictureBoxRestart_Click);
			AddMenuButton("Rescue", Bitmaps.Rescue, TranslationKeys.Rescue, PictureBoxRescueFirmware_Click);
			AddMenuButton("Userlevel", Bitmaps.User, TranslationKeys.Userlevel, PictureBoxUserLevel_Click);
			_tabControlMain = new LorvatixTabControl(PanelBody, [
				_tabButtonStart = new LorvatixTabButton(ToolTip, _panelOfTabButtonStart = new LorvatixPanel(), Fonts.ButtonBold, TranslationKeys.TabButtons_Start.ToObject(), true, true),
				_tabButtonSettings = new LorvatixTabButton(ToolTip, _panelOfTabButtonSettings = new LorvatixPanel(), Fonts.ButtonBold, TranslationKeys.TabButtons_Settings.ToObject(forceToolTip: true)),
				_tabButtonStatus = new LorvatixTabButton(ToolTip, _panelOfTabButtonStatus = new LorvatixPanel(), Fonts.ButtonBold, TranslationKeys.TabButtons_Status.ToObject())
			]);
			_tabButtonSwitchbox = new LorvatixTabButton(ToolTip, _panelOfTabButtonSwitchbox = new LorvatixPanel(), Fonts.ButtonBold, TranslationKeys.TabButtons_Switchbox.ToObject(), true, false);
			_tabButtonTest = new LorvatixTabButton(ToolTip, _panelOfTabButtonTest = new LorvatixPanel(), Fonts.ButtonBold, TranslationKeys.Tests.ToObject(), true, false);
			if(EnvironmentHandler.RunningOnDevelopmentPc || EnvironmentHandler.RunningOnCoDevelopmentPc) {
				_tabControlMain.AddTabButton(_tabButtonSwitchbox);
			}
			if(EnvironmentHandler.RunningOnDevelopmentPc) {
				_tabControlMain.AddTabButton(_tabButtonTest);
			}
			Start_InitializePanel();
			Settings_InitializePanel();
			Status_InitializePanel();
			Switchbox_InitializePanel();
			Test_InitializePanel();
		}
		/// <summary>
		/// The tab control is redrawn first, then each panel in the same order they were
		/// initialized in DefineUi.
		/// </summary>
		protected override void UpdateUi() {
			InvokeRedraw(Fonts.ButtonBold, _tabControlMain);
			Start_RedrawPanel();
			Settings_RedrawPanel();
			Status_RedrawPanel();
			Switchbox_RedrawPanel();
			Test_RedrawPanel();
		}
		protected override void TranslateUi() {
		}
	}
}
