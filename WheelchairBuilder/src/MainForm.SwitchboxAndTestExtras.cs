/*
 * Part of the main form that builds and edits the switchbox settings tab, and runs a set of test
 * extras. Switchbox_InitializePanel makes an outer tab control with a default tab and a custom
 * tab. Each of those tabs holds an inner tab control with one tab per switchbox layout, showing a
 * picture, an action button and a table of actuator parameters. Switchbox_DrawTab records each
 * tab's controls in _switchboxControls, so that Switchbox_RedrawPanel can later resize them; a tab
 * must be drawn before a redraw can reach it. Clicking a parameter cell runs Switchbox_LabelClick,
 * which writes the entered value into both the actuator layout and the cell, then saves whichever
 * settings set the layout came from. The test extras compare two parameter files, launch the
 * executable named in PreviousWheelchairBuilderExe with a chosen file, and copy a sample of order
 * def files into a temp folder, filtered by whether they need an extended master module.
 */
using MiriRio;
using static MiriRio.DialogResults;
using static MiriRio.WheelchairSystem;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace WheelchairBuilder {

    using CA = ColorAttribute;
    using CAT = CategoryAttribute;
    using ICP = ITabControlProperty;
    using MF = MainForm;
    using PF = Fonts;
    using PTC = LorvatixTabControl;
    using SF = SizeAttribute;
    using TK = TranslationKeys;

    public partial class MainForm : LorvatixMainForm {

        #region Callbacks

        #region SwitchboxParameterLabelClick

        /// <summary>
        /// Called when the parameter labels for the switchboxes are clicked.
        /// </summary>
        /// <param name="label">The clicked label.</param>
        /// <param name="layout">The switchbox layout.</param>
        /// <param name="column">The column.</param>
        /// <param name="custom">Custom switchbox.</param>
        private void Switchbox_LabelClick( LorvatixLabel label, ActuatorLayout layout, SwitchboxColumns column, bool custom ) {

            // Set only when a dialog returns OK, so a cancelled edit leaves the layout untouched
            // and writes no settings file.
            bool saveSettings = false;

            // Every case below follows the same pattern and differs only in its title, upper bound
            // and target property. A fresh Generic<long> holder starting at 0 is filled by the
            // numeric input form. On OK, the value is shown in the label and cast to uint on the
            // actuator layout. A column with no matching case does nothing.
            switch ( column ) {

                case SwitchboxColumns.Type: {

                    // The holder is passed to the form, and the entered number is read back from
                    // input.Value after the dialog closes.
                    Generic<long> input = new Generic<long>( 0 );

                    // The form is given bounds 0 and 3 and is unsigned; the title combines the
                    // actuator name with the column, e.g. "Lift - Type".
                    DialogResult result = InvokeShowDialog( new LorvatixNumericInputForm( this, string.Format( "{0} - Type", layout.Name ), input, 0, 3, signed: false ) );

                    if ( result == DialogResult.OK ) {

                        // The label and the layout are updated together so the table matches the
                        // in-memory layout without a redraw.
                        label.Translation = new TranslationObject( input.Value.ToString() );
                        // The cast to uint is reached only after OK, with the value inside the
                        // bounds passed to the form.
                        layout.Type       = (uint)input.Value;

                        saveSettings = true;
                    }
                }

                break;

                case SwitchboxColumns.Page: {

                    Generic<long> input = new Generic<long>( 0 );

                    // The page column is given bounds 0 to 15.
                    DialogResult result = InvokeShowDialog( new LorvatixNumericInputForm( this, string.Format( "{0} - Page", layout.Name ), input, 0, 15, false ) );

                    if ( result == DialogResult.OK ) {

                        label.Translation = new TranslationObject( input.Value.ToString() );
                        layout.Page       = (uint)input.Value;

                        saveSettings = true;
                    }
                }

                break;

                case SwitchboxColumns.Speed: {

                    Generic<long> input = new Generic<long>( 0 );

                    // Speed, LatchTime, Spare1 and Spare2 all use bounds 0 to 100.
                    DialogResult result = InvokeShowDialog( new LorvatixNumericInputForm( this, string.Format( "{0} - Speed", layout.Name ), input, 0, 100, signed: false ) );

                    if ( result == DialogResult.OK ) {

                        label.Translation = new TranslationObject( input.Value.ToString() );
                        layout.Speed      = (uint)input.Value;

                        saveSettings = true;
                    }
                }

                break;

                case SwitchboxColumns.ButtonUp: {

                    Generic<long> input = new Generic<long>( 0 );

                    // Both button columns use bounds 0 to 8.
                    DialogResult result = InvokeShowDialog( new LorvatixNumericInputForm( this, string.Format( "{0} - ButtonUp", layout.Name ), input, 0, 8, signed: false ) );

                    if ( result == DialogResult.OK ) {

                        label.Translation  = new TranslationObject( input.Value.ToString() );
                        layout.ButtonUp    = (uint)input.Value;

                        saveSettings = true;
                    }
                }

                break;

                case SwitchboxColumns.ButtonDown: {

                    Generic<long> input = new Generic<long>( 0 );

                    DialogResult result = InvokeShowDialog( new LorvatixNumericInputForm( this, string.Format( "{0} - ButtonDown", layout.Name ), input, 0, 8, signed: false ) );

                    if ( result == DialogResult.OK ) {

                        label.Translation    = new TranslationObject( input.Value.ToString() );
                        layout.ButtonDown    = (uint)input.Value;

                        saveSettings = true;
                    }
                }

                break;

                case SwitchboxColumns.LatchTime: {

                    Generic<long> input = new Generic<long>( 0 );

                    DialogResult result = InvokeShowDialog( new LorvatixNumericInputForm( this, string.Format( "{0} - LatchTime", layout.Name ), input, 0, 100, signed: false ) );

                    if ( result == DialogResult.OK ) {

                        label.Translation    = new TranslationObject( input.Value.ToString() );
                        layout.LatchTime     = (uint)input.Value;

                        saveSettings = true;
                    }
                }

                break;

                case SwitchboxColumns.Spare1: {

                    Generic<long> input = new Generic<long>( 0 );

                    DialogResult result = InvokeShowDialog( new LorvatixNumericInputForm( this, string.Format( "{0} - Spare1", layout.Name ), input, 0, 100, signed: false ) );

                    if ( result == DialogResult.OK ) {

                        label.Translation    = new TranslationObject( input.Value.ToString() );
                        layout.Spare1        = (uint)input.Value;

                        saveSettings = true;
                    }
                }

                break;

                case SwitchboxColumns.Spare2: {

                    Generic<long> input = new Generic<long>( 0 );

                    DialogResult result = InvokeShowDialog( new LorvatixNumericInputForm( this, string.Format( "{0} - Spare2", layout.Name ), input, 0, 100, signed: false ) );

                    if ( result == DialogResult.OK ) {

                        label.Translation    = new TranslationObject( input.Value.ToString() );
                        layout.Spare2        = (uint)input.Value;

                        saveSettings = true;
                    }
                }

                break;
            }

            // One save covers whichever single column was edited.
            if ( saveSettings ) {

                // Custom layouts come from SwitchboxPrivateSettings and default layouts from
                // SwitchboxPublicSettings (see Switchbox_InitializePanel), so the save goes to the
                // set that owns the edited layout.
                if ( custom ) {

                    EnvironmentHandler.SwitchboxPrivateSettings.Save();

                } else {

                    EnvironmentHandler.SwitchboxPublicSettings.Save();
                }
            }
        }

        #endregion SwitchboxParameterLabelClick

        #endregion Callbacks

        #region Methods

        #region MainFunctions

        #region Switchbox

        /// <summary>
        /// Initializes the panel.
        /// </summary>
        private void Switchbox_InitializePanel() {

            // A margin of 10 is kept on every side. For example, an 800x600 tab panel gives an
            // inner panel at (10,10) sized 780x580. Switchbox_RedrawPanel repeats the same
            // arithmetic.
            int offset = 10;

            // The new panel is stored in _switchboxTabControlPanel while it is being added, so the
            // redraw can move and resize it later.
            _panelOfTabButtonSwitchbox.Controls.Add(
                _switchboxTabControlPanel = new LorvatixPanel() {
                    Location    = new Point( offset, offset ),
                    Size        = new Size( _panelOfTabButtonSwitchbox.Width - ( 2 * offset ), _panelOfTabButtonSwitchbox.Height - ( 2 * offset ) ),
                    BorderStyle = BorderStyle.FixedSingle
                }
            );

            _switchboxTabControl = new LorvatixTabControl( _switchboxTabControlPanel );

            LorvatixPanel defaultPanel = new LorvatixPanel();

            // The default tab button is added first, so it sits at index 0 of the outer control's
            // TabButtons. Switchbox_DrawTab relies on this order when activate is true.
            LorvatixTabButton defaultButton = new LorvatixTabButton( ToolTip, defaultPanel, PF.ButtonLowRegularSmall, new TranslationObject( TK.DefaultH ), true, false );

            InvokeAddTabButton( _switchboxTabControl, defaultButton );

            // Each outer tab's panel hosts its own inner tab control, and the layout tabs are
            // added to that inner control.
            _switchboxTabControlDefault = new LorvatixTabControl( defaultPanel );

            LorvatixPanel customPanel = new LorvatixPanel();

            LorvatixTabButton customButton = new LorvatixTabButton( ToolTip, customPanel, PF.ButtonLowRegularSmall, new TranslationObject( TK.CustomH ), true, false );

            // The custom tab is added second, at index 1.
            InvokeAddTabButton( _switchboxTabControl, customButton );

            _switchboxTabControlCustom = new LorvatixTabControl( customPanel );

            // Public layouts can be edited only when running on a development or co-development
            // PC; private layouts further down are always editable.
            bool editable = EnvironmentHandler.RunningOnDevelopmentPc || EnvironmentHandler.RunningOnCoDevelopmentPc;

            for ( int i = 0; i < EnvironmentHandler.SwitchboxPublicSettings.SwitchboxLayouts.Count; i++ ) {

                // Default layouts get custom = false, so their button reloads instead of deleting,
                // and their edits are saved to the public settings.
                Switchbox_DrawTab( _switchboxTabControlDefault, EnvironmentHandler.SwitchboxPublicSettings.SwitchboxLayouts[i], editable, false, false );
            }

            for ( int i = 0; i < EnvironmentHandler.SwitchboxPrivateSettings.SwitchboxLayouts.Count; i++ ) {

                // Custom layouts get custom = true, so their button deletes the layout and their
                // edits are saved to the private settings.
                Switchbox_DrawTab( _switchboxTabControlCustom, EnvironmentHandler.SwitchboxPrivateSettings.SwitchboxLayouts[i], true, true, false );
            }
        }

        /// <summary>
        /// Redraws the panel.
        /// </summary>
        private void Switchbox_RedrawPanel() {

            // Must match the margin used when the controls were first placed, or the redraw would
            // shift them.
            int offset = 10;

            _switchboxTabControlPanel.Location = new Point( offset, offset );
            _switchboxTabControlPanel.Size     = new Size( _panelOfTabButtonSwitchbox.Width - ( 2 * offset ), _panelOfTabButtonSwitchbox.Height - ( 2 * offset ) );

            // All three tab controls are redrawn with the same font that their buttons were
            // created with.
            InvokeRedraw( PF.ButtonLowRegularSmall, new LorvatixTabControl[] {
                _switchboxTabControl,
                _switchboxTabControlDefault,
                _switchboxTabControlCustom
            } );

            // Walks every tab recorded by Switchbox_DrawTab; tabs drawn through any other path are
            // not resized here.
            using ( var pair = _switchboxControls.GetEnumerator() ) {

                while ( pair.MoveNext() ) {

                    // Each entry nests two pairs: the key pairs the scroll panel with its picture
                    // box, and the value pairs the action button with the table.
                    LorvatixScrollPanel   pictureBoxAndTablePanel = pair.Current.Key.Key;
                    LorvatixPictureBox    pictureBox              = pair.Current.Key.Value;
                    LorvatixButton        deleteButton            = pair.Current.Value.Key;
                    LorvatixTable         table                   = pair.Current.Value.Value;

                    // Entries without a button skip this step and still get their table re-laid
                    // out.
                    if ( null != deleteButton ) {

                        // Keeps the button's right edge 30 pixels in from the panel's right side:
                        // e.g. panel width 1000 and button width 200 give x = 770.
                        deleteButton.Location = new Point( pictureBoxAndTablePanel.Width - offset - 20 - deleteButton.Width, offset );
                    }

                    LorvatixFont             boldFont          = Fonts.Bold;
                    LorvatixFont             headerFont        = PF.BoldExtraSmall;
                    LorvatixFont             rowFont           = PF.RegularExtraSmall;
                    // Nine widths, one per column created in Switchbox_DrawTab: 200 for the name
                    // column and 70 for each of the eight parameter columns, each plus
                    // _extraColumnWidth. The count must stay in step with the header labels.
                    List<int>                columnWidthIndex  = new List<int> { 200 + _extraColumnWidth, 70 + _extraColumnWidth, 70 + _extraColumnWidth, 70 + _extraColumnWidth, 70 + _extraColumnWidth, 70 + _extraColumnWidth, 70 + _extraColumnWidth, 70 + _extraColumnWidth, 70 + _extraColumnWidth };

                    InvokeRedraw( boldFont, headerFont, rowFont, columnWidthIndex, table );

                    // Centres the table under the picture box: a panel 1000 wide with a table 800
                    // wide puts it at x = 100.
                    table.Location = new Point( ( pictureBoxAndTablePanel.Width - table.Width ) / 2, pictureBox.Bottom + offset );
                }
            }
        }

        /// <summary>
        /// Draws the tab control.
        /// </summary>
        /// <param name="tabControl">The tab control.</param>
        /// <param name="layout">The switchbox layout.</param>
        /// <param name="editable">Editable table values.</param>
        /// <param name="custom">Custom switchbox.</param>
        private void Switchbox_DrawTab( LorvatixTabControl tabControl, SwitchboxLayout layout, bool editable, bool custom, bool activate = false ) {

            // The same 10-pixel margin used by the initial panel and the redraw.
            int offset = 10;

            LorvatixScrollPanel panel = new LorvatixScrollPanel();

            // The layout name serves as both text and tooltip. The tooltip is forced and the text
            // trimmed, so long names stay readable on a narrow tab.
            LorvatixTabButton tabButton = new LorvatixTabButton(ToolTip, panel, PF.ButtonLowRegularSmall, new TranslationObject( layout.Name, layout.Name ) { ForceToolTip = true }, true, false ) { TrimText = true };
                
            InvokeAddTabButton( tabControl, tabButton );

            // The picture box is fixed at 541x58 and stretches the bitmap chosen by layout.Bitmap.
            LorvatixPictureBox pictureBox = new LorvatixPictureBox( ToolTip, layout.Name, 
                new TranslationObject( TK.PicturesH ),
                offset, offset, 541, 58, false, false
            ) { BackgroundImage = Properties.Resources.GetLayout( layout.Bitmap ), BackgroundImageLayout = ImageLayout.Stretch };

            // The button is 200 wide and placed 30 pixels in from the panel's right edge. This
            // uses the new panel's width at creation time and is corrected by
            // Switchbox_RedrawPanel.
            LorvatixButton deleteButton = new LorvatixButton( ToolTip, panel.Width - offset - 20 - 200, offset, 200, Fonts.ButtonRegular, new TranslationObject( custom ? TranslationKeys.DeleteMe : TranslationKeys.ReloadMe ), null, true, false );

            // Custom layouts get a delete action that also receives the button itself; default
            // layouts get a save/reload action for the layout. The list argument passed by the
            // button is ignored in both cases.
            deleteButton.ClickAction = custom ? (Action<List<string>>)( ( list ) => SwitchboxDelete_ButtonClick( deleteButton, layout ) ) : ( list ) => SwitchboxSave_ButtonClick( layout );

            // The table has one row group per actuator and nine header columns. Two headers use
            // ReserveH and map to Spare1 and Spare2 in Switchbox_DrawTable.
            LorvatixTable table = new LorvatixTable( ToolTip, offset, pictureBox.Bottom + offset, TK.PicturesH, PF.BoldExtraSmall, PF.RegularExtraSmall, layout.Actuators.Count, new List<LorvatixLabel> { 
                new LorvatixLabel( ToolTip, 0, 0, 200 + _extraColumnWidth, PF.BoldExtraSmall, new TranslationObject( TK.FunctionName ) ),
                new LorvatixLabel( ToolTip, 0, 0, 70 + _extraColumnWidth, PF.BoldExtraSmall, new TranslationObject( TK.TypeH ) ),
                new LorvatixLabel( ToolTip, 0, 0, 70 + _extraColumnWidth, PF.BoldExtraSmall, new TranslationObject( TK.Page ) ),
                new LorvatixLabel( ToolTip, 0, 0, 70 + _extraColumnWidth, PF.BoldExtraSmall, new TranslationObject( TK.SpeedH ) ),
                new LorvatixLabel( ToolTip, 0, 0, 70 + _extraColumnWidth, PF.BoldExtraSmall, new TranslationObject( TK.OutputH ) ),
                new LorvatixLabel( ToolTip, 0, 0, 70 + _extraColumnWidth, PF.BoldExtraSmall, new TranslationObject( TK.InputH ) ),
                new LorvatixLabel( ToolTip, 0, 0, 70 + _extraColumnWidth, PF.BoldExtraSmall, new TranslationObject( TK.LatchTimeH ) ),
                new LorvatixLabel( ToolTip, 0, 0, 70 + _extraColumnWidth, PF.BoldExtraSmall, new TranslationObject( TK.ReserveH ) ),
                new LorvatixLabel( ToolTip, 0, 0, 70 + _extraColumnWidth, PF.BoldExtraSmall, new TranslationObject( TK.ReserveH ) )
            } );

            // Centred horizontally under the picture box, using the same formula as the redraw.
            table.Location = new Point( ( panel.Width - table.Width ) / 2, pictureBox.Bottom + offset );

            // Fills the cells and wires their click handlers before the table is added to the
            // panel.
            Switchbox_DrawTable( table, layout, editable, custom );

            // Registering the panel, picture box, button and table here is what lets
            // Switchbox_RedrawPanel resize this tab later.
            _switchboxControls.Add( new KeyValuePair<KeyValuePair<LorvatixScrollPanel, LorvatixPictureBox>, KeyValuePair<LorvatixButton, LorvatixTable>>( new KeyValuePair<LorvatixScrollPanel, LorvatixPictureBox>( panel, pictureBox ), new KeyValuePair<LorvatixButton, LorvatixTable>( deleteButton, table ) ) );

            InvokeAddControl( panel, pictureBox );
            InvokeAddControl( panel, deleteButton );
            InvokeAddControl( panel, table );

            // Used when a layout is added after start-up. Index 1 is the custom tab, because of
            // the order in Switchbox_InitializePanel. The outer tab is activated first, then the
            // new layout's tab inside it.
            if ( activate ) {

                InvokeSetIsActive( _switchboxTabControl.TabButtons[1] );
                InvokeSetIsActive( tabButton );
            }
        }

        /// <summary>
        /// Draws the table.
        /// </summary>
        /// <param name="table">The table.</param>
        /// <param name="layout">The switchbox layout.</param>
        /// <param name="editable">Editable table values.</param>
        /// <param name="custom">Custom switchbox.</param>
        private void Switchbox_DrawTable( LorvatixTable table, SwitchboxLayout layout, bool editable, bool custom ) {

            // Actuator i goes into row i + 1; row 0 is not written by this loop. Column 0 gets
            // only the name, with no click handler and no enabled state.
            for ( int i = 0; i < layout.Actuators.Count; i++ ) {

                // A per-iteration copy: a C# for loop shares one i across iterations, so without
                // this copy every delegate would see the final value of i when clicked.
                // actuatorLayout is declared inside the loop and is already per-iteration.
                int index = i;

                ActuatorLayout actuatorLayout = layout.GetActuator( i );

                table[0, i + 1].Translation = new TranslationObject( actuatorLayout.Name );

                table[1, i + 1].Translation = new TranslationObject( actuatorLayout.Type.ToString() );
                // Each handler passes its own cell, actuator and column, so Switchbox_LabelClick
                // can update that one cell and property.
                table[1, i + 1].ClickAction = (Action)( delegate {

                    Switchbox_LabelClick( table[1, index + 1], actuatorLayout, SwitchboxColumns.Type, custom );
                } );
                // When not editable the cells still show their values, but their enabled state is
                // turned off.
                table[1, i + 1].IsEnabled = editable;

                // The page is shown with ToHexString, unlike the other columns, which use
                // ToString.
                table[2, i + 1].Translation = new TranslationObject( actuatorLayout.Page.ToHexString( true ) );
                table[2, i + 1].ClickAction = (Action)( delegate {

                    Switchbox_LabelClick( table[2, index + 1], actuatorLayout, SwitchboxColumns.Page, custom );
                } );
                table[2, i + 1].IsEnabled = editable;

                table[3, i + 1].Translation = new TranslationObject( actuatorLayout.Speed.ToString() );
                table[3, i + 1].ClickAction = (Action)( delegate {

                    Switchbox_LabelClick( table[3, index + 1], actuatorLayout, SwitchboxColumns.Speed, custom );
                } );
                table[3, i + 1].IsEnabled = editable;

                table[4, i + 1].Translation = new TranslationObject( actuatorLayout.ButtonUp.ToString() );
                table[4, i + 1].ClickAction = (Action)( delegate {

                    Switchbox_LabelClick( table[4, index + 1], actuatorLayout, SwitchboxColumns.ButtonUp, custom );
                } );
                table[4, i + 1].IsEnabled = editable;

                table[5, i + 1].Translation = new TranslationObject( actuatorLayout.ButtonDown.ToString() );
                table[5, i + 1].ClickAction = (Action)( delegate {

                    Switchbox_LabelClick( table[5, index + 1], actuatorLayout, SwitchboxColumns.ButtonDown, custom );
                } );
                table[5, i + 1].IsEnabled = editable;

                table[6, i + 1].Translation = new TranslationObject( actuatorLayout.LatchTime.ToString() );
                table[6, i + 1].ClickAction = (Action)( delegate {

                    Switchbox_LabelClick( table[6, index + 1], actuatorLayout, SwitchboxColumns.LatchTime, custom );
                } );
                table[6, i + 1].IsEnabled = editable;

                table[7, i + 1].Translation = new TranslationObject( actuatorLayout.Spare1.ToString() );
                table[7, i + 1].ClickAction = (Action)( delegate {

                    Switchbox_LabelClick( table[7, index + 1], actuatorLayout, SwitchboxColumns.Spare1, custom );
                } );
                table[7, i + 1].IsEnabled = editable;

                table[8, i + 1].Translation = new TranslationObject( actuatorLayout.Spare2.ToString() );
                table[8, i + 1].ClickAction = (Action)( delegate {

                    Switchbox_LabelClick( table[8, index + 1], actuatorLayout, SwitchboxColumns.Spare2, custom );
                } );
                table[8, i + 1].IsEnabled = editable;
            }
        }

        #endregion Switchbox

        #endregion MainFunctions

        #region Extras

        /// <summary>
        /// Test Compare Parameter File...
        /// </summary>
        /// <param name="files">The def files to compare.</param>
        /// <param name="action">The action to execute after comparing the def files. The first parameter in the delegate is a bool of whether or not the files were equal, and the second parameter is the cause of the files being inequal, if they were inequal.</param>
        private void Test_CompareParameterFiles_ButtonClick( List<string> files, Action<bool, string> action = null ) {

            LogHandler.LogNewSection( "CompareParameterFiles" );

            // With no files given, the user is asked to pick them; otherwise the given list is
            // used as is.
            if ( files.IsNullOrEmpty() ) {

                files = OpenFileDialog( TranslationKeys.SelectFiles, EnvironmentHandler.TestDirectory, string.Format( "Parameter file|{0}", Filters.Xml ), true, 1 );
            }

            // Reached when Amount(2) holds for the list; otherwise the user is told that exactly
            // two files are needed.
            if ( files.Amount( 2 ) ) {

                LogHandler.Log( files[0] );
                LogHandler.Log( files[1] );

                // Each path is loaded into its own ParameterIdSettings, and the first set is
                // compared to the second.
                ParameterIdSettings set1 = new ParameterIdSettings( files[0] );
                ParameterIdSettings set2 = new ParameterIdSettings( files[1] );

                string reason;
                // reason comes from Equals and is passed to the callback together with the result.
                bool equal = set1.Equals( set2, out reason );

                // A caller-supplied action receives (equal, reason) in place of the log line and
                // message box, which suits automated use.
                if ( null != action ) {

                    action.Execute( equal, reason );

                } else {

                    LogHandler.Log( equal ? "Equal" : "Not equal" );

                    ShowMessage( equal ? "Equal" : "Not equal" );
                }

            } else {

                ShowMessage( "You need to provide exactly 2 files." );
            }
        }

        /// <summary>
        /// Test Start Wheelchair Builder...
        /// </summary>
        /// <param name="file">The file to open in Wheelchair Builder.</param>
        /// <param name="action">Callback for the Wheelchair Builder exit code.</param>
        /// <param name="kill">Kill after this amount of milliseconds.</param>
        private void Test_StartWheelchairBuilder_ButtonClick( string file = "", Action<int> action = null, uint kill = 0 ) {

            LogHandler.LogNewSection( "StartWheelchairBuilder" );

            // Without a file argument, one file is picked from the orders folder using the Ics3
            // def filter; anything other than exactly one selection returns without closing ports
            // or starting a process.
            if ( file.IsNullOrEmpty() ) {

                List<string> files = OpenFileDialog( TranslationKeys.SelectFile, Program.PublicSettings.OrdersFolder, string.Format( "{0}|{1}", TranslationKeys.Ics3Files.Translate(), Filters.Ics3Def ), false, 1 );

                if ( 1 != files.Count ) {

                    return;
                }

                file = files[0];
            }

            // Ports are closed before the other process starts, and the one-second sleep blocks
            // the calling thread between the two steps.
            ClosePorts();
			
            Thread.Sleep(1000);
			
            // The file path is wrapped in quotes so that a path containing spaces reaches the
            // process as a single argument. The action and kill values are handed on unchanged.
            new ProcessHandler( Program.PublicSettings.PreviousWheelchairBuilderFolder, Program.PublicSettings.PreviousWheelchairBuilderExe, string.Format( "\"{0}\"", file ), null, action, kill );
        }

        /// <summary>
        /// Test Prepare Order Files...
        /// </summary>
        private void Test_PrepareOrderFiles() {

            LogHandler.LogNewSection( "PrepareOrderFiles" );

            bool stop = false;
            // The sampling step starts at 1. The dialog is given a lower bound of 1, and counter %
            // input.Value further down divides by it.
            Generic<long> input = new Generic<long>( 1 );

            DialogResult result = InvokeShowDialog( new LorvatixNumericInputForm( this, "Use every 'x' def file", input, 1, 100, false ) );

            // Cancelling, or entering a value equal to the master's serial number, ends the run
            // before anything is scanned or deleted.
            if ( result != DialogResult.OK || (long)(ulong)Master.SerialNumber == input.Value ) {

                LogHandler.Log( "Cancelled" );

                return;
            }

            // The answer decides which def files are kept: only those whose configuration's
            // ExtendedRequired matches it.
            bool extended = ShowQuestion( "Use def files meant for extended master module?" );

            // Closing the progress form only sets stop. The loop checks it on sampled iterations,
            // so work already started on a file finishes first.
            LorvatixProgressForm progressForm = new LorvatixProgressForm( this, false, TK.PreparingOrders, true, TK.ClosePreparingOrders, false ) {

                OnClosingAction = ( manuallyClosed ) => { stop = true; }
            };

            // All scanning, deleting and writing runs inside this delegate, which is registered to
            // execute once the progress form is shown.
            ExecuteActionWhenFormIsShown( progressForm, delegate() {

                // Config and sub file descriptions are rebuilt into _configFiles and _subFiles
                // before any def file is loaded, because DefFileLocalized is constructed with
                // them.
                List<string> ConfigFiles = EnvironmentHandler.ScanDir( Program.PublicSettings.ConfigurationFilesFolder, new string[] { Filters.Ics3Cfg }, true );

                FileDescription.GetFileDescriptions( ref _configFiles, ConfigFiles );

                List<string> SubFiles = EnvironmentHandler.ScanDir( Program.PublicSettings.ConfigurationFilesFolder, new string[] { Filters.Ics3Sub }, true );

                FileDescription.GetFileDescriptions( ref _subFiles, SubFiles );

                // Def files left in the temp folder from an earlier run are removed first, so the
                // folder ends up holding only this run's output.
                List<string> files = EnvironmentHandler.ScanDir( Program.PublicSettings.OrdersFolder.DirCombine( "Temp folder" ), new string[] { Filters.Ics3Def }, true );

                foreach ( string file in files ) {

                    file.FileDelete( false );
                }

                files = EnvironmentHandler.ScanDir( Program.PublicSettings.OrdersFolder, new string[] { Filters.Ics3Def }, true );

                // Progress counts every def file found, sampled or not; each file advances it
                // once, unless the loop breaks on stop.
                progressForm.Total = files.Count;

                long counter = 0;

                foreach ( string file in files ) {

                    // Only files where counter is a multiple of the step are processed: with a
                    // step of 3, the files at counter 0, 3, 6 and so on.
                    if ( counter % input.Value ==  0 ) {

                        if ( stop ) {

                            break;
                        }

                        DefFileLocalized localizedDefFile = new DefFileLocalized( ToolTip, file, true, string.Empty, _configFiles, _subFiles );

                        if ( localizedDefFile.Valid ) {

                            try {

                                // The first config file referenced by the def file decides its
                                // extended requirement; a load failure is caught below and treated
                                // as a skip.
                                ConfigurationFileIcs3 configurationFile = new ConfigurationFileIcs3( localizedDefFile.ConfigFiles[0].Value.FilePath, true, true );

                                // Files whose ExtendedRequired differs from the user's choice are
                                // skipped. continue also skips counter++, so the next file gets
                                // the same counter value and is sampled as well.
                                if ( ( extended && !configurationFile.WheelchairDefinition.ExtendedRequired ) || ( !extended && configurationFile.WheelchairDefinition.ExtendedRequired ) ) {

                                    progressForm.Progress++;

                                    continue;
                                }

                            } catch ( Exception ) {

                                // Any exception while reading the configuration counts as a skip,
                                // with the same effect on progress and counter as a mismatch.
                                progressForm.Progress++;

                                continue;
                            }

                            // The output keeps the source file's name but is placed in "Temp
                            // folder" under the orders folder.
                            string tempOrderFileName = Program.PublicSettings.OrdersFolder.DirCombine( "Temp folder" ).DirCombine( file.FileGetName( true ) );

                            // Any existing file with that name is deleted before the def file is
                            // written.
                            tempOrderFileName.FileDelete( true );

                            localizedDefFile.Write( tempOrderFileName );

                        } else {

                            // Invalid def files are only logged; they still advance counter and
                            // progress like a processed file.
                            LogHandler.Log( "Invalid order {0}", file );
                        }
                    }

                    counter++;

                    progressForm.Progress++;
                }

                // The form is closed and disposed both after the loop ends normally and after a
                // break on stop.
                InvokeCloseAndDispose( progressForm );
            } );
        }
        #endregion Extras

        #endregion Methods
    }
}
