/*
 * Builds, lays out and clears the Status and Settings tabs of the main form. The Status side
 * positions its buttons, info groups and tables from the host panel's current size, and switches
 * between an IC3 layout and an ICS4 tabbed layout. The Settings side creates its buttons and top
 * tab control once, then rebuilds the tabs from whichever configuration file is loaded. Each
 * rebuild fills shared lists of sub-panels, sub tab controls and relocate and reload actions,
 * which the redraw and reload methods replay and Settings_ClearInfo empties. Methods that touch
 * controls re-run themselves on the UI thread through Invoke when called from elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using MiriRio;
using static MiriRio.Delegates;

namespace WheelchairBuilder
{
	public partial class MainForm : LorvatixMainForm
	{
		#region Status panel

		#region Status panel methods

		/// <summary>
		/// Button width comes from four equal slots with five 10-pixel gaps, but only three buttons
		/// are sized here, and the checkbox takes the fourth slot.
		/// </summary>
		void Status_RedrawPanel()
		{
			int xOffset = 10;
			int buttonCount = 4;
			// Example: a 850-pixel panel gives (850 - 5 * 10) / 4 = 200 pixels per button.
			int buttonWidth = (_panelOfTabButtonStatus.Width - (buttonCount + 1) * xOffset) / buttonCount;

			InvokeRedraw(buttonWidth, Fonts.ButtonRegular, new LorvatixButton[] { _statusButtonVerifySystem, _statusButtonUpdateSystem, _statusButtonReadLiveValues });
			InvokeRedraw(_statusCheckBoxWriteSettings, Fonts.Regular, buttonWidth);

			_statusButtonVerifySystem.Location = new Point(xOffset, xOffset);
			_statusButtonUpdateSystem.Location = new Point(_statusButtonVerifySystem.Right + xOffset, xOffset);
			_statusButtonReadLiveValues.Location = new Point(_statusButtonUpdateSystem.Right + xOffset, xOffset);
			// The checkbox is centered horizontally in the fourth slot, and vertically on the
			// button row by the regular font's height.
			_statusCheckBoxWriteSettings.Location = new Point(_statusButtonReadLiveValues.Right + xOffset + (buttonWidth - _statusCheckBoxWriteSettings.Width) / 2, _statusButtonReadLiveValues.Top + (_statusButtonReadLiveValues.Height - Fonts.Regular.Height) / 2);

			// IC3 panels

			int nameWidth = 225 + _extraNameValueWidth;
			int valueWidth = 250 + _extraNameValueWidth;
			// The groups are resized before being positioned, because the centering below reads
			// their new Width and Height.
			InvokeRedraw(nameWidth, valueWidth, new LorvatixInfoControlGroup[] { _statusInfoControlGroupMaster, _statusInfoControlGroupIcs4SystemStatus });

			LorvatixFont headeFont = Fonts.Bold;
			LorvatixFont rowHeaderFont = Fonts.Bold;
			LorvatixFont rowFont = Fonts.Regular;
			// Eight column widths, each widened by the same _extraColumnWidth.
			List<int> columnWidths = new List<int>() {
				30 + _extraColumnWidth, 150 + _extraColumnWidth, 175 + _extraColumnWidth,
				100 + _extraColumnWidth, 110 + _extraColumnWidth, 100 + _extraColumnWidth, 100 + _extraColumnWidth,
				200 + _extraColumnWidth
			};

			InvokeRedraw(headeFont, rowHeaderFont, rowFont, columnWidths, new LorvatixTable[] { _statusTableNodes });

			// The space left below the buttons is split into three equal gaps: above the master
			// group, between it and the node table, and below the table. Example: height 700,
			// button bottom 50, group 200, table 300 gives (700 - 50 - 200 - 300) / 3 = 50.
			// Integer division drops remainders, and the result turns negative if the contents are
			// taller than the panel.
			int yOffset = (_panelOfTabButtonStatus.Height - _statusButtonVerifySystem.Bottom - _statusInfoControlGroupMaster.Height - _statusTableNodes.Height) / 3;

			_statusInfoControlGroupMaster.Location = new Point((_panelOfTabButtonStatus.Width - _statusInfoControlGroupMaster.Width) / 2, _statusButtonVerifySystem.Bottom + yOffset);
			_statusTableNodes.Location = new Point((_panelOfTabButtonStatus.Width - _statusTableNodes.Width) / 2, _statusInfoControlGroupMaster.Bottom + yOffset);

			//Redraw ICS4 status panels

			_statusTabControlPanelIcs4.Location = new Point(xOffset, _statusButtonVerifySystem.Bottom + xOffset);
			// The ICS4 tab panel fills the area under the buttons with 10-pixel margins: the
			// height loses the button height plus three margins (top, between, bottom).
			_statusTabControlPanelIcs4.Size = new Size(_panelOfTabButtonStatus.Width - 2 * xOffset, _panelOfTabButtonStatus.Height - _statusButtonVerifySystem.Height - 3 * xOffset);
			InvokeRedraw(MiriRio.Fonts.ButtonLowRegularSmall, _statusTabControlIcs4);

			// The same three-gap split is applied inside the system configuration page.
			yOffset = (_statusPanelIcs4SystemConfiguration.Height - _statusInfoControlGroupIcs4SystemStatus.Height - _statusTableErrorCodes.Height) / 3;
			_statusInfoControlGroupIcs4SystemStatus.Location = new Point((_statusPanelIcs4SystemConfiguration.Width - _statusInfoControlGroupIcs4SystemStatus.Width) / 2, yOffset);
			_statusTableErrorCodes.Location = new Point((_statusPanelIcs4SystemConfiguration.Width - _statusTableErrorCodes.Width) / 2, _statusInfoControlGroupIcs4SystemStatus.Bottom + yOffset);

			_statusTableSeatStatus.Location = new Point((_statusPanelIcs4SeatStatus.Width - _statusTableSeatStatus.Width) / 2, xOffset);

			// Here yOffset is a horizontal gap: the page width minus both tables, split into left,
			// middle and right gaps. Both tables share the actuator table's vertically centered
			// Top.
			yOffset = (_statusPanelIcs4LinStatus.Width - _statusTableActuators.Width - _statusTableSwitchboxes.Width) / 3;
			_statusTableActuators.Location = new Point(yOffset, (_statusPanelIcs4LinStatus.Height - _statusTableActuators.Height) / 2);
			_statusTableSwitchboxes.Location = new Point(_statusTableActuators.Right + yOffset, _statusTableActuators.Top);

			_statusTableNodeConfiguration.Location = new Point((_statusPanelIcs4LinConfiguration.Width - _statusTableNodeConfiguration.Width) / 2, xOffset);
		}

		/// <summary>
		/// Resets the model and the display together: the master is re-initialized, nodes are
		/// removed, and both verified flags drop to false, so status must be read and verified
		/// again.
		/// </summary>
		void Status_ClearInfo()
		{
			// When called off the UI thread, it queues itself on the UI thread through Invoke and
			// returns, so the body only runs on the thread that owns the form.
			if (InvokeRequired)
			{
				Invoke(new Empty(Status_ClearInfo));
				return;
			}

			WheelchairSystem.Master.Initialize();
			WheelchairSystem.Nodes.Clear();

			WheelchairSystem.MasterVerified = false;
			WheelchairSystem.NodesVerified = false;

			#region IC3 status panels

			InvokeReset(new LorvatixInfoControlGroup[] { _statusInfoControlGroupMaster, _statusInfoControlGroupIcs4SystemStatus });
			InvokeReset(_statusInfoControlCharging, TranslationKeys.NotActive);
			// Charging resets to the not-active text, but brake release resets to the active text.
			InvokeReset(_statusInfoControlBrakeRelease, TranslationKeys.Active);
			InvokeReset(new LorvatixTable[] { _statusTableNodes, _statusTableErrorCodes, _statusTableSeatStatus, _statusTableActuators, _statusTableSwitchboxes, _statusTableNodeConfiguration });

			#endregion IC3 status panels
		}

		/// <summary>
		/// This method and Status_ActivateIcs4 set the same five controls to opposite visibility.
		/// The backup button and the ICS4 tab panel only show for ICS4.
		/// </summary>
		void Status_ActivateIcs3()
		{
			if (InvokeRequired)
			{
				Invoke(new Empty(Status_ActivateIcs3));
				return;
			}
			_statusButtonBackupSystem.Visible = false;
			_statusCheckBoxWriteSettings.Visible = true;
			_statusInfoControlGroupMaster.Visible = true;
			_statusTableNodes.Visible = true;
			_statusTabControlPanelIcs4.Visible = false;
		}

		void Status_ActivateIcs4()
		{
			if (InvokeRequired)
			{
				Invoke(new Empty(Status_ActivateIcs4));
				return;
			}
			_statusButtonBackupSystem.Visible = true;
			_statusCheckBoxWriteSettings.Visible = false;
			_statusInfoControlGroupMaster.Visible = false;
			_statusTableNodes.Visible = false;
			_statusTabControlPanelIcs4.Visible = true;
		}

		#endregion Status panel methods

		#endregion Status panel

		#region Settings panel

		#region Settings panel methods

		/// <summary>
		/// Creates the Settings controls. It must run before Settings_RedrawPanel, which only moves
		/// and resizes these same fields. Each button is placed at the previous button's Right plus
		/// the gap.
		/// </summary>
		void Settings_InitializePanel()
		{
			int xOffset = 10;
			int buttonCount = 4;
			int buttonWidth = (_panelOfTabButtonSettings.Width - (buttonCount + 1) * xOffset) / buttonCount;

			_panelOfTabButtonSettings.Controls.Add(_settingsButtonReadFromIcs = new LorvatixButton(ToolTip, xOffset, xOffset, buttonWidth, Fonts.ButtonRegular, new TranslationObject(TranslationKeys.Actions_ReadFromIcs, TranslationKeys.ReadFromIcsToolTip),
				(args) => { ReadSettings_ButtonClick(null, null, true); }, true, false
			));
			// After writing, the callback gets whether anything was written. If so, status info is
			// cleared, and when not connected to ICS4 a reset runs with the backup prompt as its
			// continuation. With ICS4 connected, nothing more happens. If nothing was written, the
			// backup prompt is offered at once.
			_panelOfTabButtonSettings.Controls.Add(_settingsButtonWriteToIcs = new LorvatixButton(ToolTip, _settingsButtonReadFromIcs.Right + xOffset, xOffset, buttonWidth, Fonts.ButtonRegular, new TranslationObject(TranslationKeys.Actions_WriteToIcs, TranslationKeys.WriteToIcsToolTip),
				(args) => { WriteSettings_ButtonClick(true, (anythingWritten) => { if (anythingWritten) { Status_ClearInfo(); if (!ConnectionHandler.ConnectedToIcs4) { Reset(false, true, Settings_BackupAfterWriteSettingsToIcs); } } else { Settings_BackupAfterWriteSettingsToIcs(); } }, null); }, true, false
			));
			_panelOfTabButtonSettings.Controls.Add(_settingsButtonReadLiveValues = new LorvatixButton(ToolTip, _settingsButtonWriteToIcs.Right + xOffset, xOffset, buttonWidth, Fonts.ButtonRegular, new TranslationObject(TranslationKeys.ReadLiveValues, TranslationKeys.ReadLiveValuesToolTip),
				(args) => { ReadLiveSettings_ButtonClick(); }, true, false
			));
			// The empty path argument leaves the file choice to the save routine. A saved file is
			// then opened as the configuration, and a missing choice shows a message.
			_panelOfTabButtonSettings.Controls.Add(_settingsButtonSaveAsConfigFile = new LorvatixButton(ToolTip, _settingsButtonReadLiveValues.Right + xOffset, xOffset, buttonWidth, Fonts.ButtonRegular, new TranslationObject(TranslationKeys.SaveAsConfigurationFile, TranslationKeys.SaveAsConfigurationFileToolTip),
				(args) => { SaveAsConfigFile_ButtonClick(string.Empty, (file) => OpenOtherConfigFile_ButtonClick(file, null), () => ShowMessage(TranslationKeys.NoFileSelected.Translate())); }, true, false
			));

			// The panel uses the same position and size rules as Settings_RedrawPanel, so both
			// calculations must be kept in step.
			_panelOfTabButtonSettings.Controls.Add(_settingsTabControlPanel = new LorvatixPanel()
			{
				Location = new Point(xOffset, _settingsButtonReadFromIcs.Bottom + xOffset),
				Size = new Size(_panelOfTabButtonSettings.Width - 2 * xOffset, _panelOfTabButtonSettings.Height - _settingsButtonReadFromIcs.Height - 3 * xOffset),
				BorderStyle = BorderStyle.FixedSingle
			});
			// The top tab control lives in that panel. Its tabs are added later by
			// Settings_DisplayAll.
			_settingsTabControl = new LorvatixTabControl(_settingsTabControlPanel);
		}

		void Settings_RedrawPanel()
		{
			int xOffset = 10;
			int buttonCount = 4;
			int buttonWidth = (_panelOfTabButtonSettings.Width - (buttonCount + 1) * xOffset) / buttonCount;

			InvokeRedraw(buttonWidth, Fonts.ButtonRegular, new LorvatixButton[] { _settingsButtonReadFromIcs, _settingsButtonWriteToIcs, _settingsButtonReadLiveValues, _settingsButtonSaveAsConfigFile });
			_settingsButtonReadFromIcs.Location = new Point(xOffset, xOffset);
			_settingsButtonWriteToIcs.Location = new Point(_settingsButtonReadFromIcs.Right + xOffset, xOffset);
			_settingsButtonReadLiveValues.Location = new Point(_settingsButtonWriteToIcs.Right + xOffset, xOffset);
			_settingsButtonSaveAsConfigFile.Location = new Point(_settingsButtonReadLiveValues.Right + xOffset, xOffset);

			_settingsTabControlPanel.Location = new Point(xOffset, _settingsButtonReadFromIcs.Bottom + xOffset + 0);
			_settingsTabControlPanel.Size = new Size(_panelOfTabButtonSettings.Width - 2 * xOffset, _panelOfTabButtonSettings.Height - _settingsButtonReadFromIcs.Height - 3 * xOffset);

			// Tab content is only redrawn, and registered relocate actions only replayed, while
			// the Settings tab button is enabled.
			if (_tabButtonSettings.IsEnabled)
			{
				InvokeRedraw(Fonts.ButtonLowRegularSmall, _settingsTabControl);
				InvokeRedraw(Fonts.ButtonLowRegularSmall, _settingsSubTabControls.ToArray());

				foreach (var relocate in _settingsRelocateActions)
				{
					relocate.Execute();
				}
			}
		}

		/// <summary>
		/// Undoes everything the show-content methods registered. Sub-panels are disposed, each
		/// entry's UiLabel reference is dropped, sub tab controls are disposed from last to first,
		/// the top tab control is cleared, and the three action lists are emptied. Empty lists make
		/// each step a no-op.
		/// </summary>
		void Settings_ClearInfo()
		{
			if (InvokeRequired)
			{
				Invoke(new Empty(Settings_ClearInfo));
				return;
			}
			foreach (var subPanel in _settingsSubPanels)
			{
				subPanel.Dispose();
			}
			_settingsSubPanels.Clear();

			foreach (var entry in _settingsEntriesWithControl)
			{
				entry.UiLabel = null;
			}
			_settingsEntriesWithControl.Clear();
			for (int i = _settingsSubTabControls.Count - 1; i >= 0; i--)
			{
				_settingsSubTabControls[i].Dispose();
			}
			_settingsSubTabControls.Clear();
			_settingsTabControl.Clear();
			for (int i = 0; i < _settingsRelocateActions.Count; i++)
			{
				_settingsRelocateActions[i] = null;
			}
			_settingsRelocateActions.Clear();
			for (int i = 0; i < _settingsReloadAllActions.Count; i++)
			{
				_settingsReloadAllActions[i] = null;
			}
			_settingsReloadAllActions.Clear();

			for (int i = 0; i < _settingsReloadIdActions.Count; i++)
			{
				_settingsReloadIdActions[i] = default(KeyValuePair<uint, Action>);
			}
			_settingsReloadIdActions.Clear();
		}

		/// <summary>
		/// Painting of the Settings panel is suspended while the tabs are cleared and rebuilt, then
		/// resumed. An ICS3 file takes precedence if both are loaded. With neither loaded, the tabs
		/// stay empty.
		/// </summary>
		void Settings_DisplayAll()
		{
			if (InvokeRequired)
			{
				Invoke(new Empty(Settings_DisplayAll));
				return;
			}

			InvokeSuspendPaint(_panelOfTabButtonSettings);

			Settings_ClearInfo();

			if (Program.FileHandler.ConfigurationFileIcs3 != null)
			{
				Settings_Ics3_ShowContent(_settingsTabControl, Program.FileHandler.ConfigurationFileIcs3.SectionsToDiplay);
			}
			else if (Program.FileHandler.ConfigurationFileIcs4 != null)
			{
				Settings_Ics4_ShowContent(_settingsTabControl, Program.FileHandler.ConfigurationFileIcs4);
			}
			InvokeResumePaint(_panelOfTabButtonSettings);
		}

		void Settings_ReloadAll()
		{
			if (InvokeRequired)
			{
				Invoke(new Empty(Settings_ReloadAll));
				return;
			}

			// Runs every registered reload action in the order it was added.
			foreach (var reload in _settingsReloadAllActions)
			{
				reload.Execute();
			}
		}

		/// <summary>
		/// Runs only the reload actions whose key equals id. Several actions may share an id, and
		/// no match does nothing. The id is passed along when marshalling to the UI thread.
		/// </summary>
		void Settings_ReloadId(uint id)
		{
			if (InvokeRequired)
			{
				Invoke(new Generic<uint>(Settings_ReloadId), id);
				return;
			}

			foreach (var reload in _settingsReloadIdActions.Where(x => x.Key == id))
			{
				reload.Value.Execute();
			}
		}

		/// <summary>
		/// Runs on the thread that calls it, often a link's reply thread: the question and the
		/// file dialog show on the UI thread by themselves, and the read's dialog
		/// (ExecuteActionWhenFormIsShown) does not hold that thread, whose replies the read needs.
		/// </summary>
		void Settings_BackupAfterWriteSettingsToIcs()
		{
			// A declined question is logged and ends the backup without any dialog.
			if (!ShowQuestion(TranslationKeys.DoYouWantToCreateBackupOfUpdatedSystem.Translate()))
			{
				LogHandler.Log("No backup created");
				return;
			}

			// The default name is taken from the loaded ICS3 file, else from the ICS4 file, else
			// left empty. Filters are "description|pattern" pairs: ICS3 gets its own filter, plus
			// the ICS4 one on development PCs, and otherwise only the ICS4 filter is offered.
			string file = SaveFileDialog(TranslationKeys.Save, Program.PublicSettings.BackupFolder, Program.FileHandler.ConfigurationFileIcs3 != null ? Program.FileHandler.ConfigurationFileIcs3.FilePath.FileGetName(false) : Program.FileHandler.ConfigurationFileIcs4 != null ? Program.FileHandler.ConfigurationFileIcs4.FilePath.FileGetName(false) : string.Empty,
				Program.FileHandler.ConfigurationFileIcs3 != null ? (EnvironmentHandler.RunningOnDevelopmentPc || EnvironmentHandler.RunningOnCoDevelopmentPc ? string.Format("{0}|{1}|{2}|{3}", TranslationKeys.IcsConfigurationContent.Translate(), Filters.Ics3Cfg, TranslationKeys.IcsNodeConfigurationContent.Translate(), Filters.Ics4Cfg) : string.Format("{0}|{1}", TranslationKeys.IcsConfigurationContent.Translate(), Filters.Ics3Cfg)) : string.Format("{0}|{1}", TranslationKeys.IcsNodeConfigurationContent.Translate(), Filters.Ics4Cfg),
				false);
			// Cancelling the dialog leaves the settings unread and nothing saved.
			if (file.IsNullOrEmpty()) { return; }

			// The settings are read back and saved to the chosen file, then the status is verified
			// again.
			ReadSettings_ButtonClick(() => SaveAsConfigFile_ButtonClick(file, saved => Verify_ButtonClick(true), null), null, false);
		}

		#region Show content

		/// <summary>
		/// Builds one tab per entry the user may see (UserLevel &lt;= ViewLevel). An entry whose
		/// sub-entries all lack both Value and Type is a group: it gets a nested tab control,
		/// filled either by the function layout (for WheelchairDefinition) or recursively by this
		/// method. Any other entry is drawn as fields on its scroll panel through the panel
		/// overload.
		/// </summary>
		void Settings_Ics3_ShowContent(LorvatixTabControl tabControl, List<ConfigurationFileEntry> entries)
		{
			foreach (var entry in entries.Where(e => Program.UserLevel <= e.ViewLevel))
			{
				LorvatixScrollPanel panel = new LorvatixScrollPanel();
				LorvatixTabButton tabButton = new LorvatixTabButton(ToolTip, panel, Fonts.ButtonLowRegularSmall, new TranslationObject(entry.LabelToDisplay, entry.LabelToDisplay) { ForceToolTip = true }, true, false) { TrimText = true };
				InvokeAddTabButton(tabControl, tabButton);

				// All is true for an empty list, so an entry with no sub-entries gets a tab with
				// an empty panel.
				if (entry.SubEntries.All(e => e.Value.IsNullOrEmpty() && e.Type.IsNullOrEmpty()))
				{
					if (entry.SubEntries.Count > 0)
					{
						LorvatixTabControl tcAnt = new LorvatixTabControl(panel);
						_settingsSubTabControls.Add(tcAnt);

						if (entry.IcsSubGroup.Equals("WheelchairDefinition", StringComparison.InvariantCultureIgnoreCase))
						{
							Settings_Ics3_ShowFunctions(tcAnt, entry.SubEntries);
						}
						else
						{
							Settings_Ics3_ShowContent(tcAnt, entry.SubEntries);
						}
					}
				}
				else
				{
					// _yOffset is the shared running vertical position used while placing fields,
					// so it is reset to 5 before each panel.
					_yOffset = 5; // startOffset
					_settingsSubPanels.Add(panel);
					Settings_Ics3_ShowContent(panel, entry.SubEntries);
				}
			}
		}

		/// <summary>
		/// Each visible function gets a tab holding its own tab control, with one tab per visible
		/// sub-entry. Node sub-entries get their fields drawn, FuncID gets a single numeric
		/// name/value row at the current _yOffset, and any other name gets an empty tab that is not
		/// registered in _settingsSubPanels.
		/// </summary>
		void Settings_Ics3_ShowFunctions(LorvatixTabControl tabControl, List<ConfigurationFileEntry> functions)
		{
			foreach (var func in functions.Where(e => Program.UserLevel <= e.ViewLevel))
			{
				LorvatixScrollPanel panel = new LorvatixScrollPanel();
				InvokeAddTabButton(tabControl, new LorvatixTabButton(ToolTip, panel, Fonts.ButtonLowRegularSmall, new TranslationObject(func.LabelToDisplay, func.LabelToDisplay) { ForceToolTip = true }, true, false) { TrimText = true }
				);
				LorvatixTabControl tcSub = new LorvatixTabControl(panel);
				_settingsSubTabControls.Add(tcSub);

				_yOffset = 5; // startOffset
				foreach (var entry in func.SubEntries.Where(e => Program.UserLevel <= e.ViewLevel))
				{
					LorvatixScrollPanel almostLastNode = new LorvatixScrollPanel();
					InvokeAddTabButton(tcSub, new LorvatixTabButton(ToolTip, almostLastNode, Fonts.ButtonLowRegularSmall, new TranslationObject(entry.LabelToDisplay, entry.LabelToDisplay) { ForceToolTip = true }, true, false) { TrimText = true }
					);
					// Reset per sub-entry so each tab's fields start at the top.
					_yOffset = 5;
					if (entry.Name.Equals("Node", StringComparison.InvariantCultureIgnoreCase))
					{
						_settingsSubPanels.Add(almostLastNode);
						Settings_Ics3_ShowContent(almostLastNode, entry.SubEntries);
					}
					else if (entry.Name.Equals("FuncID", StringComparison.InvariantCultureIgnoreCase))
					{
						_settingsSubPanels.Add(almostLastNode);
						Settings_Ics3_ShowNameValueNumeric(almostLastNode, _yOffset, entry.Name, entry);
					}
				}
			}
		}

		#endregion Show content

		#endregion Settings panel methods

		#endregion Settings panel
	}
}
