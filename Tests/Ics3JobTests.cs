using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FENLANEX.RNetInterface;
using MiriRio;
using WheelchairBuilder;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The ICS3 jobs of the main window, through MainForm's handler for the job or through the link calls its
    /// chain makes (ConnectionHandler's RnetHandler, chosen as the connectivity form does), against the
    /// stand-in chair (stubs/ics3chair on COM44 and the dongle socket) loaded with the sample chair that
    /// matches Sample.icscfg.
    /// </summary>
    public class Ics3JobTests : IDisposable
    {
        private const string Port = "COM44";
        private readonly Process _chair;
        private readonly string _state = Path.GetTempFileName();
        private RnetHandler _handler;

        public Ics3JobTests()
        {
            File.Copy(Path.Combine(Ics3ChairTests.ChairFolder, "sample-chair.json"), _state, true);
            _chair = Ics3ChairTests.StartChair(_state, Port, Environment.CurrentDirectory);
        }

        public void Dispose()
        {
            _handler?.Close(false);
            _chair.StandardInput.Close();
            _chair.WaitForExit(5000);
            File.Delete(_state);
        }

        /// <summary>Job 8: what the match reads (wheelchair serial, seat, chassis, stored name) identifies Sample.icscfg.</summary>
        [Fact]
        public void TheMatchingFileReadsIdentifyTheSampleConfiguration()
        {
            Connect(ConnectionType.Ics3, Port);
            var config = new ConfigurationFileIcs3(SamplePath("Sample.icscfg"));
            string serial = Ics3ChairTests.Call<string>((ok, fail) => _handler.ReadWheelchairSerialNumber(ok, fail));
            Assert.True(long.TryParse(serial, out long number) && EnvironmentHandler.GlobalSettings.IsValidSerialNumber(number), serial);
            Assert.Equal(config.Type.SeatType, Ics3ChairTests.Call<ushort>((ok, fail) => _handler.ReadSeatingType(ok, fail)));
            Assert.Equal(config.Type.ChassisType, Ics3ChairTests.Call<ushort>((ok, fail) => _handler.ReadChassisType(ok, fail)));
            Assert.Equal("Sample", Ics3ChairTests.Call<string>((ok, fail) => _handler.ReadStoredConfigFile(ok, fail)));
        }

        /// <summary>Jobs 12 and 13 through the dongle: a setting written is read back; the chair counts as written.</summary>
        [Fact]
        public void ThroughTheDongleASettingIsWrittenAndReadBack()
        {
            Connect(ConnectionType.RnetDongle, "R-net USB Dongle");
            Assert.NotEqual(0, Ics3ChairTests.Call<ushort>((ok, fail) => _handler.ReadSettingsDownloaded(ok, fail)));
            Assert.True(Ics3ChairTests.Call<bool>((ok, fail) => _handler.WriteSettingInt(SettingId.UserWeight, 120, 0, 1, () => ok(true), fail)));
            Assert.Equal(120, Ics3ChairTests.Call<ushort>((ok, fail) => _handler.ReadSettingInt(SettingId.UserWeight, 0, 1, ok, fail)));
            // Verify walks the node ids: an absent node answers that none responded.
            Assert.Equal(0u, Ics3ChairTests.Call<uint>((ok, fail) => _handler.ReadSerialNumber(3, ok, fail)));
            for (int sid = 3; sid <= 14; sid++)
            {
                Assert.Equal(0, Ics3ChairTests.Call<ushort>((ok, fail) => _handler.ReadNodeInfo(sid, ok, fail)));
                Assert.Equal(0, Ics3ChairTests.Call<byte>((ok, fail) => _handler.ReadNodeType(sid, ok, fail)));
            }
        }

        /// <summary>Job 9: of a sub file's entries only those for the chair's chassis are written; the sample's
        /// entry follows a copy of it for chassis 1 with another weight.</summary>
        [Fact]
        public void OnlyTheSubFileEntryForTheChairsChassisIsWritten()
        {
            string sample = File.ReadAllText(SamplePath("Sample.icssub")), file = Path.Combine(Path.GetTempPath(), "OtherChassis.icssub");
            string entry = sample.Substring(sample.IndexOf("  <validatevalue>")).Replace("</icssub>", string.Empty);
            File.WriteAllText(file, sample.Replace("</icssub>", entry.Replace(">2</ChassisType>", ">1</ChassisType>").Replace("\"100\"", "\"120\"") + "</icssub>"));
            bool? notMeantForTheChair = null;
            RunWindow(form =>
            {
                FileJobTests.Call(form, "SubFile_ButtonClick", new List<string> { file }, (Action<bool, bool>)((written, notMeant) => notMeantForTheChair = notMeant), null);
                FileJobTests.Pump(() => notMeantForTheChair != null, 60000);
            });
            File.Delete(file);
            Assert.False(notMeantForTheChair);
            Connect(ConnectionType.Ics3, Port);
            Assert.Equal(100, Ics3ChairTests.Call<ushort>((ok, fail) => _handler.ReadSettingInt(SettingId.UserWeight, 0, 1, ok, fail)));
        }

        /// <summary>Job 11: the Start tab's wheelchair serial form refuses a number of no known product and writes
        /// a valid one.</summary>
        [Fact]
        public void AnInvalidWheelchairSerialNumberIsRefusedAndAValidOneWritten()
        {
            bool refused = false;
            RunWindow(form =>
            {
                using (Answer(dialog =>
                {
                    if (!(dialog is LorvatixWheelchairSerialNumberForm))
                        return;
                    Type(dialog, "1991234\r");
                    refused = !dialog.IsDisposed && dialog.DialogResult == DialogResult.None;
                    Type(dialog, "\b\b\b\b\b\b\b1059876\r");
                }))
                {
                    // The label is clickable once a read has opened the port.
                    Connect(ConnectionType.Ics3, Port);
                    FileJobTests.Call(form, "WheelchairSerialNumber_LabelClick");
                }
            });
            Assert.True(refused);
            Connect(ConnectionType.Ics3, Port);
            Assert.Equal("1059876", Ics3ChairTests.Call<string>((ok, fail) => _handler.ReadWheelchairSerialNumber(ok, fail)));
        }

        /// <summary>Job 12: the backup offered after the write reads the chair back (its history texts, such as the
        /// wheelchair serial) into the file chosen.</summary>
        [Fact]
        public void TheBackupAfterAWriteSavesTheChairReadBackToTheChosenFile()
        {
            string backup = Path.Combine(Path.GetTempPath(), "Backup.icscfg");
            File.Delete(backup);
            WheelchairSystem.NodesVerified = false;
            RunWindow(form =>
            {
                FileJobTests.Call(form, "OpenOtherConfigFile_ButtonClick", SamplePath("Sample.icscfg"), null);
                using (Answer(dialog =>
                {
                    var yes = FileJobTests.Controls(dialog).OfType<LorvatixButton>().FirstOrDefault(b => b.Text == "General_Yes");
                    // The file dialog's name box is its one editable list.
                    var name = FileJobTests.Controls(dialog).OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                    if (yes != null)
                        yes.PerformClick();
                    else if (name != null)
                    {
                        name.Text = backup;
                        FileJobTests.Controls(dialog).OfType<Button>().First(b => b.Text.Contains("Save")).PerformClick();
                    }
                }))
                {
                    ((LorvatixButton)typeof(MainForm).GetField("_settingsButtonWriteToIcs", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form)).ClickAction(null);
                    FileJobTests.Pump(() => File.Exists(backup) && WheelchairSystem.NodesVerified, 120000);
                }
            });
            string saved = File.ReadAllText(backup);
            File.Delete(backup);
            Assert.Contains("id=\"73\">1051234<", saved);
        }

        /// <summary>Job 14: a live value is asked for with y 0 and answers the chair's measurement.</summary>
        [Fact]
        public void ALiveValueIsRead()
        {
            Connect(ConnectionType.Ics3, Port);
            Assert.Equal(245, Ics3ChairTests.Call<ushort>((ok, fail) => _handler.ReadLiveValue((SettingId)76, 0, 0, ok, fail)));
        }

        /// <summary>Jobs 17 and 21: verify reads a node's serial; a changed serial reads back, and a missing one reads 0.</summary>
        [Fact]
        public void ANodeSerialIsChangedAndAMissingOneReadsZero()
        {
            Connect(ConnectionType.Ics3, Port);
            Assert.Equal(1100002u, Ics3ChairTests.Call<uint>((ok, fail) => _handler.ReadSerialNumber(1, ok, fail)));
            Assert.True(Ics3ChairTests.Call<bool>((ok, fail) => _handler.WriteNodeSerialNumber(1, 1100005, () => ok(true), fail)));
            Assert.Equal(1100005u, Ics3ChairTests.Call<uint>((ok, fail) => _handler.ReadSerialNumber(1, ok, fail)));
            Assert.True(Ics3ChairTests.Call<bool>((ok, fail) => _handler.WriteNodeSerialNumber(1, 0, () => ok(true), fail)));
            Assert.Equal(0u, Ics3ChairTests.Call<uint>((ok, fail) => _handler.ReadSerialNumber(1, ok, fail)));
        }

        /// <summary>Job 23: a node's function and index are reassigned.</summary>
        [Fact]
        public void ANodesFunctionAndIndexAreReassigned()
        {
            Connect(ConnectionType.Ics3, Port);
            Assert.True(Ics3ChairTests.Call<bool>((ok, fail) => _handler.WriteFunctionId(1, 4, () => ok(true), fail)));
            Assert.True(Ics3ChairTests.Call<bool>((ok, fail) => _handler.WriteNodeInfo(1, 2, () => ok(true), fail)));
            Assert.Equal(4, Ics3ChairTests.Call<byte>((ok, fail) => _handler.ReadFunctionId(1, ok, fail)));
            Assert.Equal(2, Ics3ChairTests.Call<ushort>((ok, fail) => _handler.ReadNodeInfo(1, ok, fail)));
        }

        /// <summary>Job 24: the sample's Lift node is one the calibration takes (a linear actuator, calibration type
        /// MeasuredLengthAtCalibrationIsCalibrationPoint), and its chain's writes and inward drive to the end stop answer.</summary>
        [Fact]
        public void TheLiftActuatorIsCalibratedAtItsInwardEndStop()
        {
            Connect(ConnectionType.Ics3, Port);
            var node = new ConfigurationFileIcs3(SamplePath("Sample.icscfg")).WheelchairDefinition.Functions[2].GetNode(1);
            Assert.Equal(WheelchairBuilder.NodeTypeIds.LINEAR_ACTUATOR, node.NodeTypeId);
            Assert.Equal(CalibrationTypes.MeasuredLengthAtCalibrationIsCalibrationPoint, (CalibrationTypes)node.CalibrationType);
            foreach (byte type in new byte[] { 0x10, 0x20, 0x40, 0x80 })
                Assert.True(Ics3ChairTests.Call<bool>((ok, fail) => _handler.WriteCalibrateType((SystemId)2, type, () => ok(true), fail)));
            // Calibration_DriveNodeInwards: speed -100 until the position read shows the end stop (error bit 4).
            short position = 0, error = 0;
            for (int step = 0; step < 5 && (error & 4) == 0; step++)
            {
                Assert.True(Ics3ChairTests.Call<bool>((ok, fail) => _handler.DriveNode((SystemId)2, 1, -100, () => ok(true), fail)));
                Assert.True(Ics3ChairTests.Call<bool>((ok, fail) => _handler.ReadPosition((SystemId)2, (p, e) => { position = p; error = e; ok(true); }, fail)));
            }
            Assert.Equal(4, error & 4);
            Assert.Equal(0, position);
            Assert.True(Ics3ChairTests.Call<bool>((ok, fail) => _handler.WriteCalibrateType((SystemId)2, 1, () => ok(true), fail)));
        }

        /// <summary>Job 31: the system id is cleared and the master restarts, saying it runs.</summary>
        [Fact]
        public void TheMasterIsRestarted()
        {
            Connect(ConnectionType.Ics3, Port);
            Assert.True(Ics3ChairTests.Call<bool>((ok, fail) => _handler.ClearSystemId(bytes => ok(true), fail)));
            Assert.True(Ics3ChairTests.Call<bool>((ok, fail) => _handler.ResetMaster(bytes => ok(true), fail), 30000));
        }

        /// <summary>Job 27 (behind the development-PC gate): read all, through MainForm, saves the chair's revisions,
        /// its settings and the parameter list of each node of the open configuration's definition.</summary>
        [Fact]
        public void ReadAllSavesTheChairsRevisionsSettingsAndParameterLists()
        {
            string saved = null;
            FileJobTests.RunWindow(form =>
            {
                FileJobTests.Call(form, "OpenOtherConfigFile_ButtonClick", SamplePath("Sample.icscfg"), null);
                EnvironmentHandler.PortSettings.Type = ConnectionType.Ics3;
                EnvironmentHandler.PortSettings.SerialPortName = Port;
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

        /// <summary>Job 27 (dev): reset all clears the parameter lists, so the sample's list no longer reads.</summary>
        [Fact]
        public void ResetAllClearsTheParameterLists()
        {
            Connect(ConnectionType.Ics3, Port);
            Assert.NotNull(Ics3ChairTests.Call<Node>((ok, fail) => _handler.ReadParameterListEntry(3, 1, 0, ok, fail)));
            Assert.True(Ics3ChairTests.Call<bool>((ok, fail) => _handler.ClearParameterList(() => ok(true), fail)));
            Assert.Null(Ics3ChairTests.Call<Node>((ok, fail) => _handler.ReadParameterListEntry(3, 1, 0, ok, fail)));
        }

        private static string SamplePath(string name)
        {
            return Path.Combine(TestSetup.Root, "003_WheelchairBuilder", "Samples", name);
        }

        private void Connect(ConnectionType type, string name)
        {
            _handler = Ics3ChairTests.Connect(type, name);
        }

        /// <summary>The main window (FileJobTests.RunWindow) with the connection to the stand-in chair chosen.</summary>
        private static void RunWindow(Action<MainForm> job)
        {
            FileJobTests.RunWindow(form =>
            {
                EnvironmentHandler.PortSettings.Type = ConnectionType.Ics3;
                EnvironmentHandler.PortSettings.SerialPortName = Port;
                job(form);
            });
        }

        /// <summary>Answers each dialog the window opens as a user would, until disposed.</summary>
        private static IDisposable Answer(Action<Form> answer)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (sender, e) =>
            {
                foreach (var dialog in Application.OpenForms.OfType<Form>().Where(f => !(f is MainForm)).ToList())
                    answer(dialog);
            };
            timer.Start();
            return timer;
        }

        /// <summary>Types into a number form: digits, \b for Backspace and \r for Enter.</summary>
        private static void Type(Form form, string keys)
        {
            foreach (char key in keys)
                typeof(AbstractInputForm).GetMethod("Form_KeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form,
                    new object[] { new KeyEventArgs(key == '\b' ? Keys.Back : key == '\r' ? Keys.Enter : Keys.D0 + (key - '0')) });
        }
    }
}
