using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using FENLANEX.RNetInterface;
using MiriRio;
using WheelchairBuilder;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The ICS3 jobs of the main window against the stand-in chair (stubs/ics3chair on COM44 and the dongle
    /// socket) loaded with the sample chair that matches Sample.icscfg: through MainForm's handler for the
    /// job (WithSample), or through the link calls its chain makes (ConnectionHandler's RnetHandler, chosen
    /// as the connectivity form does).
    /// </summary>
    public class Ics3JobTests : IDisposable
    {
        private const string Port = "COM44";
        private Process _chair;
        private readonly string _state = Path.GetTempFileName();
        /// <summary>The frames the chair received: their link (port or dongle) and command.</summary>
        private readonly string _trace = Path.GetTempFileName();
        private RnetHandler _handler;

        public Ics3JobTests()
        {
            File.Copy(Path.Combine(Ics3ChairTests.ChairFolder, "sample-chair.json"), _state, true);
            _chair = Ics3ChairTests.StartChair(_state, Port, Environment.CurrentDirectory, string.Format("--trace \"{0}\"", _trace));
        }

        public void Dispose()
        {
            WheelchairSystem.MasterVerified = false;
            // The program's links are closed before the chair goes, so none is left on its port.
            ConnectionHandler.RnetSerialHandler.Close(false);
            ConnectionHandler.RnetDongleHandler.Close(false);
            _chair.StandardInput.Close();
            _chair.WaitForExit(5000);
            File.Delete(_state);
            File.Delete(_trace);
        }

        /// <summary>The name the chair stored finds its file among the indexed ones, and the Start tab shows what
        /// was read.</summary>
        [Fact]
        public void TheMatchingFileIsTheIndexedFileTheChairNames()
        {
            string indexed = Path.Combine(WheelchairBuilder.Program.PublicSettings.ChairsFolder, "Sample.icscfg");
            File.Copy(SamplePath("Sample.icscfg"), indexed, true);
            try
            {
                WithSample(Port, form =>
                {
                    FileJobTests.Call(form, "MatchingFile_ButtonClick");
                    Assert.Equal(indexed, WheelchairBuilder.Program.FileHandler.MatchingConfigurationFile.Path);
                    Assert.Equal("1100001", FileJobTests.Field<LorvatixInfoControl>(form, "_startInfoControlMasterSerialNumber").LabelValue.Text);
                });
            }
            finally
            {
                File.Delete(indexed);
            }
        }

        /// <summary>Of a sub file's entries only those for the chair's chassis are written; the sample's
        /// entry follows a copy of it for chassis 1 with another weight.</summary>
        [Fact]
        public void OnlyTheSubFileEntryForTheChairsChassisIsWritten()
        {
            string sample = File.ReadAllText(SamplePath("Sample.icssub")), file = Path.Combine(Path.GetTempPath(), "OtherChassis.icssub");
            string entry = sample.Substring(sample.IndexOf("  <validatevalue>")).Replace("</icssub>", string.Empty);
            File.WriteAllText(file, sample.Replace("</icssub>", entry.Replace(">2</ChassisType>", ">1</ChassisType>").Replace("\"100\"", "\"120\"") + "</icssub>"));
            bool? notMeantForTheChair = null;
            WithSample(Port, form =>
            {
                FileJobTests.Call(form, "SubFile_ButtonClick", new List<string> { file }, (Action<bool, bool>)((written, notMeant) => notMeantForTheChair = notMeant), null);
                FileJobTests.Pump(() => notMeantForTheChair != null, 60000);
            });
            File.Delete(file);
            Assert.False(notMeantForTheChair);
            Connect(ConnectionType.Ics3, Port);
            Assert.Equal(100, Ics3ChairTests.Call<ushort>((ok, fail) => _handler.ReadSettingInt(SettingId.UserWeight, 0, 1, ok, fail)));
        }

        /// <summary>A sub file's LIN parameter with a bitmask writes only the bits of its mask: the tilt node's
        /// maximum current 6000 (0x1770) keeps its high byte when the sub file sets the low byte to 0.</summary>
        [Fact]
        public void ASubFileLinParameterWritesOnlyTheBitsOfItsMask()
        {
            string file = Path.Combine(Path.GetTempPath(), "Bitmask.icssub");
            File.WriteAllText(file, File.ReadAllText(SamplePath("Sample.icssub")).Replace("</subvalue>",
                "  <LINParameter Function=\"Tilt\" FunctionTypeID=\"1\" NodeType=\"Actuator\" ItemNr=\"234567\" Name=\"MaxCurrent\" bitmask=\"255\" Value=\"0\" />\n    </subvalue>"));
            bool? written = null;
            WithSample(Port, form =>
            {
                FileJobTests.Call(form, "SubFile_ButtonClick", new List<string> { file }, (Action<bool, bool>)((anything, notMeant) => written = anything), null);
                FileJobTests.Pump(() => written != null, 60000);
            });
            File.Delete(file);
            Assert.True(written);
            Connect(ConnectionType.Ics3, Port);
            var node = Ics3ChairTests.Call<Node>((ok, fail) => _handler.ReadParameterListEntry(3, 1, 0, ok, fail));
            Assert.Equal(0x1700, node.Parameters.Single(p => p.Index == 1).Data);
        }

        /// <summary>The Start tab's wheelchair serial form refuses a number of no known product and writes
        /// a valid one.</summary>
        [Fact]
        public void AnInvalidWheelchairSerialNumberIsRefusedAndAValidOneWritten()
        {
            bool refused = false;
            WithSample(Port, form =>
            {
                FileJobTests.Answer<LorvatixWheelchairSerialNumberForm>(dialog =>
                {
                    Type(dialog, "1991234\r");
                    refused = !dialog.IsDisposed && dialog.DialogResult == DialogResult.None;
                    Type(dialog, "\b\b\b\b\b\b\b1059876\r");
                });
                // The label is clickable once a read has opened the port.
                Connect(ConnectionType.Ics3, Port);
                FileJobTests.Call(form, "WheelchairSerialNumber_LabelClick");
            });
            Assert.True(refused);
            Connect(ConnectionType.Ics3, Port);
            Assert.Equal("1059876", Ics3ChairTests.Call<string>((ok, fail) => _handler.ReadWheelchairSerialNumber(ok, fail)));
        }

        /// <summary>The backup offered after the write reads the chair back (its history texts, such as the
        /// wheelchair serial) into the file chosen.</summary>
        [Fact]
        public void TheBackupAfterAWriteSavesTheChairReadBackToTheChosenFile()
        {
            string backup = Path.Combine(Path.GetTempPath(), "Backup.icscfg");
            File.Delete(backup);
            WheelchairSystem.NodesVerified = false;
            WithSample(Port, form =>
            {
                FileJobTests.Answer<Form>(dialog =>
                {
                    var yes = FileJobTests.Controls(dialog).OfType<LorvatixButton>().FirstOrDefault(b => b.Text == "General_Yes");
                    if (yes != null)
                        yes.PerformClick();
                    else if (dialog.GetType().Name == "DialogForm")
                        FileJobTests.ChooseFile(dialog, backup);
                }, true);
                FileJobTests.Field<LorvatixButton>(form, "_settingsButtonWriteToIcs").ClickAction(null);
                FileJobTests.Pump(() => File.Exists(backup) && WheelchairSystem.NodesVerified, 120000);
            });
            string saved = File.ReadAllText(backup);
            File.Delete(backup);
            Assert.Contains("id=\"73\">1051234<", saved);
        }

        /// <summary>The write refuses a chair of another chassis than the configuration's, and names the chair's.</summary>
        [Fact]
        public void TheWriteRefusesAChairOfAnotherChassis()
        {
            Connect(ConnectionType.Ics3, Port);
            Assert.True(Ics3ChairTests.Call<bool>((ok, fail) => _handler.WriteChassisType(1, () => ok(true), fail)));
            bool? written = null;
            var shown = new List<string>();
            WithSample(Port, form =>
            {
                FileJobTests.Answer<LorvatixDialogResultForm>(dialog =>
                {
                    shown.AddRange(FileJobTests.Controls(dialog).Select(control => control.Text));
                    FileJobTests.Press(dialog, "General_Ok");
                });
                FileJobTests.Call(form, "WriteSettings_ButtonClick", false, (Action<bool>)(ok => written = true), (Action)(() => written = false));
                FileJobTests.Pump(() => written != null, 60000);
            });
            Assert.False(written);
            Assert.Contains(shown, text => text.StartsWith(TranslationKeys.GlobalChassis.Translate() + ": ") && text.EndsWith("(1)"));
        }

        /// <summary>The read fills a file that holds fewer history entries than the eight lines the chair
        /// keeps; the lines with no entry are passed over.</summary>
        [Fact]
        public void TheReadFillsAFileWithFewerHistoryEntriesThanTheChairsLines()
        {
            string file = Path.Combine(Path.GetTempPath(), "ShortHistory.icscfg");
            File.WriteAllText(file, Regex.Replace(File.ReadAllText(SamplePath("Sample.icscfg")), "\\s*<entry label=\"[5-8]\" id=\"\\d+\" />", string.Empty));
            bool? read = null;
            WithSample(Port, form =>
            {
                FileJobTests.Call(form, "OpenOtherConfigFile_ButtonClick", file, null);
                FileJobTests.Call(form, "ReadSettings_ButtonClick", (Action)(() => read = true), (Action)(() => read = false), true);
                FileJobTests.Pump(() => read != null, 60000);
            });
            File.Delete(file);
            Assert.True(read);
        }

        /// <summary>The live battery voltage (245 at scale 0.1, shown whole) shows on the Settings tab, read again
        /// and again until stopped; a file whose only live setting is hidden at the user's level stops reading.</summary>
        [Fact]
        public void TheLiveBatteryVoltageShowsOnTheSettingsTabUntilStopped()
        {
            WithSample(Port, form =>
            {
                var battery = WheelchairBuilder.Program.FileHandler.ConfigurationFileIcs3.GetEntry("ics", "Settings", "Battery");
                FileJobTests.Call(form, "ReadLiveSettings_ButtonClick");
                FileJobTests.Pump(() => battery.UiLabel.Text != string.Empty);
                Assert.Equal("25 V", battery.UiLabel.Text);

                FileJobTests.Call(form, "ReadLiveSettings_ButtonClick");
                FileJobTests.Pump(() => FileJobTests.Field<WheelchairBuilder.ReadLiveValuesStates>(form, "_readLiveValueState") == WheelchairBuilder.ReadLiveValuesStates.NotReading);
                Assert.Equal(WheelchairBuilder.ReadLiveValuesStates.NotReading, FileJobTests.Field<WheelchairBuilder.ReadLiveValuesStates>(form, "_readLiveValueState"));

                WheelchairBuilder.Program.UserLevel = 5;
                string hidden = Path.Combine(Path.GetTempPath(), "HiddenLive.icscfg");
                File.WriteAllText(hidden, File.ReadAllText(SamplePath("Sample.icscfg")).Replace("live=\"1\"", "live=\"1\" viewlevel=\"4\""));
                FileJobTests.Call(form, "OpenOtherConfigFile_ButtonClick", hidden, null);
                File.Delete(hidden);
                battery = WheelchairBuilder.Program.FileHandler.ConfigurationFileIcs3.GetEntry("ics", "Settings", "Battery");
                FileJobTests.Call(form, "ReadLiveSettings_ButtonClick");
                FileJobTests.Pump(() => FileJobTests.Field<WheelchairBuilder.ReadLiveValuesStates>(form, "_readLiveValueState") == WheelchairBuilder.ReadLiveValuesStates.NotReading);
                Assert.Equal(WheelchairBuilder.ReadLiveValuesStates.NotReading, FileJobTests.Field<WheelchairBuilder.ReadLiveValuesStates>(form, "_readLiveValueState"));
                Assert.False(battery.LiveValueRead);
            });
        }

        /// <summary>Verify, through MainForm and the dongle, shows the master's status parameters read at
        /// their own ids (not at the serial's, node type's, function id's or firmware's), the nodes' serials, the Lift's
        /// position and the stall the Tilt node reports in its error word; live status then reads them again (yellow,
        /// the Tilt at 55 "Stalled") until stopped.</summary>
        [Fact]
        public void VerifyAndLiveStatusShowTheMastersStatusTheNodesSerialsAndPositionsAndTheTiltsStall()
        {
            _chair.StandardInput.Close();
            _chair.WaitForExit(5000);
            File.WriteAllText(_state, File.ReadAllText(_state).Replace("\"positions\": {", "\"errors\": {\"1\": 16}, \"positions\": {\"1\": [55, 0], "));
            _chair = Ics3ChairTests.StartChair(_state, Port, Environment.CurrentDirectory);
            WithSample(Port, form =>
            {
                EnvironmentHandler.PortSettings.Type = ConnectionType.RnetDongle;
                EnvironmentHandler.PortSettings.RnetDongleName = "R-net USB Dongle";
                Verify(form);
                Func<string, LorvatixLabel> value = name => FileJobTests.Field<LorvatixInfoControl>(form, name).LabelValue;
                Assert.Equal("1.25", value("_statusInfoControlUribFirmware").Text);
                Assert.Equal(LorvatixColors.Green, value("_statusInfoControlUribFirmware").BackColor);
                Assert.Equal("120mA", value("_statusInfoControlCurrent").Text);
                Assert.Equal("24V", value("_statusInfoControlVoltage").Text);
                Assert.Equal(TranslationKeys.Off.Translate(), value("_statusInfoControlInhibitOut").Text);
                var nodes = FileJobTests.Field<LorvatixTable>(form, "_statusTableNodes");
                Assert.Equal(new[] { "1100002", "1100003" }, new[] { nodes[3, 1].Text, nodes[3, 2].Text });
                Assert.Equal("150", nodes[6, 2].Text);
                Assert.Equal(TranslationKeys.Stall.Translate(), nodes[7, 1].Text);
                Assert.Equal(LorvatixColors.Red, nodes[7, 1].BackColor);

                FileJobTests.Call(form, "ReadLiveStatus_ButtonClick");
                FileJobTests.Pump(() => nodes[6, 2].BackColor == LorvatixColors.Yellow);
                FileJobTests.Call(form, "ReadLiveStatus_ButtonClick");
                FileJobTests.Pump(() => FileJobTests.Field<WheelchairBuilder.ReadLiveValuesStates>(form, "_readLiveValueState") == WheelchairBuilder.ReadLiveValuesStates.NotReading);
                Assert.Equal("150", nodes[6, 2].Text);
                Assert.Equal(new[] { "55", TranslationKeys.Stalled.Translate() }, new[] { nodes[6, 1].Text, nodes[7, 1].Text });
                Assert.Equal(LorvatixColors.Yellow, value("_statusInfoControlCurrent").BackColor);
                Assert.Equal("120mA", value("_statusInfoControlCurrent").Text);
            });
        }

        /// <summary>The master's and a node's serial numbers are changed to the ones typed, and verify reads them
        /// back.</summary>
        [Fact]
        public void TheMasterAndNodeSerialNumbersAreChangedToTheOnesTyped()
        {
            WheelchairBuilder.Program.PublicSettings.AllowSerialNumberChange = true;
            try
            {
                WithSample(Port, form =>
                {
                    Verify(form);
                    FileJobTests.Answer<LorvatixNumericInputForm>(dialog => Type(dialog, new string('\b', 10) + "1100009\r"));
                    FileJobTests.Call(form, "SerialNumber_Master_LabelClick");
                    FileJobTests.Answer<LorvatixNumericInputForm>(dialog => Type(dialog, new string('\b', 10) + "1100005\r"));
                    FileJobTests.Call(form, "SerialNumber_Node_labelClick", 1);
                    Verify(form);
                    Assert.Equal(1100009u, WheelchairSystem.Master.SerialNumber);
                    Assert.Equal(1100005u, WheelchairSystem.Node(1).SerialNumber);
                });
            }
            finally
            {
                WheelchairBuilder.Program.PublicSettings.AllowSerialNumberChange = false;
            }
        }

        /// <summary>The Tilt node is reassigned to its function's second (long-stroke) node chosen in the form, and
        /// the verify that follows reads it.</summary>
        [Fact]
        public void TheTiltNodeIsReassignedToTheNodeChosenInTheForm()
        {
            WithSample(Port, form =>
            {
                Verify(form);
                FileJobTests.Answer<WheelchairBuilder.FunctionNodeForm>(dialog =>
                {
                    FileJobTests.Controls(dialog).OfType<LorvatixCheckBox>().First(box => box.Label.Text.StartsWith("2: ")).ClickEvent();
                    FileJobTests.Press(dialog, "Ok");
                });
                FileJobTests.Call(form, "FunctionNode_FunctionClick", 1);
                FileJobTests.Pump(() => WheelchairSystem.NodesVerified && WheelchairSystem.Node(1).FunctionNodeIndex == 2 && FileJobTests.Idle, 60000);
                Assert.Equal(2u, WheelchairSystem.Node(1).FunctionNodeIndex);
            });
        }

        /// <summary>Once asked, the Lift actuator (a linear actuator calibrated at its measured length) is driven to
        /// its inward end stop and calibrated: its cell on the Status tab turns green as the calibration dialog ends.</summary>
        [Fact]
        public void TheLiftActuatorIsCalibratedAtItsInwardEndStop()
        {
            WithSample(Port, form =>
            {
                Verify(form);
                var cell = FileJobTests.Field<LorvatixTable>(form, "_statusTableNodes")[6, 2];
                bool verifying = false;
                FileJobTests.Answer("General_Yes");
                FileJobTests.Answer<LorvatixDialogResultForm>(dialog => verifying |= FileJobTests.Controls(dialog).Any(c => c.Text == "VerifyingTheSystem"), true);
                FileJobTests.Call(form, "Calibration_PositionClick", 2);
                Assert.Equal(LorvatixColors.Green, cell.BackColor);
                // The master restarts and the system is verified again.
                FileJobTests.Pump(() => verifying && FileJobTests.Idle, 60000);
                Assert.True(WheelchairSystem.NodesVerified);
            });
        }

        /// <summary>The Restart menu restarts the master over the COM port, and again through the dongle,
        /// plugged in since the start and chosen in the Connectivity menu: the frames of that restart reach the dongle
        /// only.</summary>
        [Fact]
        public void AfterASwitchFromTheComPortToTheDongleTheRestartsFramesReachTheDongleOnly()
        {
            string dongle = Path.Combine(Environment.CurrentDirectory, "RnetDongle.wmi");
            FileJobTests.RunWindow(form =>
            {
                EnvironmentHandler.PortSettings.Type = ConnectionType.Ics3;
                EnvironmentHandler.PortSettings.SerialPortName = Port;
                Restart(form, "port 32");

                File.WriteAllLines(dongle, new[] { "R-net USB Dongle", @"USB\VID_0403&PID_E128\RNET0001" });
                FileJobTests.Answer<LorvatixConnectivityForm>(dialog => FileJobTests.Press(dialog, "R-net USB Dongle"));
                FileJobTests.Call(form, "PictureBoxConnectivity_Click");
                int before = File.ReadAllLines(_trace).Length;
                Restart(form, "dongle 32");
                Assert.All(File.ReadAllLines(_trace).Skip(before), frame => Assert.StartsWith("dongle ", frame));
            });
            File.Delete(dongle);
        }

        /// <summary>
        /// The Restart menu, until the master's reset (command 32) has reached it on the link and the
        /// progress forms are closed.
        /// </summary>
        private void Restart(WheelchairBuilder.MainForm form, string reset)
        {
            int before = File.ReadAllLines(_trace).Length;
            FileJobTests.Call(form, "PictureBoxRestart_Click");
            FileJobTests.Pump(() => File.ReadAllLines(_trace).Skip(before).Contains(reset) && FileJobTests.Idle, 30000);
            Assert.Contains(reset, File.ReadAllLines(_trace).Skip(before));
            Assert.True(FileJobTests.Idle);
        }

        /// <summary>Behind the development-PC gate: read all, through MainForm, saves the chair's revisions,
        /// its settings and the parameter list of each node of the open configuration's definition.</summary>
        [Fact]
        public void ReadAllSavesTheChairsRevisionsSettingsAndParameterLists()
        {
            string saved = null;
            WithSample(Port, form =>
            {
                FileJobTests.Call(form, "Test_ReadAllSettings_ButtonClick", (Action<string>)(file => saved = file));
                FileJobTests.Pump(() => saved != null, 60000);
            });
            var read = new WheelchairBuilder.ParameterIdSettings(saved);
            File.Delete(saved);

            Assert.Equal(3400, read.Firmware);
            Assert.Equal(90, read.ParameterIds.Single(setting => setting.Id == (uint)SettingId.UserWeight).Value);
            // Tilt's two nodes and Lift's: the second tilt node's list holds its longer stroke.
            Assert.Equal(new[] { 450, 600, 300 }, read.Nodes.Select(node => node.Settings.ActMax).ToArray());
        }

        /// <summary>Behind the development-PC gate: the validation run, through MainForm, resets all and builds the chair from a definition
        /// file, reads it, resets all again, starts the previous builder (its stand-in programs nothing), reads again and
        /// mails the comparison of the two reads.</summary>
        [Fact]
        public void TheValidationRunMailsTheComparisonOfTheChairsReadsAfterBothBuilders()
        {
            string definition = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName, "1051234_1001.icsdef");
            File.WriteAllLines(definition, new[] { SamplePath("Sample.icscfg"), SamplePath("Sample.icssub") });
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string mail = null;
            new Thread(() => { try { mail = FileJobTests.Receive(listener); } catch (SocketException) { } }) { IsBackground = true }.Start();
            int smtpPort = EnvironmentHandler.PortSettings.SmtpPort;
            try
            {
                EnvironmentHandler.PortSettings.SmtpHost = "127.0.0.1";
                EnvironmentHandler.PortSettings.SmtpPort = ((IPEndPoint)listener.LocalEndpoint).Port;
                EnvironmentHandler.PortSettings.Type = ConnectionType.Ics3;
                EnvironmentHandler.PortSettings.SerialPortName = Port;
                FileJobTests.RunWindow(form =>
                {
                    // Reset all clears the wheelchair serial: the build writes the one the definition names, as from the
                    // command line (set once the window is up, so the start does not look for its backup).
                    WheelchairBuilder.Program.ProvidedSerialNumber = 1051234;
                    // The run ends with the message "Done!".
                    FileJobTests.Answer("General_Ok");
                    FileJobTests.Call(form, "Test_StartTest_ButtonClick", new List<string> { definition });
                    FileJobTests.Pump(() => mail != null && FileJobTests.Idle, 240000);
                }, 240000);
            }
            finally
            {
                EnvironmentHandler.PortSettings.SmtpPort = smtpPort;
                WheelchairBuilder.Program.ProvidedSerialNumber = 0;
                listener.Stop();
                Directory.Delete(Path.GetDirectoryName(definition), true);
            }
            // The second read finds the settings the reset cleared and the stand-in left so.
            Assert.Contains("Subject: Fail", mail);
            Assert.Contains("Setting 25 (0,1) = 100 against setting 25 (0,1) = 0", mail);
        }

        private static string SamplePath(string name)
        {
            return Path.Combine(TestSetup.Root, "WheelchairBuilder", "Samples", name);
        }

        /// <summary>
        /// Shows the main window with Sample.icscfg open and the chair's port chosen, as the jobs begin.
        /// </summary>
        internal static void WithSample(string port, Action<WheelchairBuilder.MainForm> job)
        {
            FileJobTests.RunWindow(form =>
            {
                FileJobTests.Call(form, "OpenOtherConfigFile_ButtonClick", SamplePath("Sample.icscfg"), null);
                EnvironmentHandler.PortSettings.Type = ConnectionType.Ics3;
                EnvironmentHandler.PortSettings.SerialPortName = port;
                job(form);
            });
        }

        /// <summary>Verifies the system through the Status tab's button, as the jobs on its tables need first.</summary>
        internal static void Verify(WheelchairBuilder.MainForm form)
        {
            bool? verified = null;
            FileJobTests.Call(form, "Verify_ButtonClick", true, false, (Action)(() => verified = true), (Action)(() => verified = false), true, false);
            FileJobTests.Pump(() => verified != null, 60000);
            Assert.True(verified);
        }

        private void Connect(ConnectionType type, string name)
        {
            _handler = Ics3ChairTests.Connect(type, name);
        }

        /// <summary>Types into a number form: digits, \b for Backspace and \r for Enter.</summary>
        internal static void Type(Form form, string keys)
        {
            foreach (char key in keys)
                typeof(AbstractInputForm).GetMethod("Form_KeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form,
                    new object[] { new KeyEventArgs(key == '\b' ? Keys.Back : key == '\r' ? Keys.Enter : Keys.D0 + (key - '0')) });
        }
    }
}
