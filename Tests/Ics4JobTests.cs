using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MiriRio;
using Newtonsoft.Json.Linq;
using WheelchairBuilder;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The ICS4 jobs of the main window through MainForm's own handlers (shown as FileJobTests shows it, with
    /// Sample.ics4cfg open), against the stand-in master module (stubs/ics4module) on a pty linked as COM48 in
    /// the working directory, started from Sample.json as a test edits it. The jobs' dialogs are answered OK or
    /// Yes, as a user does; a file dialog is given the file a test names. The clean-up ends the module whatever
    /// the test left. Jobs behind the development-PC gate are reached by calling the handlers the gate guards.
    /// </summary>
    public class Ics4JobTests : IDisposable
    {
        private const string Port = "COM48";
        private static readonly string Folder = Ics4ModuleTests.Module.Folder;
        private readonly string _state = Path.GetTempFileName();
        private Process _module;
        private string _file;

        public Ics4JobTests()
        {
            EnvironmentHandler.PortSettings.Type = ConnectionType.Ics4;
            Program.FileHandler.ConfigurationFileIcs3 = null;
            WheelchairSystem.MasterVerified = WheelchairSystem.NodesVerified = false;
        }

        public void Dispose()
        {
            try
            {
                ConnectionHandler.RnetFtdiHandler.Close(false, false);
                // A job that failed may leave the bootloader open and its window's handlers on it.
                BootloaderHandler.Close();
                foreach (string handlers in new[] { "AutoBaudrateEvent", "ProgrammingEvent", "ReadFlashEvent" })
                    typeof(BootloaderHandler).GetField(handlers, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
                FtdiHandler.Ics4MasterModuleHandler.Close();
            }
            finally
            {
                if (_module != null && !_module.HasExited)
                    _module.Kill();
                _module?.WaitForExit();
                foreach (string file in new[] { Port, Port + ".wmi", _state })
                    File.Delete(Path.Combine(Environment.CurrentDirectory, file));
                EnvironmentHandler.PortSettings.Type = ConnectionType.Undefined;
                Program.UserLevel = 5;
            }
        }

        /// <summary>The write sends the open configuration's settings, and the module's error for invalid
        /// stored parameters clears.</summary>
        [Fact]
        public void WriteSendsTheSettingsOfTheOpenConfiguration()
        {
            Start();
            bool? written = null;
            Run(form =>
            {
                Program.FileHandler.ConfigurationFileIcs4.GetSettingByName("WheelchairSerialNumber").Values[0].Value = 1052222;
                FileJobTests.Call(form, "WriteSettings_ButtonClick", false, (Action<bool>)(any => written = true), (Action)(() => written = false));
                FileJobTests.Pump(() => written != null && FileJobTests.Idle);
            });
            Assert.True(written);
            Assert.Equal(1052222, (int)State["Parameters"]["260"]["Value"]);
            Assert.Empty(State["Status"]["ErrorCodes"]);
        }

        /// <summary>The values read show in the Settings screens, editable at the definition's edit level.</summary>
        [Fact]
        public void ReadValuesAppearInTheSettingsScreens()
        {
            Start(state =>
            {
                state["Parameters"]["260"]["Value"] = 1057777;
                state["Status"]["ErrorCodes"] = new JArray();
            });
            Program.UserLevel = 1;
            Run(form =>
            {
                bool? read = null;
                FileJobTests.Call(form, "ReadSettings_ButtonClick", (Action)(() => read = true), (Action)(() => read = false), true);
                FileJobTests.Pump(() => read != null && FileJobTests.Idle);
                Assert.True(read);
                var value = FileJobTests.Controls(FileJobTests.Field<Control>(form, "_panelOfTabButtonSettings")).OfType<LorvatixLabel>().Single(l => l.Text == "1057777");
                Assert.NotNull(value.ClickAction);
            });
        }

        /// <summary>Verify fills the status tabs from the module's status and configuration, its switchbox
        /// included.</summary>
        [Fact]
        public void VerifyFillsTheStatusTablesSwitchboxIncluded()
        {
            Start();
            Run(form =>
            {
                Assert.True(Verify(form));
                Func<string, int, int, string> cell = (table, column, row) => FileJobTests.Field<LorvatixTable>(form, table)[column, row].Text;
                Assert.Equal("4001234", FileJobTests.Field<LorvatixInfoControl>(form, "_statusInfoControlIcs4SerialNumber").LabelValue.Text);
                Assert.Equal("0x2F07", cell("_statusTableErrorCodes", 0, 1));
                Assert.Equal("-100", cell("_statusTableSeatStatus", 5, 1));
                Assert.Equal("120", cell("_statusTableActuators", 1, 1));
                Assert.Equal(new[] { "2", "0x01" }, new[] { cell("_statusTableSwitchboxes", 0, 1), cell("_statusTableSwitchboxes", 1, 1) });
                Assert.Equal("8", cell("_statusTableNodeConfiguration", 2, 1));
            });
        }

        /// <summary>A module plugged in after start-up is found when a job connects.</summary>
        [Fact]
        public void TheModuleIsFoundWhenItComesAfterStartUp()
        {
            Run(form =>
            {
                Start();
                Assert.True(Verify(form));
            });
        }

        /// <summary>Live status colours the verified tables until it is stopped.</summary>
        [Fact]
        public void LiveStatusFillsTheVerifiedTablesUntilStopped()
        {
            Start();
            Run(form =>
            {
                Assert.True(Verify(form));
                var buttons = FileJobTests.Field<LorvatixTable>(form, "_statusTableSwitchboxes")[1, 1];
                FileJobTests.Call(form, "ReadLiveStatus_ButtonClick");
                FileJobTests.Pump(() => buttons.BackColor == LorvatixColors.Yellow);
                Assert.Equal(LorvatixColors.Yellow, buttons.BackColor);
                FileJobTests.Call(form, "ReadLiveStatus_ButtonClick");
                // The stop resets the colours after it sets the state.
                FileJobTests.Pump(() => FileJobTests.Field<ReadLiveValuesStates>(form, "_readLiveValueState") == ReadLiveValuesStates.NotReading && buttons.BackColor == LorvatixColors.DefaultBackColor);
                Assert.Equal(LorvatixColors.DefaultBackColor, buttons.BackColor);
            });
        }

        /// <summary>The backup zips the flash read through the bootloader, the plug-and-play file, the
        /// firmware package and the parameters.</summary>
        [Fact]
        public void BackupZipsTheFlashPlugAndPlayFileFirmwarePackageAndParameters()
        {
            Start();
            Func<string[]> zips = () => Directory.GetFiles(Program.PublicSettings.BackupFolder, "4001234 1051234 *.zip");
            Run(form =>
            {
                FileJobTests.Call(form, "BackupSystem_ButtonClick");
                FileJobTests.Pump(() => zips().Any() && FileJobTests.Idle, 50000);
            });
            string zip = zips().Single();
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(zip))
                {
                    Assert.Equal(new[] { "FLASH", "FWP", "PAR", "PNP" }, archive.Entries.Select(e => e.Name.Split(' ')[0]).OrderBy(n => n));
                    Assert.Equal(0x100000, archive.Entries.Single(e => e.Name.StartsWith("FLASH")).Length);
                }
            }
            finally
            {
                File.Delete(zip);
            }
        }

        /// <summary>The Restart menu restarts the module, which then runs in normal mode again.</summary>
        [Fact]
        public void RestartBringsTheModuleBackInNormalMode()
        {
            Start();
            Run(form =>
            {
                ConnectionHandler.RnetFtdiHandler.OpenPort(null, false);
                Assert.True(ConfigurationModeEntered());
                FileJobTests.Call(form, "PictureBoxRestart_Click");
                FileJobTests.Pump(() => FileJobTests.Idle);
                Assert.True(ConfigurationModeEntered());
            });
        }

        /// <summary>Behind the development-PC gate: the master firmware cell flashes the shipped master image
        /// through the bootloader, and the module then runs at its revision.</summary>
        [Fact]
        public void TheFirmwareCellFlashesTheShippedMasterImage()
        {
            Start(state => state["Master"]["Version"] = 0);
            Run(form =>
            {
                FileJobTests.Call(form, "Ics4_FirmwareVersion_labelClick");
                FileJobTests.Pump(() => (int)State["Master"]["Version"] == 1 && FileJobTests.Idle, 40000);
                Assert.True(Verify(form));
            });
            Assert.Equal(1, (int)State["Master"]["Version"]);
        }

        /// <summary>Behind the development-PC gate: the firmware package made of the chosen ICS4 actuator image is uploaded with that
        /// node type (8), as the sample module holds it.</summary>
        [Fact]
        public void TheFirmwarePackageOfTheChosenActuatorImageIsUploadedWithItsNodeType()
        {
            Start(state => ((JObject)state["Files"]).Remove("129"));
            _file = Path.Combine(EnvironmentHandler.FirmwareDirectory, "Ics4Actuator_1.hex");
            Run(form =>
            {
                Assert.True(Verify(form));
                FileJobTests.Call(form, "Ics4_FirmwareFile_labelClick");
                FileJobTests.Pump(() => State["Files"]["129"] != null && FileJobTests.Idle);
            });
            string package = (string)State["Files"]["129"];
            Assert.Equal("c00108", package.Substring(14, 6));
            Assert.Equal((string)JObject.Parse(File.ReadAllText(Path.Combine(Folder, "Sample.json")))["Files"]["129"], package);
        }

        /// <summary>The master rescue programs both rescue images through the bootloader, and the module then
        /// runs at their revisions.</summary>
        [Fact]
        public void TheMasterRescueProgramsBothRescueImages()
        {
            Start(state => state["Master"]["Version"] = 0);
            Run(form =>
            {
                FileJobTests.Call(form, "RescueMaster_Ics4_ButtonClick", false);
                FileJobTests.Pump(() => (int)State["Master"]["SeatPluginVersion"] == 1 && FileJobTests.Idle, 40000);
            });
            Assert.Equal(new[] { 1, 1 }, new[] { (int)State["Master"]["Version"], (int)State["Master"]["SeatPluginVersion"] });
        }

        #region Helpers

        /// <summary>
        /// Starts the module from the sample state as <paramref name="edit"/> changes it; returns once its port exists.
        /// </summary>
        private void Start(Action<JObject> edit = null)
        {
            JObject state = JObject.Parse(File.ReadAllText(Path.Combine(Folder, "Sample.json")));
            edit?.Invoke(state);
            File.WriteAllText(_state, state.ToString());
            _module = Ics4ModuleTests.Module.StartModule(_state, Port);
        }

        private JObject State { get { return JObject.Parse(File.ReadAllText(_state)); } }

        /// <summary>
        /// Runs the job in the main window once Sample.ics4cfg is open, answering the dialogs the while.
        /// </summary>
        private void Run(Action<MainForm> job)
        {
            FileJobTests.RunWindow(form =>
            {
                FileJobTests.Answer<Form>(Answer, true);
                FileJobTests.Call(form, "OpenOtherConfigFile_ButtonClick", Path.Combine(TestSetup.Root, "WheelchairBuilder", "Files", "Samples", "Sample.ics4cfg"), null);
                FileJobTests.Pump(() => Program.FileHandler.ConfigurationFileIcs4 != null && FileJobTests.Idle);
                job(form);
            });
        }

        /// <summary>
        /// Presses OK or Yes on the program's dialogs, and gives a file dialog the test's file.
        /// </summary>
        private void Answer(Form dialog)
        {
            var answers = new[] { TranslationKeys.General_Ok.Translate(), TranslationKeys.General_Yes.Translate() };
            var result = dialog as LorvatixDialogResultForm;
            if (result != null && result.Visible && result.ButtonOk != null && result.ButtonOk.IsEnabled && answers.Contains(result.ButtonOk.Text))
                result.ButtonOk.PerformClick();
            else if (dialog.Visible && dialog.AcceptButton != null && dialog.GetType().Name == "DialogForm")
                FileJobTests.ChooseFile(dialog, _file);
        }

        private static bool Verify(MainForm form)
        {
            bool? verified = null;
            FileJobTests.Call(form, "Verify_ButtonClick", false, false, (Action)(() => verified = true), (Action)(() => verified = false), true, false);
            FileJobTests.Pump(() => verified != null && FileJobTests.Idle);
            return verified == true;
        }

        /// <summary>
        /// Asks the module to enter its configuration mode: true when it did, false when it was in it already.
        /// </summary>
        private static bool ConfigurationModeEntered()
        {
            return Ics3ChairTests.Call<bool>((ok, failed) => ConnectionHandler.RnetFtdiHandler.WriteConfigurationMode(true, ok, failed));
        }

        #endregion
    }
}
