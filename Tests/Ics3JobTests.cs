using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using FENLANEX.RNetInterface;
using MiriRio;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The ICS3 jobs of the main window, each through the link calls its chain makes (ConnectionHandler's
    /// RnetHandler, chosen as the connectivity form does), against the stand-in chair (stubs/ics3chair on
    /// COM44 and the dongle socket) loaded with the sample chair that matches Sample.icscfg.
    /// </summary>
    public class Ics3JobTests : IDisposable
    {
        private const string Port = "COM44";
        private readonly Process _chair;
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
            _handler?.Close(false);
            _chair.StandardInput.Close();
            _chair.WaitForExit(5000);
            File.Delete(_state);
            File.Delete(_trace);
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

        /// <summary>Job 9: the sub-file's parameter is written and read back, and its requirements are the sample chair's.</summary>
        [Fact]
        public void TheSubFileParameterIsWrittenAndItsRequirementsMatchTheChair()
        {
            Connect(ConnectionType.Ics3, Port);
            var entry = new SubFileIcs3(SamplePath("Sample.icssub")).Entries.Single();
            Assert.Equal(Ics3ChairTests.Call<ushort>((ok, fail) => _handler.ReadChassisType(ok, fail)), entry.ChassisType);
            Assert.Equal(Ics3ChairTests.Call<ushort>((ok, fail) => _handler.ReadSeatingType(ok, fail)), entry.SeatingType);
            var parameter = new SubFileEntryParameter(entry.Parameters.Single());
            Assert.True(Ics3ChairTests.Call<bool>((ok, fail) => _handler.WriteSettingInt((SettingId)parameter.Id, (ushort)parameter.Value, (byte)parameter.X, (byte)parameter.Y, () => ok(true), fail)));
            Assert.Equal(100, Ics3ChairTests.Call<ushort>((ok, fail) => _handler.ReadSettingInt((SettingId)parameter.Id, (byte)parameter.X, (byte)parameter.Y, ok, fail)));
        }

        /// <summary>Job 11: the wheelchair serial number written as text reads back.</summary>
        [Fact]
        public void TheWheelchairSerialNumberIsWrittenAndReadBack()
        {
            Connect(ConnectionType.Ics3, Port);
            Assert.True(Ics3ChairTests.Call<bool>((ok, fail) => _handler.WriteWheelchairSerialNumber("1059876", () => ok(true), notConnected => fail())));
            Assert.Equal("1059876", Ics3ChairTests.Call<string>((ok, fail) => _handler.ReadWheelchairSerialNumber(ok, fail)));
        }

        /// <summary>Jobs 12 and 13 through the dongle: a setting written is read back; the chair counts as written.</summary>
        [Fact]
        public void ThroughTheDongleASettingIsWrittenAndReadBack()
        {
            Connect(ConnectionType.RnetDongle, "R-net USB Dongle");
            Assert.NotEqual(0, Ics3ChairTests.Call<ushort>((ok, fail) => _handler.ReadSettingsDownloaded(ok, fail)));
            Assert.True(Ics3ChairTests.Call<bool>((ok, fail) => _handler.WriteSettingInt(SettingId.UserWeight, 120, 0, 1, () => ok(true), fail)));
            Assert.Equal(120, Ics3ChairTests.Call<ushort>((ok, fail) => _handler.ReadSettingInt(SettingId.UserWeight, 0, 1, ok, fail)));
        }

        /// <summary>Job 12: a chair of another chassis type is not the configuration's: the write refuses it.</summary>
        [Fact]
        public void AChairOfAnotherChassisDoesNotMatchTheConfiguration()
        {
            Connect(ConnectionType.Ics3, Port);
            var config = new ConfigurationFileIcs3(SamplePath("Sample.icscfg"));
            Assert.True(Ics3ChairTests.Call<bool>((ok, fail) => _handler.WriteChassisType(1, () => ok(true), fail)));
            Assert.NotEqual(config.Type.ChassisType, Ics3ChairTests.Call<ushort>((ok, fail) => _handler.ReadChassisType(ok, fail)));
        }

        /// <summary>Job 14: a live value is asked for with y 0 and answers the chair's measurement.</summary>
        [Fact]
        public void ALiveValueIsRead()
        {
            Connect(ConnectionType.Ics3, Port);
            Assert.Equal(245, Ics3ChairTests.Call<ushort>((ok, fail) => _handler.ReadLiveValue((SettingId)76, 0, 0, ok, fail)));
        }

        /// <summary>Jobs 17 and 19: verify, through MainForm and the dongle, shows the master's status parameters read at
        /// their own ids (not at the serial's, node type's, function id's or firmware's), the nodes' serials and the
        /// Lift's position; live status then reads them again (yellow) until stopped.</summary>
        [Fact]
        public void VerifyAndLiveStatusShowTheMastersStatusTheNodesSerialsAndTheLiftsPosition()
        {
            bool? verified = null;
            FileJobTests.RunWindow(form =>
            {
                FileJobTests.Call(form, "OpenOtherConfigFile_ButtonClick", SamplePath("Sample.icscfg"), null);
                EnvironmentHandler.PortSettings.Type = ConnectionType.RnetDongle;
                EnvironmentHandler.PortSettings.RnetDongleName = "R-net USB Dongle";
                FileJobTests.Call(form, "Verify_ButtonClick", true, false, (Action)(() => verified = true), (Action)(() => verified = false), true, false);
                FileJobTests.Pump(() => verified != null, 60000);
                Assert.True(verified);
                Func<string, LorvatixLabel> value = name => FileJobTests.Field<LorvatixInfoControl>(form, name).LabelValue;
                Assert.Equal("1.25", value("_statusInfoControlUribFirmware").Text);
                Assert.Equal(LorvatixColors.Green, value("_statusInfoControlUribFirmware").BackColor);
                Assert.Equal("120mA", value("_statusInfoControlCurrent").Text);
                Assert.Equal("24V", value("_statusInfoControlVoltage").Text);
                Assert.Equal(TranslationKeys.Off.Translate(), value("_statusInfoControlInhibitOut").Text);
                var nodes = FileJobTests.Field<LorvatixTable>(form, "_statusTableNodes");
                Assert.Equal(new[] { "1100002", "1100003" }, new[] { nodes[3, 1].Text, nodes[3, 2].Text });
                Assert.Equal("150", nodes[6, 2].Text);

                FileJobTests.Call(form, "ReadLiveStatus_ButtonClick");
                FileJobTests.Pump(() => nodes[6, 2].BackColor == LorvatixColors.Yellow);
                FileJobTests.Call(form, "ReadLiveStatus_ButtonClick");
                FileJobTests.Pump(() => FileJobTests.Field<WheelchairBuilder.ReadLiveValuesStates>(form, "_readLiveValueState") == WheelchairBuilder.ReadLiveValuesStates.NotReading);
                Assert.Equal("150", nodes[6, 2].Text);
                Assert.Equal(LorvatixColors.Yellow, value("_statusInfoControlCurrent").BackColor);
                Assert.Equal("120mA", value("_statusInfoControlCurrent").Text);
            });
        }

        /// <summary>Job 21: a changed node serial reads back, and a missing one reads 0.</summary>
        [Fact]
        public void ANodeSerialIsChangedAndAMissingOneReadsZero()
        {
            Connect(ConnectionType.Ics3, Port);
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

        /// <summary>Jobs 31 and 29: the Restart menu restarts the master over the COM port, and again through the dongle,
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
            FileJobTests.Pump(() => File.ReadAllLines(_trace).Skip(before).Contains(reset) && Application.OpenForms.Count == 1, 30000);
            Assert.Contains(reset, File.ReadAllLines(_trace).Skip(before));
            Assert.Single(Application.OpenForms);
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

        /// <summary>Job 27 (dev): the validation run, through MainForm, resets all and builds the chair from a definition
        /// file, reads it, resets all again, starts the previous builder (its stand-in programs nothing), reads again and
        /// mails the comparison of the two reads.</summary>
        [Fact]
        public void TheValidationRunMailsTheComparisonOfTheChairsReadsAfterBothBuilders()
        {
            string definition = Path.Combine(Path.GetTempPath(), "1051234_1001.icsdef");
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
                // Reset all clears the wheelchair serial: the build writes the one the definition names, as from the command line.
                WheelchairBuilder.Program.ProvidedSerialNumber = 1051234;
                FileJobTests.RunWindow(form =>
                {
                    // The run ends with the message "Done!".
                    FileJobTests.Answer("General_Ok");
                    FileJobTests.Call(form, "Test_StartTest_ButtonClick", new List<string> { definition });
                    FileJobTests.Pump(() => mail != null && Application.OpenForms.Count == 1, 240000);
                }, 240000);
            }
            finally
            {
                EnvironmentHandler.PortSettings.SmtpPort = smtpPort;
                WheelchairBuilder.Program.ProvidedSerialNumber = 0;
                listener.Stop();
                File.Delete(definition);
            }
            // The second read finds the settings the reset cleared and the stand-in left so.
            Assert.Contains("Subject: Fail", mail);
            Assert.Contains("Setting 25 (0,1) = 100 against setting 25 (0,1) = 0", mail);
        }

        private static string SamplePath(string name)
        {
            return Path.Combine(TestSetup.Root, "003_WheelchairBuilder", "Samples", name);
        }

        private void Connect(ConnectionType type, string name)
        {
            _handler = Ics3ChairTests.Connect(type, name);
        }

    }
}
