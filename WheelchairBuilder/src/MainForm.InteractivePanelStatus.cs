/*
 * Builds the status tab: four action buttons with a checkbox, a master information group with a
 * 15-row node table, and a bordered four-tab panel that holds the system configuration, seat
 * status, LIN status and LIN configuration views. Sizes and positions come from the host panel's
 * width and height. Several controls are created at a temporary position and moved once their real
 * Width or Height is known. Every created control is kept in a field, and the column index
 * constants name positions in the tables built here.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MiriRio;

namespace WheelchairBuilder
{
    public partial class MainForm : LorvatixMainForm
    {
        #region Status table columns
        // Column indexes of the status tables, in the order their header labels are built below.
        private const int NodesStatusError = 6;
        /// <summary>
        /// Indexes 6 and 7 of the eight-column master node table, which are its last two columns.
        /// </summary>
        private const int NodesStatus = 7;

        /// <summary>
        /// Indexes of the three columns of the error code table: field number, description and
        /// code.
        /// </summary>
        private const int ErrorCodesId = 0;
        private const int ErrorCodesString = 1;
        private const int ErrorCodesStatus = 2;

        /// <summary>
        /// Indexes 0 to 8, one for each of the nine header labels of the seat status table, in the
        /// order they are listed.
        /// </summary>
        private const int SeatStatusId = 0;
        private const int SeatStatusIdString = 1;
        private const int SeatStatusStatus = 2;
        private const int SeatStatusPosition = 3;
        private const int SeatStatusSpeed = 4;
        private const int SeatStatusSpeedMin = 5;
        private const int SeatStatusSpeedMinLimiter = 6;
        private const int SeatStatusSpeedMax = 7;
        private const int SeatStatusSpeedMaxLimiter = 8;

        /// <summary>
        /// Indexes of the three columns of the actuator table: number, position and error code.
        /// </summary>
        private const int ActuatorStatusId = 0;
        private const int ActuatorStatusPosition = 1;
        private const int ActuatorStatusStatus = 2;

        /// <summary>
        /// Indexes of the two columns of the switchbox table: number and status.
        /// </summary>
        private const int SwitchboxStatusId = 0;
        private const int SwitchboxStatusButtons = 1;

        /// <summary>
        /// Indexes 0 to 7 match the eight header labels of the LIN device configuration table, from
        /// number through serial number.
        /// </summary>
        private const int NodeConfigurationNodeId = 0;
        private const int NodeConfigurationNodeLinBus = 1;
        private const int NodeConfigurationNodeType = 2;
        private const int NodeConfigurationNodeActuatorType = 3;
        private const int NodeConfigurationFunctionId = 4;
        private const int NodeConfigurationLabel = 5;
        private const int NodeConfigurationSoftwareVersion = 6;
        private const int NodeConfigurationSerialNumber = 7;
        #endregion

        /// <summary>
        /// Creates and places every status tab control in a fixed order, because later positions
        /// are computed from the Right, Bottom, Width or Height of controls made earlier. It also
        /// wires the node table's click actions and registers the four tab buttons with their tab
        /// control.
        /// </summary>
        private void Status_InitializePanel()
        {
            // Used as the outer margin and as the gap between neighbouring controls throughout the
            // method.
            const int spacing = 10;

            var columns = 4;
            // Four equal buttons share the width after five gaps, one before each button and one
            // after the last. Example: a panel 1000 wide gives (1000 - 50) / 4 = 237, since
            // integer division drops the remainder.
            var buttonWidth = (_panelOfTabButtonStatus.Width - (columns + 1) * spacing) / columns;

            // Each button starts at the previous button's Right plus spacing, so they must be
            // created left to right. The lambdas ignore their argument and call the matching click
            // handler; verify passes true.
            _panelOfTabButtonStatus.Controls.Add(_statusButtonVerifySystem = new LorvatixButton(ToolTip, spacing, spacing, buttonWidth, Fonts.ButtonRegular, new TranslationObject(TranslationKeys.Actions_VerifySystem, TranslationKeys.Actions_VerifySystem), args => Verify_ButtonClick(true), true, false));
            _panelOfTabButtonStatus.Controls.Add(_statusButtonUpdateSystem = new LorvatixButton(ToolTip, _statusButtonVerifySystem.Right + spacing, spacing, buttonWidth, Fonts.ButtonRegular, new TranslationObject(TranslationKeys.Actions_UpdateSystem, TranslationKeys.Actions_UpdateSystem), args => Update_ButtonClick(), true, false));
            _panelOfTabButtonStatus.Controls.Add(_statusButtonReadLiveValues = new LorvatixButton(ToolTip, _statusButtonUpdateSystem.Right + spacing, spacing, buttonWidth, Fonts.ButtonRegular, new TranslationObject(TranslationKeys.BUTTON__READ_LIVE_VALUES, TranslationKeys.TOOLTIP__READ_LIVE_VALUES), args => ReadLiveStatus_ButtonClick(), true, false));
            _panelOfTabButtonStatus.Controls.Add(_statusButtonBackupSystem = new LorvatixButton(ToolTip, _statusButtonReadLiveValues.Right + spacing, spacing, buttonWidth, Fonts.ButtonRegular, new TranslationObject(TranslationKeys.Actions_BackupSystem, TranslationKeys.Actions_BackupSystem), args => BackupSystem_ButtonClick(), true, false));

            // The checkbox's first position is provisional, because centering it needs its own
            // Width, which only exists after construction.
            _panelOfTabButtonStatus.Controls.Add(_statusCheckBoxWriteSettings = new LorvatixCheckBox(ToolTip, _statusButtonReadLiveValues.Right + spacing, _statusButtonReadLiveValues.Top + (_statusButtonReadLiveValues.Height - Fonts.Regular.Height) / 2, buttonWidth, Fonts.Regular, new TranslationObject(TranslationKeys.CheckBoxes_WriteSettings, TranslationKeys.CheckBoxes_WriteSettings), false, true, true));
            // Centres the checkbox within a button-width slot that starts one gap right of the
            // read-live-values button. It is also centred vertically on the button row, using the
            // regular font height as the text height.
            _statusCheckBoxWriteSettings.Location = new Point(_statusButtonReadLiveValues.Right + spacing + (buttonWidth - _statusCheckBoxWriteSettings.Width) / 2, _statusButtonReadLiveValues.Top + (_statusButtonReadLiveValues.Height - Fonts.Regular.Height) / 2);
            // Only logs the new state; the checkbox's value is not read here.
            _statusCheckBoxWriteSettings.CheckedChangedAction = check => LogHandler.Log("CheckBoxWriteSettings {0}", check ? "checked" : "unchecked");

            #region Info controls
            // Both widths grow by the same extra amount, so name and value columns widen together.
            var infoWidth = 225 + _extraNameValueWidth;
            var valueWidth = 250 + _extraNameValueWidth;
            var infoColumns = 2;
            // The x position centres two name/value pairs across the panel and the y is a first
            // guess. Both are replaced further down, once the group's real Width and Height are
            // known.
            _panelOfTabButtonStatus.Controls.Add(_statusInfoControlGroupMaster = new LorvatixInfoControlGroup(ToolTip, (_panelOfTabButtonStatus.Width - infoColumns * (infoWidth + valueWidth)) / 2, _statusButtonVerifySystem.Bottom + 20, infoWidth, valueWidth, TranslationKeys.TABLE__MASTER,
            new List<LorvatixInfoControl>
            {
                (_statusInfoControlSeatType = new LorvatixInfoControl(ToolTip, 0, 0, infoWidth, valueWidth, TranslationKeys.Labels_SeatType)),
                (_statusInfoControlChassisType = new LorvatixInfoControl(ToolTip, 0, 0, infoWidth, valueWidth, TranslationKeys.Labels_ChassisType)),
                (_statusInfoControlSerialNumber = new LorvatixInfoControl(ToolTip, 0, 0, infoWidth, valueWidth, TranslationKeys.Labels_SerialNumber,SerialNumber_Master_LabelClick)),
                (_statusInfoControlFirmware = new LorvatixInfoControl(ToolTip, 0, 0, infoWidth, valueWidth, TranslationKeys.LABEL__FIRMWARE,Firmware_Master_LabelClick)),
                (_statusInfoControlModelRevision = new LorvatixInfoControl(ToolTip, 0, 0, infoWidth, valueWidth, TranslationKeys.Labels_ModelRevision,Firmware_MasterModel_LabelClick)),
                (_statusInfoControlUiRevision = new LorvatixInfoControl(ToolTip, 0, 0, infoWidth, valueWidth, TranslationKeys.Labels_UiRevision,Firmware_MasterUi_LabelClick)),
                (_statusInfoControlUribFirmware = new LorvatixInfoControl(ToolTip, 0, 0, infoWidth, valueWidth, TranslationKeys.LABEL__URIB_FIRMWARE)),
                (_statusInfoControlSystemStatus = new LorvatixInfoControl(ToolTip, 0, 0, infoWidth, valueWidth, TranslationKeys.Labels_SystemStatus)),
                (_statusInfoControlCurrent = new LorvatixInfoControl(ToolTip, 0, 0, infoWidth, valueWidth, TranslationKeys.LABEL__CURRENT)),
                (_statusInfoControlVoltage = new LorvatixInfoControl(ToolTip, 0, 0, infoWidth, valueWidth, TranslationKeys.LABEL__VOLTAGE)),
                (_statusInfoControlCharging = new LorvatixInfoControl(ToolTip, 0, 0, infoWidth, valueWidth, TranslationKeys.Labels_Charging)),
                (_statusInfoControlBrakeRelease = new LorvatixInfoControl(ToolTip, 0, 0, infoWidth, valueWidth, TranslationKeys.Labels_BrakeRelease)),
                (_statusInfoControlInhibitOut = new LorvatixInfoControl(ToolTip, 0, 0, infoWidth, valueWidth, TranslationKeys.Labels_InhibitOut)),
                (_statusInfoControlLight = new LorvatixInfoControl(ToolTip, 0, 0, infoWidth, valueWidth, TranslationKeys.LABEL__LIGHT)),
                (_statusInfoControlRightIndicator = new LorvatixInfoControl(ToolTip, 0, 0, infoWidth, valueWidth, TranslationKeys.Labels_RightIndicator)),
                (_statusInfoControlLeftIndicator = new LorvatixInfoControl(ToolTip, 0, 0, infoWidth, valueWidth, TranslationKeys.Labels_LeftIndicator)),
            }, infoColumns));
            #endregion

            #region System status table - Master
            // Number of data rows in the master node table, and the upper bound of the
            // click-wiring loop below.
            const int systemsMaster = 15;

            // The order of these eight headers fixes the column numbers used in the loop below: 2
            // is function, 3 serial number, 4 firmware and 6 position.
            var statusTableLabelsMaster = new List<LorvatixLabel>
            {
                new LorvatixLabel(ToolTip, 0, 0, 30 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.TABLECOLUMN__NR)),
                new LorvatixLabel(ToolTip, 0, 0, 150 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.TABLECOLUMN__NODE)),
                new LorvatixLabel(ToolTip, 0, 0, 175 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.TABLECOLUMN__FUNCTION)),
                new LorvatixLabel(ToolTip, 0, 0, 100 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.Labels_SerialNumber)),
                new LorvatixLabel(ToolTip, 0, 0, 110 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.TABLECOLUMN__FIRMWARE)),
                new LorvatixLabel(ToolTip, 0, 0, 100 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.TABLECOLUMN__STATE)),
                new LorvatixLabel(ToolTip, 0, 0, 100 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.TABLECOLUMN__POSITION)),
                new LorvatixLabel(ToolTip, 0, 0, 200 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.Labels_ErrorCode))
            };

            // The total width counts each column plus one pixel and then removes one, adding one
            // pixel per gap between columns. Example with no extra width: 965 + 8 - 1 = 972, so a
            // 1000-wide panel places the table at x = 14.
            _panelOfTabButtonStatus.Controls.Add(_statusTableNodes = new LorvatixTable(ToolTip, (_panelOfTabButtonStatus.Width - (statusTableLabelsMaster.Sum(c => c.Width + 1) - 1)) / 2, _statusInfoControlGroupMaster.Bottom + 20, TranslationKeys.TABLE__MASTER_STATUS, Fonts.Bold, Fonts.Regular, systemsMaster, statusTableLabelsMaster));
            // Splits the leftover height below the buttons into three equal gaps: above the group,
            // between group and table, and below the table. Example: height 800, button bottom 50,
            // group 200 and table 350 gives 200 / 3 = 66.
            var space = (_panelOfTabButtonStatus.Height - _statusButtonVerifySystem.Bottom - _statusInfoControlGroupMaster.Height - _statusTableNodes.Height) / 3;

            // Replaces the provisional position with one centred on the group's real width, one
            // gap below the buttons; the table is then placed one gap below the group.
            _statusInfoControlGroupMaster.Location = new Point((_panelOfTabButtonStatus.Width - _statusInfoControlGroupMaster.Width) / 2, _statusButtonVerifySystem.Bottom + space);
            _statusTableNodes.Location = new Point((_panelOfTabButtonStatus.Width - _statusTableNodes.Width) / 2, _statusInfoControlGroupMaster.Bottom + space);

            // Starts at 1 and runs through systemsMaster, so rows 1 to 15 receive click actions.
            for (var i = 1; i <= systemsMaster; i++)
            {
                // A C# for loop shares one variable across iterations, so without this copy every
                // lambda would see the final value 16.
                var index = i; //Made due to closure variable problem.
                // Makes the serial number, firmware, function and position cells of each row
                // clickable, passing the row number to the handler.
                _statusTableNodes[3, i].Underlineable = true;
                _statusTableNodes[3, i].ClickAction = () => SerialNumber_Node_labelClick(index);
                _statusTableNodes[4, i].Underlineable = true;
                _statusTableNodes[4, i].ClickAction = () => Firmware_Node_LabelClick(index);
                _statusTableNodes[2, i].Underlineable = true;
                _statusTableNodes[2, i].ClickAction = () => FunctionNode_FunctionClick(index);
                _statusTableNodes[6, i].Underlineable = true;
                _statusTableNodes[6, i].ClickAction = () => Calibration_PositionClick(index);
            }
            #endregion

            #region Status ICS4
            // Fills the area below the button row with a margin on every side. Example: height 800
            // and button height 40 give top 60 and height 730, ending 10 above the bottom. It is
            // added to the same parent as the master group and table.
            _statusTabControlPanelIcs4 = new LorvatixPanel
            {
                Location = new Point(spacing, _statusButtonVerifySystem.Bottom + spacing),
                Size = new Size(_panelOfTabButtonStatus.Width - 2 * spacing, _panelOfTabButtonStatus.Height - _statusButtonVerifySystem.Height - 3 * spacing),
                BorderStyle = BorderStyle.FixedSingle
            };
            _panelOfTabButtonStatus.Controls.Add(_statusTabControlPanelIcs4);
            // The tab control is built on the bordered panel, and the four tab buttons below are
            // each tied to their own content panel.
            _statusTabControlIcs4 = new LorvatixTabControl(_statusTabControlPanelIcs4);

            _statusPanelIcs4SystemConfiguration = new LorvatixPanel();
            // Each tab button is linked to the panel it shows, and its text may be trimmed with
            // the full text always available as a tooltip. The four tabs are added in the order
            // shown.
            _statusTabButtonIcs4SystemConfiguration = new LorvatixTabButton(ToolTip, _statusPanelIcs4SystemConfiguration, Fonts.ButtonLowRegularSmall, new TranslationObject(TranslationKeys.TabButtons_SystemConfiguration) { ForceToolTip = true }, true, false) { TrimText = true };
            InvokeAddTabButton(_statusTabControlIcs4, _statusTabButtonIcs4SystemConfiguration);

            // The seat status, LIN status and LIN configuration pages are scroll panels, which
            // hold the taller tables; the system configuration page is a plain panel.
            _statusPanelIcs4SeatStatus = new LorvatixScrollPanel();
            _statusTabButtonIcs4SeatStatus = new LorvatixTabButton(ToolTip, _statusPanelIcs4SeatStatus, Fonts.ButtonLowRegularSmall, new TranslationObject(TranslationKeys.TabButtons_SeatStatus) { ForceToolTip = true }, true, false) { TrimText = true };
            InvokeAddTabButton(_statusTabControlIcs4, _statusTabButtonIcs4SeatStatus);

            _statusPanelIcs4LinStatus = new LorvatixScrollPanel();
            _statusTabButtonIcs4LinStatus = new LorvatixTabButton(ToolTip, _statusPanelIcs4LinStatus, Fonts.ButtonLowRegularSmall, new TranslationObject(TranslationKeys.TAB__LIN_DEVICE_STATUS) { ForceToolTip = true }, true, false) { TrimText = true };
            InvokeAddTabButton(_statusTabControlIcs4, _statusTabButtonIcs4LinStatus);

            _statusPanelIcs4LinConfiguration = new LorvatixScrollPanel();
            _statusTabButtonIcs4LinConfiguration = new LorvatixTabButton(ToolTip, _statusPanelIcs4LinConfiguration, Fonts.ButtonLowRegularSmall, new TranslationObject(TranslationKeys.TAB__LIN_DEVICE_CONFIGURATION) { ForceToolTip = true }, true, false) { TrimText = true };
            InvokeAddTabButton(_statusTabControlIcs4, _statusTabButtonIcs4LinConfiguration);

            #region System Configuration
            // The system status group shows its ten entries as two name/value pairs per row.
            const int infoColumnsConfiguration = 2;

            // The same centring formula as the master group, applied to the configuration page;
            // the y of 20 is replaced below.
            _statusPanelIcs4SystemConfiguration.Controls.Add(_statusInfoControlGroupIcs4SystemStatus = new LorvatixInfoControlGroup(ToolTip, (_statusPanelIcs4SystemConfiguration.Width - infoColumnsConfiguration * (infoWidth + valueWidth)) / 2, 20, infoWidth, valueWidth, TranslationKeys.Labels_SystemStatus,
                new List<LorvatixInfoControl>
                {
                    (_statusInfoControlIcs4DongleConnected = new LorvatixInfoControl(ToolTip,0, 0, infoWidth, valueWidth, TranslationKeys.Labels_DongleConnected)),
                    (_statusInfoControlIcs4SerialNumber = new LorvatixInfoControl(ToolTip,0, 0, infoWidth, valueWidth, TranslationKeys.Labels_SerialNumber)),
                    (_statusInfoControlIcs4OrganisationId = new LorvatixInfoControl(ToolTip,0, 0, infoWidth, valueWidth, TranslationKeys.LABEL__ORG_ID)),
                    (_statusInfoControlIcs4ProductId = new LorvatixInfoControl(ToolTip,0, 0, infoWidth, valueWidth, TranslationKeys.Labels_ProductId)),
                    (_statusInfoControlIcs4CommandProtocolVersion = new LorvatixInfoControl(ToolTip,0, 0, infoWidth, valueWidth, TranslationKeys.Labels_CommandProtocolVersion)),
                    (_statusInfoControlIcs4FirmwareVersion = new LorvatixInfoControl(ToolTip,0, 0, infoWidth, valueWidth, TranslationKeys.LABEL__FIRMWARE,Ics4_FirmwareVersion_labelClick)),
                    (_statusInfoControlIcs4SeatPluginVersion = new LorvatixInfoControl(ToolTip,0, 0, infoWidth, valueWidth, TranslationKeys.Labels_SeatPluginVersion,Ics4_SeatPluginVersion_labelClick)),
                    (_statusInfoControlIcs4SeatPluginType = new LorvatixInfoControl(ToolTip,0, 0, infoWidth, valueWidth, TranslationKeys.Labels_SeatPluginType)),
                    (_statusInfoControlIcs4FirmwareFile = new LorvatixInfoControl(ToolTip,0, 0, infoWidth, valueWidth, TranslationKeys.Labels_FirmwareFile,Ics4_FirmwareFile_labelClick)),
                    (_statusInfoControlIcs4PlugAndPlayFile = new LorvatixInfoControl(ToolTip,0, 0, infoWidth, valueWidth, TranslationKeys.Labels_PlugAndPlayFile,Ics4_PlugAndPlayFile_LabelClick))
                }, infoColumnsConfiguration));

            // The error code table's three headers, with a wide description column in the middle.
            var statusTableLabelsIcs4Config = new List<LorvatixLabel>
            {
                new LorvatixLabel(ToolTip, 0, 0, 100 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.TABLECOLUMN__FIELD_NR)),
                new LorvatixLabel(ToolTip, 0, 0, 500 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.TABLECOLUMN__DESCRIPTION)),
                new LorvatixLabel(ToolTip, 0, 0, 100 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.TABLECOLUMN__CODE)),
            };

            // A ten-row table whose vertical position here is provisional and is replaced below.
            _statusPanelIcs4SystemConfiguration.Controls.Add(_statusTableErrorCodes = new LorvatixTable(ToolTip, (_statusPanelIcs4SystemConfiguration.Width - (statusTableLabelsIcs4Config.Sum(c => c.Width + 1) - 1)) / 2, _statusInfoControlGroupIcs4SystemStatus.Bottom + spacing, TranslationKeys.Labels_ErrorCodes, Fonts.Bold, Fonts.Regular, 10, statusTableLabelsIcs4Config));
            // Splits the page height into three gaps, as for the master layout but with no button
            // row. The group sits one gap from the top and the table one gap below it.
            var spaceIcs4 = (_statusPanelIcs4SystemConfiguration.Height - _statusInfoControlGroupIcs4SystemStatus.Height - _statusTableErrorCodes.Height) / 3;
            _statusInfoControlGroupIcs4SystemStatus.Location = new Point((_statusPanelIcs4SystemConfiguration.Width - _statusInfoControlGroupIcs4SystemStatus.Width) / 2, spaceIcs4);
            _statusTableErrorCodes.Location = new Point((_statusPanelIcs4SystemConfiguration.Width - _statusTableErrorCodes.Width) / 2, _statusInfoControlGroupIcs4SystemStatus.Bottom + spaceIcs4);

            #endregion

            #region Seat Status
            // Nine headers for the seat status table; their order matches the SeatStatus index
            // constants 0 to 8.
            var statusTableLabelsSeatStatus = new List<LorvatixLabel>
            {
                new LorvatixLabel(ToolTip, 0, 0, 30 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.TABLECOLUMN__NR)),
                new LorvatixLabel(ToolTip, 0, 0, 150 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.Name)),
                new LorvatixLabel(ToolTip, 0, 0, 100 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.Labels_ErrorCode)),
                new LorvatixLabel(ToolTip, 0, 0, 100 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.TABLECOLUMN__POSITION)),
                new LorvatixLabel(ToolTip, 0, 0, 100 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.TABLECOLUMN__CHARGE)),
                new LorvatixLabel(ToolTip, 0, 0, 100 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.TABLECOLUMN__CURRENT)),
                new LorvatixLabel(ToolTip, 0, 0, 125 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.TABLECOLUMN__TEMPERATURE)),
                new LorvatixLabel(ToolTip, 0, 0, 100 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.TABLECOLUMN__OUTPUT)),
                new LorvatixLabel(ToolTip, 0, 0, 125 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.TABLECOLUMN__VOLTAGE))
            };
            // A 39-row table, centred horizontally and one spacing below the top of its scroll
            // panel, with no later re-centring.
            _statusPanelIcs4SeatStatus.Controls.Add(_statusTableSeatStatus = new LorvatixTable(ToolTip, (_statusPanelIcs4SeatStatus.Width - (statusTableLabelsSeatStatus.Sum(c => c.Width + 1) - 1)) / 2, spacing, TranslationKeys.TabButtons_SeatStatus, Fonts.Bold, Fonts.Regular, 39, statusTableLabelsSeatStatus));
            #endregion

            #region LIN devices status
            // Three headers for the actuator table, whose order matches the ActuatorStatus index
            // constants.
            var statusTableLabelsIcs4LinActuators = new List<LorvatixLabel>
            {
                new LorvatixLabel(ToolTip, 0, 0, 50 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.TABLECOLUMN__NR)),
                new LorvatixLabel(ToolTip, 0, 0, 200 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.TABLECOLUMN__POSITION)),
                new LorvatixLabel(ToolTip, 0, 0, 200 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.Labels_ErrorCode)),
            };
            // Sixteen rows, created at the top of the LIN status page and moved below.
            _statusPanelIcs4LinStatus.Controls.Add(_statusTableActuators = new LorvatixTable(ToolTip, (_statusPanelIcs4LinStatus.Width - (statusTableLabelsIcs4LinActuators.Sum(c => c.Width + 1) - 1)) / 2, spacing, TranslationKeys.TABLE__ACTUATORS, Fonts.Bold, Fonts.Regular, 16, statusTableLabelsIcs4LinActuators));

            var statusTableLabelsIcs4LinSwitchboxes = new List<LorvatixLabel>
            {
                new LorvatixLabel(ToolTip, 0, 0, 50 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.TABLECOLUMN__NR)),
                new LorvatixLabel(ToolTip, 0, 0, 200 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.TabButtons_Status)),
            };
            // Four rows, first placed below the actuator table; that position is then overwritten
            // to put the two tables side by side.
            _statusPanelIcs4LinStatus.Controls.Add(_statusTableSwitchboxes = new LorvatixTable(ToolTip, (_statusPanelIcs4LinStatus.Width - (statusTableLabelsIcs4LinSwitchboxes.Sum(c => c.Width + 1) - 1)) / 2, _statusTableActuators.Bottom + spacing, TranslationKeys.TABLE__SWITCHBOXES, Fonts.Bold, Fonts.Regular, 4, statusTableLabelsIcs4LinSwitchboxes));


            // Reuses the earlier space variable to split the leftover width into three gaps: left,
            // between the tables and right. Example with widths 452 and 251 on a 1000-wide page:
            // 297 / 3 = 99. A page narrower than both tables gives a negative gap.
            space = (_statusPanelIcs4LinStatus.Width - _statusTableActuators.Width - _statusTableSwitchboxes.Width) / 3;
            // The actuator table is centred vertically, and the switchbox table takes the same top
            // so both tables start on one line.
            _statusTableActuators.Location = new Point(space, (_statusPanelIcs4LinStatus.Height - _statusTableActuators.Height) / 2);
            _statusTableSwitchboxes.Location = new Point(_statusTableActuators.Right + space, _statusTableActuators.Top);

            // Eight headers for the LIN device configuration table; their order matches the
            // NodeConfiguration index constants 0 to 7.
            var statusTableLabelsIcs4LinConfiguration = new List<LorvatixLabel>
            {
                new LorvatixLabel(ToolTip, 0, 0, 30 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.TABLECOLUMN__NR)),
                new LorvatixLabel(ToolTip, 0, 0, 100 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.Labels_Device)),
                new LorvatixLabel(ToolTip, 0, 0, 100 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.TABLECOLUMN__NODE)),
                new LorvatixLabel(ToolTip, 0, 0, 100 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.TABLECOLUMN__STATE)),
                new LorvatixLabel(ToolTip, 0, 0, 100 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.TABLECOLUMN__FUNCTION)),
                new LorvatixLabel(ToolTip, 0, 0, 250 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.Name)),
                new LorvatixLabel(ToolTip, 0, 0, 100 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.TABLECOLUMN__FIRMWARE)),
                new LorvatixLabel(ToolTip, 0, 0, 100 + _extraColumnWidth, Fonts.Bold, new TranslationObject(TranslationKeys.Labels_SerialNumber)),
            };
            // A 32-row table, centred horizontally one spacing below the top of its scroll panel.
            _statusPanelIcs4LinConfiguration.Controls.Add(_statusTableNodeConfiguration = new LorvatixTable(ToolTip, (_statusPanelIcs4LinConfiguration.Width - (statusTableLabelsIcs4LinConfiguration.Sum(c => c.Width + 1) - 1)) / 2, spacing, TranslationKeys.TabButtons_SeatStatus, Fonts.Bold, Fonts.Regular, 32, statusTableLabelsIcs4LinConfiguration));
            #endregion
            #endregion
        }
    }
}
