using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MiriRio;
using Newtonsoft.Json.Linq;
using WheelchairBuilder;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The ICS4 jobs of the main window, run through MainForm's own handlers as its buttons and
    /// labels run them, against the stand-in master module (stubs/ics4module) on a pty linked as
    /// COM48 in the working directory. Each test starts the module (from Sample.json, optionally
    /// edited) and the program's main window on a thread of its own, as Program.Main does with a
    /// configuration file on its command line; the window's dialogs are answered (OK, Yes) and
    /// their texts kept. Jobs behind the development-PC gate (save as .ics4cfg, the master
    /// maintenance labels) are reached by calling the gated handlers.
    /// </summary>
    public class Ics4JobTests : IDisposable
    {
        private const string Port = "COM48";
        private static readonly string Root = FindRoot();
        private static readonly string Ics4Sample = Path.Combine(Root, "003_WheelchairBuilder", "Files", "Samples", "Sample.ics4cfg");

        private readonly string _state = Path.GetTempFileName();
        private readonly List<string> _messages = new List<string>();
        private Process _module;
        private MainForm _form;
        private Thread _ui;

        private static string FindRoot()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs", "ics4module")))
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            return folder;
        }

        /// <summary>
        /// Brings up the module, its state the sample edited by <paramref name="edit"/>, then the main
        /// window with <paramref name="configuration"/> given on the command line; returns once the
        /// file is open and the window idle.
        /// </summary>
        private void Start(Action<JObject> edit = null, string configuration = null)
        {
            string folder = Path.Combine(Root, "stubs", "ics4module");
            JObject state = JObject.Parse(File.ReadAllText(Path.Combine(folder, "Sample.json")));
            edit?.Invoke(state);
            File.WriteAllText(_state, state.ToString());
            _module = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" \"{1}\" --com {2} --state \"{3}\"",
                Path.Combine(folder, "ics4module.py"), Environment.CurrentDirectory, Port, _state))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            _module.StandardOutput.ReadLine();

            EnvironmentHandler.PortSettings.Type = ConnectionType.Ics4;
            Program.UserLevel = 5;
            Program.ProvidedFile = configuration ?? Ics4Sample;
            WheelchairSystem.MasterVerified = WheelchairSystem.NodesVerified = false;
            _ui = new Thread(() =>
            {
                _form = new MainForm();
                Application.Run(_form);
            });
            _ui.SetApartmentState(ApartmentState.STA);
            _ui.Start();
            Until(() => _form != null && _form.IsHandleCreated && (Program.FileHandler.ConfigurationFileIcs4 != null || Program.FileHandler.ConfigurationFileIcs3 != null) && Idle);
        }

        public void Dispose()
        {
            if (_ui != null)
            {
                Dismiss();
                Until(() => Idle);
                _form.Invoke(new Action(_form.Close));
                _ui.Join(10000);
            }
            EnvironmentHandler.PortSettings.Type = ConnectionType.Undefined;
            Program.ProvidedFile = null;
            if (_module != null)
            {
                _module.Kill();
                _module.WaitForExit();
            }
            File.Delete(Path.Combine(Environment.CurrentDirectory, Port));
            File.Delete(Path.Combine(Environment.CurrentDirectory, Port + ".wmi"));
            File.Delete(_state);
        }

        private JObject State { get { return JObject.Parse(File.ReadAllText(_state)); } }

        /// <summary>No window open but the main window.</summary>
        private bool Idle
        {
            get { return (bool)_form.Invoke(new Func<bool>(() => Application.OpenForms.Cast<Form>().All(f => f == _form || !f.Visible))); }
        }

        /// <summary>
        /// Clicks a control of the main window: runs its private handler on the window's thread.
        /// </summary>
        private void Click(string handler, params object[] arguments)
        {
            MethodInfo method = typeof(MainForm).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic);
            _form.BeginInvoke(new Action(() => method.Invoke(_form, arguments)));
        }

        private T Field<T>(string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_form);
        }

        private string Text(Control control)
        {
            return (string)_form.Invoke(new Func<string>(() => control.Text));
        }

        /// <summary>
        /// Waits for the condition, answering the program's messages and questions (OK, Yes) the
        /// while and keeping their texts.
        /// </summary>
        private void Until(Func<bool> condition, int seconds = 30)
        {
            var okTexts = new[] { TranslationKeys.General_Ok.Translate(), TranslationKeys.General_Yes.Translate() };
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out; messages: " + string.Join(" | ", _messages));
                if (_form != null && _form.IsHandleCreated)
                {
                    _form.Invoke(new Action(() =>
                    {
                        foreach (var dialog in Application.OpenForms.OfType<LorvatixDialogResultForm>().Where(d => d.Visible && d.ButtonOk != null && d.ButtonOk.IsEnabled && okTexts.Contains(d.ButtonOk.Text)).ToList())
                        {
                            _messages.Add(string.Join(" ", Labels(dialog)));
                            dialog.ButtonOk.PerformClick();
                        }
                    }));
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Presses Cancel (Abort) of the work dialog a job leaves open under its last message, as
        /// the user closes it.
        /// </summary>
        private void Dismiss()
        {
            _form.Invoke(new Action(() =>
            {
                foreach (var dialog in Application.OpenForms.OfType<LorvatixDialogResultForm>().Where(d => d.Visible && d.ButtonCancel != null && (d.ButtonOk == null || !d.ButtonOk.IsEnabled)).ToList())
                    dialog.ButtonCancel.PerformClick();
            }));
        }

        private static IEnumerable<string> Labels(Control control)
        {
            foreach (Control child in control.Controls)
            {
                if (child is Label && child.Text.Length > 0)
                    yield return child.Text;
                foreach (string text in Labels(child))
                    yield return text;
            }
        }

        /// <summary>
        /// The Verify button, as a user presses it before anything else on the Status tab: its
        /// result.
        /// </summary>
        private bool Verify()
        {
            bool? verified = null;
            Click("Verify_ButtonClick", false, false, new Action(() => verified = true), new Action(() => verified = false), true, false);
            Until(() => verified != null && Idle);
            return verified.Value;
        }

        private static bool Wait(Action<Action, Action> request)
        {
            bool? result = null;
            request(() => result = true, () => result = false);
            DateTime end = DateTime.Now.AddSeconds(10);
            while (result == null && DateTime.Now < end)
                Thread.Sleep(50);
            return result == true;
        }

        private byte[] StateFile(string id)
        {
            string hex = (string)State["Files"][id];
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
        }

        [Fact]
        public void DevelopmentPlugAndPlayFileIsTheOpenConfigurationConverted()
        {
            Start(state => state["Files"] = new JObject());
            Verify();

            Click("Ics4_PlugAndPlayFile_LabelClick");
            Until(() => _messages.Contains(TranslationKeys.TransferringCompletedNotification.Translate()));

            Assert.Equal(Program.FileHandler.ConfigurationFileIcs4.ConvertPnp().ToArray(), StateFile("11"));
        }

        [Fact]
        public void DevelopmentFirmwarePackageOfTheChosenHexFilesIsUploaded()
        {
            Start(state => state["Files"] = new JObject());
            Verify();
            // The label asks for the .hex files with a file dialog; this is what it makes of them.
            var package = FirmwarePackage.CreatePackage(new List<string> { Path.Combine(EnvironmentHandler.FirmwareDirectory, "Actuator_1.hex") });
            List<byte> tlv = FirmwarePackage.ConvertPackageToTlv(package);

            Assert.True(Wait((ok, failed) => ConnectionHandler.RnetFtdiHandler.WriteFile(RnetFtdiHandler.IcsFiles.FileMasterLower, tlv, ok, failed)));

            Assert.Equal(8u, package.Firmwares.Single().NodeTypeId);
            Assert.Equal(tlv.ToArray(), StateFile("129"));
        }

        [Fact]
        public void DevelopmentSaveAsIcs4cfgConvertsTheOpenIcs3Configuration()
        {
            Start(configuration: Path.Combine(Root, "003_WheelchairBuilder", "Samples", "Sample.icscfg"));
            string file = Path.Combine(Path.GetTempPath(), "Ics4JobTests.ics4cfg");
            File.Delete(file);
            string saved = null;

            Click("SaveAsConfigFile_ButtonClick", file, new Action<string>(path => saved = path), new Action(() => saved = string.Empty));
            Until(() => saved != null && Idle);

            try
            {
                Assert.Equal(file, saved);
                var converted = new ConfigurationFileIcs4(file);
                Assert.Equal(Program.FileHandler.ConfigurationFileIcs3.GetEntry("ics").Label, converted.Label);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
