using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using FENLANEX.RNetInterface;
using MiriRio;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Firmware update, reflash, rescue and the unattended build through the
    /// program's own handlers and the files it ships (Data/, Firmware/Rescue/, Samples/), against
    /// the stand-in ICS3 chair, which takes the revision of what is programmed from the image's
    /// "ICS3-…-REV=" mark. The chair starts at model 11, UI 6 and node firmware 119 (the sample
    /// configuration requires master firmware 3400, model 12, UI 7 and node firmware 120).
    /// </summary>
    public class ProgrammingJobTests : IDisposable
    {
        private const string Port = "COM45";
        private Process _chair;
        private readonly string _state = Path.GetTempFileName();
        private readonly string _folder = Path.GetDirectoryName(typeof(ProgrammingJobTests).Assembly.Location);

        private void StartChair(int firmware)
        {
            JObject state = JObject.Parse(File.ReadAllText(Path.Combine(Ics3ChairTests.ChairFolder, "sample-chair.json")));
            state["master"]["firmware"] = firmware;
            state["master"]["model"] = 11;
            state["master"]["ui"] = 6;
            state["nodes"][0]["firmware"] = 119;
            state["nodes"][0]["serial"] = 2400001;
            state["texts"]["73"] = "1051234";
            state["parameterLists"][0]["functionType"] = 1;
            File.WriteAllText(_state, state.ToString());
            _chair = Ics3ChairTests.StartChair(_state, Port, _folder, "--save");
        }

        public void Dispose()
        {
            WheelchairSystem.MasterVerified = false;
            ConnectionHandler.RnetSerialHandler.Close(false);
            _chair?.StandardInput.Close();
            _chair?.WaitForExit(5000);
            File.Delete(_state);
        }

        /// <summary>The update brings master firmware, model, UI and the Tilt node's firmware to the revisions the
        /// configuration requires, from the shipped files, and the verify that ends it reads them.</summary>
        [Fact]
        public void UpdateProgramsMasterFirmwareModelUiAndNodeFromTheShippedFiles()
        {
            StartChair(3300);
            bool? updated = null;
            Ics3JobTests.WithSample(Port, form =>
            {
                FileJobTests.Call(form, "Update_ButtonClick", false, (Action)(() => updated = true), (Action)(() => updated = false));
                FileJobTests.Pump(() => updated != null && FileJobTests.Idle, 60000);
            });
            Assert.True(updated);
            Assert.Equal(new ushort[] { 3400, 12, 7 }, new[] { WheelchairSystem.Master.FirmwareRevision, WheelchairSystem.Master.ModelRevision, WheelchairSystem.Master.UiRevision });
            Assert.Equal(120u, WheelchairSystem.Node(1).FirmwareRevision);
        }

        /// <summary>The verified master's firmware and the Tilt node's are reflashed to the revisions chosen among
        /// the shipped files (the master's below the required one), and the verify that follows each reads it.</summary>
        [Fact]
        public void ReflashTakesTheChosenRevisions()
        {
            StartChair(3400);
            Ics3JobTests.WithSample(Port, form =>
            {
                Ics3JobTests.Verify(form);
                FileJobTests.Answer("3300", "120", "General_Yes");
                FileJobTests.Call(form, "Firmware_Master_LabelClick");
                FileJobTests.Pump(() => WheelchairSystem.Master.FirmwareRevision == 3300 && WheelchairSystem.NodesVerified && FileJobTests.Idle, 60000);
                Assert.Equal(3300, WheelchairSystem.Master.FirmwareRevision);

                FileJobTests.Call(form, "Firmware_Node_LabelClick", 1);
                FileJobTests.Pump(() => WheelchairSystem.Node(1)?.FirmwareRevision == 120 && WheelchairSystem.NodesVerified && FileJobTests.Idle, 60000);
                Assert.Equal(120u, WheelchairSystem.Node(1).FirmwareRevision);
            });
        }

        /// <summary>The Rescue menu's master rescue writes both shipped rescue images over the serial port (the
        /// rescue firmware 3000 then runs), and its Actuator rescue programs the node at its node type's address.</summary>
        [Fact]
        public void RescueWritesTheShippedRescueImagesAndANodeAtItsNodeTypesAddress()
        {
            StartChair(3400);
            FileJobTests.RunWindow(form =>
            {
                EnvironmentHandler.PortSettings.Type = ConnectionType.Ics3;
                EnvironmentHandler.PortSettings.SerialPortName = Port;
                FileJobTests.Answer<WheelchairBuilder.RescueForm>(dialog => FileJobTests.Press(dialog, "Master"));
                FileJobTests.Answer<LorvatixDialogResultForm>(dialog => FileJobTests.Press(dialog, "General_Yes"));
                FileJobTests.Call(form, "PictureBoxRescueFirmware_Click");
                Assert.Equal(3000, (int)Chair()["master"]["firmware"]);

                FileJobTests.Answer<WheelchairBuilder.RescueForm>(dialog => FileJobTests.Press(dialog, "Actuator"));
                FileJobTests.Answer<LorvatixDialogResultForm>(dialog => FileJobTests.Press(dialog, "General_Ok"));
                FileJobTests.Call(form, "PictureBoxRescueFirmware_Click");
                Assert.Equal(120, (int)Chair()["nodes"][0]["firmware"]);
            });
        }

        [Fact]
        public void UnattendedBuildFromADefinitionFileWritesTheConfigurationSavesTheBackupAndExitsWithProgramDownloaded()
        {
            // The sample sub file asks for the required master firmware.
            StartChair(3400);
            // The definition names a copy of the sample whose seat maximum and brake release differ
            // from the chair's (250, on), and the sample sub file.
            string config = Path.Combine(Path.GetTempPath(), "Sample280.icscfg");
            File.WriteAllText(config, File.ReadAllText(Path.Combine(_folder, "Samples/Sample.icscfg"))
                .Replace(">250</Max>", ">280</Max>").Replace("type=\"combo\">1<", "type=\"combo\">0<"));
            string definition = Path.Combine(Path.GetTempPath(), "1051234_1002.icsdef");
            File.WriteAllLines(definition, new[] { config, "Samples/Sample.icssub" });
            // The program keeps its port settings in the user's settings folder: the command line
            // chooses this chair's port for the run, the user's settings come back afterwards.
            string portSettings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lorvatix", "WheelchairBuilder", "SettingsPort.xml");
            string saved = File.Exists(portSettings) ? File.ReadAllText(portSettings) : null;
            string backup = Path.Combine(_folder, "Data/Backup/1051234_1002.icscfg");
            File.Delete(backup);
            var program = Process.Start(new ProcessStartInfo("mono", string.Format("WheelchairBuilder.exe Ics3 {0} \"{1}\"", Port, definition))
            {
                WorkingDirectory = _folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            try
            {
                string line;
                var watch = Stopwatch.StartNew();
                while ((line = program.StandardOutput.ReadLine()) != null && !line.StartsWith("IDSI_NODE_STATUS"))
                {
                    Assert.True(watch.Elapsed.TotalMinutes < 3, "the build did not end");
                }
                Assert.Contains("<Max label=\"Maximum\" id=\"27\">280</Max>", File.ReadAllText(backup));
                Assert.Contains("1051234_1002.icsdef correctly written", File.ReadAllText(Path.ChangeExtension(backup, ".log")));

                // The window stays until the user closes it, as a window manager's close button does.
                CloseWindows("WheelchairBuilder");
                Assert.True(program.WaitForExit(30000));
                Assert.Equal((int)ExitCodes.ProgramDownLoaded, program.ExitCode);
                RnetHandler handler = Connect();
                Assert.Equal(280, Ics3ChairTests.Call<ushort>((ok, fail) => handler.ReadSettingInt(SettingId.SeatHeightMax, 0, 1, ok, fail)));
                Assert.Equal(0, Ics3ChairTests.Call<ushort>((ok, fail) => handler.ReadSettingInt(SettingId.EnableBrakeRelease, 0, 1, ok, fail)));
            }
            finally
            {
                if (!program.HasExited)
                    program.Kill();
                if (saved != null)
                    File.WriteAllText(portSettings, saved);
                File.Delete(config);
                File.Delete(definition);
            }
        }

        private static RnetHandler Connect()
        {
            return Ics3ChairTests.Connect(ConnectionType.Ics3, Port);
        }

        /// <summary>The chair's state as the stand-in keeps it.</summary>
        private JObject Chair()
        {
            return JObject.Parse(File.ReadAllText(_state));
        }


        /// <summary>
        /// Sends WM_DELETE_WINDOW to the top-level windows of the display whose name holds name.
        /// </summary>
        private static void CloseWindows(string name)
        {
            const string script = @"import ctypes, ctypes.util, sys
x = ctypes.cdll.LoadLibrary(ctypes.util.find_library('X11'))
x.XOpenDisplay.restype = ctypes.c_void_p
x.XDefaultRootWindow.restype = ctypes.c_ulong
x.XInternAtom.restype = ctypes.c_ulong
d = ctypes.c_void_p(x.XOpenDisplay(None))
class Ev(ctypes.Structure):
    _fields_ = [('type', ctypes.c_int), ('serial', ctypes.c_ulong), ('send_event', ctypes.c_int), ('display', ctypes.c_void_p),
                ('window', ctypes.c_ulong), ('message_type', ctypes.c_ulong), ('format', ctypes.c_int), ('l', ctypes.c_long * 5), ('pad', ctypes.c_long * 12)]
protocols, delete = x.XInternAtom(d, b'WM_PROTOCOLS', 0), x.XInternAtom(d, b'WM_DELETE_WINDOW', 0)
r, p, kids, n = ctypes.c_ulong(), ctypes.c_ulong(), ctypes.POINTER(ctypes.c_ulong)(), ctypes.c_uint()
x.XQueryTree(d, ctypes.c_ulong(x.XDefaultRootWindow(d)), ctypes.byref(r), ctypes.byref(p), ctypes.byref(kids), ctypes.byref(n))
for i in range(n.value):
    title = ctypes.c_char_p()
    if x.XFetchName(d, ctypes.c_ulong(kids[i]), ctypes.byref(title)) and title.value and sys.argv[1].encode() in title.value:
        e = Ev(type=33, window=kids[i], message_type=protocols, format=32)
        e.l[0] = delete
        x.XSendEvent(d, ctypes.c_ulong(kids[i]), 0, 0, ctypes.byref(e))
x.XFlush(d)
";
            string file = Path.Combine(Path.GetTempPath(), "closewindows.py");
            File.WriteAllText(file, script);
            using (var close = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" {1}", file, name)) { UseShellExecute = false }))
            {
                close.WaitForExit(10000);
            }
        }
    }
}
