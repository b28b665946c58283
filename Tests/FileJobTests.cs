using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MiriRio;
using WheelchairBuilder;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The file jobs of the main window through MainForm's own code: the window is shown as
    /// Program.Main shows it (Form_Load, Form_Shown, Initialize with the start-up index), and the
    /// buttons' handlers are called as their clicks call them. The program's folders are those of
    /// Files/Settings.xml beside the tests (Data/...).
    /// </summary>
    public class FileJobTests : IDisposable
    {
        private const long Serial = 1051234;
        private readonly string _sample;
        private readonly List<string> _files = new List<string>();

        public FileJobTests()
        {
            _sample = Path.Combine(TestSetup.Root, "WheelchairBuilder", "Samples", "Sample.icscfg");
            Program.ProvidedFile = null;
            Program.ProvidedSerialNumber = 0;
            Program.UserLevel = 5;
            Program.FileHandler.ConfigurationFileIcs3 = null;
            WheelchairSystem.ReadFromIcs = false;
        }

        public void Dispose()
        {
            _files.ForEach(File.Delete);
            Program.ProvidedFile = null;
            Program.ProvidedSerialNumber = 0;
            Program.UserLevel = 5;
        }

        [Fact]
        public void StartShowsTheStartSettingsAndStatusTabsAfterIndexingTheChairsFolder()
        {
            string chair = Copy(_sample, Program.PublicSettings.ChairsFolder, "IndexedChair.icscfg");

            RunWindow(form =>
            {
                var tabs = Field<LorvatixTabControl>(form, "_tabControlMain").TabButtons;
                Assert.Equal(new[] { "TabButtons_Start", "TabButtons_Settings", "TabButtons_Status" }, tabs.Select(t => t.Text).ToArray());
                Assert.True(tabs[0].IsActive);
                Assert.False(tabs[1].IsEnabled);
                Assert.Contains(Program.FileHandler.ConfigurationSummaryFile.Files, f => f.Path == chair);
            });
        }

        [Fact]
        public void AConfigFileOpensIntoTheSettingsTabAndIsSavedAsANewFileThatReopens()
        {
            RunWindow(form =>
            {
                Call(form, "OpenOtherConfigFile_ButtonClick", _sample, null);

                Assert.True(Field<LorvatixTabButton>(form, "_tabButtonSettings").IsEnabled);
                var texts = Texts(Field<Control>(form, "_panelOfTabButtonSettings"));
                Assert.Contains("User weight", texts);
                Assert.Contains("90 kg", texts);
                Assert.Contains("On", texts);

                string saved = Path.Combine(Program.PublicSettings.BackupFolder, "SavedAs.icscfg");
                _files.Add(saved);
                string result = null;
                Call(form, "SaveAsConfigFile_ButtonClick", saved, (Action<string>)(f => result = f), (Action)(() => { }));
                Pump(() => result != null);
                Assert.Equal(saved, result);
                // Only who changed it and when differ from the opened file.
                Func<string, string[]> body = f => File.ReadAllLines(f).Where(l => !l.Contains("<lastchanged")).Select(l => l.Trim()).ToArray();
                Assert.Equal(body(_sample), body(saved));

                // Reopened from the Settings tab, the file stays on show there.
                Field<LorvatixTabButton>(form, "_tabButtonSettings").IsActive = true;
                Call(form, "OpenOtherConfigFile_ButtonClick", saved, null);
                Assert.Equal(saved, Program.FileHandler.ConfigurationFileIcs3.FilePath);
                Assert.True(Field<LorvatixTabButton>(form, "_tabButtonSettings").IsActive);
            });
        }

        [Fact]
        public void ASettingIsEditableOnlyAtAUserLevelAtOrBelowItsEditLevel()
        {
            RunWindow(form =>
            {
                Call(form, "OpenOtherConfigFile_ButtonClick", _sample, null);
                Assert.Null(WeightLabel(form).ClickAction);

                // The sample's settings have edit level 3 (expert mode 1 in the Userlevel menu).
                var level = new DialogResults.Generic<ushort>(0);
                using (var userLevelForm = new UserLevelForm(form, level))
                {
                    userLevelForm.Show();
                    Controls(userLevelForm).OfType<LorvatixButton>().First(b => b.Text == "UserLevels_ExpertMode1").PerformClick();
                    Assert.Equal(DialogResult.OK, userLevelForm.DialogResult);
                }
                Assert.Equal(3, level.Value);
                Program.UserLevel = level.Value;

                Call(form, "OpenOtherConfigFile_ButtonClick", _sample, null);
                Assert.NotNull(WeightLabel(form).ClickAction);
            });
        }

        [Fact]
        public void ASerialNumberOnTheCommandLineOpensItsNewestBackupInThePlaceItWasFound()
        {
            // The shipped settings search the backup folder itself.
            Assert.Contains(Program.PublicSettings.BackupFolder, Program.PublicSettings.BackupFinderFolders);
            Copy(_sample, Program.PublicSettings.BackupFolder, Serial + "_100_2.icscfg");
            string newest = Copy(_sample, Program.PublicSettings.BackupFolder, Serial + "_100_3.icscfg");
            Copy(_sample, Program.PublicSettings.BackupFolder, (Serial + 1) + "_100_4.icscfg");
            Program.ProvidedSerialNumber = Serial;

            RunWindow(form =>
            {
                Assert.Equal(newest, Program.FileHandler.ConfigurationFileIcs3.FilePath);
                Assert.Equal(File.ReadAllText(_sample), File.ReadAllText(newest));
            });
        }

        /// <summary>The Connectivity menu offers the ICS4 master module connected, though the program started
        /// with another connection, and the module chosen is saved in the port settings.</summary>
        [Fact]
        public void TheConnectivityMenuOffersTheConnectedIcs4ModuleAndSavesItsChoice()
        {
            using (new Ics4ModuleTests.Module())
            {
                // Closed, as after a start with another connection.
                FtdiHandler.Ics4MasterModuleHandler.Close();
                EnvironmentHandler.PortSettings.Type = ConnectionType.Undefined;
                RunWindow(form =>
                {
                    Answer<LorvatixConnectivityForm>(dialog => Press(dialog, "ICS4 ICS40001"));
                    Call(form, "PictureBoxConnectivity_Click");
                });
                Assert.Equal(ConnectionType.Ics4, EnvironmentHandler.PortSettings.Type);
                Assert.Contains("<Type>Ics4</Type>", File.ReadAllText(EnvironmentHandler.PortSettings.FilePath));
            }
        }

        /// <summary>A choice in the Settings menu is saved in the program's settings file, whose folders stay
        /// relative to the program's folder.</summary>
        [Fact]
        public void TheSettingsMenuSavesItsChoiceAndKeepsTheFoldersRelative()
        {
            string file = Program.PublicSettings.FilePath, shipped = File.ReadAllText(file);
            try
            {
                RunWindow(form =>
                {
                    Answer<SettingsForm>(dialog =>
                    {
                        Controls(dialog).OfType<LorvatixCheckBox>().Single(c => c.Label.Text == "Settings_AllowSerialnumberChange").ClickEvent();
                        dialog.Close();
                    });
                    Call(form, "PictureBoxSettings_Click");
                });
                string saved = File.ReadAllText(file);
                Assert.Contains("<AllowSerialNumberChange>true</AllowSerialNumberChange>", saved);
                Assert.Contains("<BackupFolder>Data/Backup</BackupFolder>", saved);
                Assert.Contains("<string>Data/Backup</string>", saved);
            }
            finally
            {
                File.WriteAllText(file, shipped);
                Program.PublicSettings.AllowSerialNumberChange = false;
            }
        }

        [Fact]
        public void TheManualListsTheDocumentsFolder()
        {
            string documents = EnvironmentHandler.DocumentsDirectory;
            Directory.CreateDirectory(documents);
            try
            {
                File.WriteAllText(Path.Combine(documents, "Manual.pdf"), string.Empty);
                using (var form = new ManualForm(null, null))
                {
                    Assert.Contains("Manual.pdf", Controls(form).OfType<LorvatixButton>().Select(b => b.Text));
                }
            }
            finally
            {
                Directory.Delete(documents, true);
            }
        }

        [Fact]
        public void TheLogIsMailedToTheSmtpHostOfThePortSettings()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string mail = null;
            var server = new Thread(() => mail = Receive(listener)) { IsBackground = true };
            server.Start();
            int smtpPort = EnvironmentHandler.PortSettings.SmtpPort;
            try
            {
                EnvironmentHandler.PortSettings.SmtpHost = "127.0.0.1";
                EnvironmentHandler.PortSettings.SmtpPort = ((IPEndPoint)listener.LocalEndpoint).Port;
                Assert.True(EmailHandler.SendEmail("log text", "Log file"));
                server.Join(5000);
                Assert.Contains("Subject: Log file", mail);
                Assert.Contains("log text", mail);
            }
            finally
            {
                EnvironmentHandler.PortSettings.SmtpPort = smtpPort;
                listener.Stop();
            }
        }

        [Fact]
        public void AStartWithAConnectionAndAMissingDefinitionFileSavesThePortSettingsAndEndsWithExitCode4()
        {
            string home = Path.Combine(Path.GetTempPath(), "FileJobTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            try
            {
                string exe = typeof(Program).Assembly.Location;
                var start = new ProcessStartInfo("mono", string.Format("\"{0}\" Ics3 COM9 \"{1}\"", exe, Path.Combine(home, "Missing.icsdef")))
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(exe)
                };
                // A home of its own, so the start leaves this user's settings alone.
                start.EnvironmentVariables["HOME"] = home;
                start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
                using (var process = Process.Start(start))
                {
                    Assert.True(process.WaitForExit(120000));
                    Assert.Equal(4, process.ExitCode);
                }
                string settings = File.ReadAllText(Directory.GetFiles(home, "SettingsPort.xml", SearchOption.AllDirectories).Single());
                Assert.Contains("<Type>Ics3</Type>", settings);
                Assert.Contains("<SerialPortName>COM9</SerialPortName>", settings);
            }
            finally
            {
                Directory.Delete(home, true);
            }
        }

        /// <summary>A config file named on the command line, split at its space as a shell hands it on, opens
        /// after start-up.</summary>
        [Fact]
        public void AConfigFileOnTheCommandLineOpensAfterStartUp()
        {
            string file = Copy(_sample, Program.PublicSettings.BackupFolder, "Sample chair.icscfg");
            var thread = new Thread(() =>
            {
                // The window is closed as a user does once the file is on show. With windows of several threads in
                // one process, Mono may post the closed window's quit where no loop reads it: a loop that runs on
                // after the close is ended here.
                var close = new System.Windows.Forms.Timer { Interval = 200 };
                bool closed = false;
                close.Tick += (sender, e) =>
                {
                    var form = Application.OpenForms.OfType<MainForm>().FirstOrDefault(f => !f.InvokeRequired);
                    if (closed)
                        Thread.CurrentThread.Abort();
                    else if (form != null && Idle && Field<LorvatixTabButton>(form, "_tabButtonSettings")?.IsEnabled == true)
                    {
                        form.Close();
                        closed = true;
                    }
                };
                close.Start();
                typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { file.Split(' ') });
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(60000));
            Assert.Equal(file, Program.FileHandler.ConfigurationFileIcs3.FilePath);
        }

        /// <summary>Behind the development-PC gate: an open .icscfg saved as .ics4cfg is converted into an
        /// ICS4 configuration.</summary>
        [Fact]
        public void AConfigFileSavedAsIcs4cfgIsConvertedIntoAnIcs4Configuration()
        {
            string saved = Path.Combine(Path.GetTempPath(), "Converted.ics4cfg"), result = null;
            _files.Add(saved);
            RunWindow(form =>
            {
                Call(form, "OpenOtherConfigFile_ButtonClick", _sample, null);
                Call(form, "SaveAsConfigFile_ButtonClick", saved, (Action<string>)(f => result = f), (Action)(() => result = string.Empty));
                Pump(() => result != null);
            });
            Assert.Equal(saved, result);
            Assert.Equal(Program.FileHandler.ConfigurationFileIcs3.GetEntry("ics").Label, new ConfigurationFileIcs4(saved).Label);
        }

        /// <summary>Behind the development-PC gate: the default switchbox layout is copied to a custom one
        /// under the name typed, kept in the user's settings, and deleting it removes it again.</summary>
        [Fact]
        public void ADefaultSwitchboxLayoutIsCopiedToACustomOneAndDeleted()
        {
            const string name = "Copied layout";
            RunWindow(form =>
            {
                var layout = EnvironmentHandler.SwitchboxPublicSettings.SwitchboxLayouts.Single();
                // The name is asked for in a dialog, answered as a user types it and presses OK.
                Answer<LorvatixTextInputForm>(dialog =>
                {
                    Controls(dialog).OfType<TextBox>().Single().Text = name;
                    Press(dialog, "General_Ok");
                });
                Call(form, "SwitchboxSave_ButtonClick", layout);
                Pump(() => EnvironmentHandler.SwitchboxPrivateSettings.SwitchboxLayouts.Any(l => l.Name == name));

                var copy = EnvironmentHandler.SwitchboxPrivateSettings.SwitchboxLayouts.Single(l => l.Name == name);
                Assert.Equal(layout.Actuators.Select(a => a.ButtonUp), copy.Actuators.Select(a => a.ButtonUp));
                Assert.Equal("Tilt and lift", layout.Name);

                var drawn = Field<List<KeyValuePair<KeyValuePair<LorvatixScrollPanel, LorvatixPictureBox>, KeyValuePair<LorvatixButton, LorvatixTable>>>>(form, "_switchboxControls");
                Call(form, "SwitchboxDelete_ButtonClick", drawn.Last().Value.Key, copy);
                Assert.DoesNotContain(EnvironmentHandler.SwitchboxPrivateSettings.SwitchboxLayouts, l => l.Name == name);
            });
        }

        /// <summary>Behind the development-PC gate: two read-all files compare equal to themselves, and
        /// the comparison names the first setting where they differ.</summary>
        [Fact]
        public void TheParameterFileComparisonNamesTheFirstSettingThatDiffers()
        {
            var settings = new ParameterIdSettings(string.Empty);
            string first = Path.GetTempFileName(), second = Path.GetTempFileName();
            _files.AddRange(new[] { first, second });
            settings.SaveAs(first);
            settings.ParameterIds[1].Value = 7;
            settings.SaveAs(second);
            var results = new List<Tuple<bool, string>>();
            Action<bool, string> result = (equal, reason) => results.Add(Tuple.Create(equal, reason));
            RunWindow(form =>
            {
                Call(form, "Test_CompareParameterFiles_ButtonClick", new List<string> { first, first }, result);
                Call(form, "Test_CompareParameterFiles_ButtonClick", new List<string> { first, second }, result);
            });
            Assert.True(results[0].Item1);
            Assert.False(results[1].Item1);
            Assert.StartsWith(string.Format("Setting {0} (0,1) = 0 against", settings.ParameterIds[1].Id), results[1].Item2);
        }

        /// <summary>Behind the development-PC gate: prepare order files writes each order of the orders folder
        /// into its Temp folder with the newest files of the configuration library that its lines name by item number.</summary>
        [Fact]
        public void PreparedOrderFilesNameTheLibrarysNewestFiles()
        {
            string library = Path.Combine(Path.GetTempPath(), "Library" + Guid.NewGuid().ToString("N")), folder = Program.PublicSettings.ConfigurationFilesFolder;
            string order = Path.Combine(Program.PublicSettings.OrdersFolder, "1051234_1003.icsdef"), written = Path.Combine(Program.PublicSettings.OrdersFolder, "Temp folder", "1051234_1003.icsdef");
            Directory.CreateDirectory(library);
            Directory.CreateDirectory(Program.PublicSettings.OrdersFolder);
            File.WriteAllLines(order, new[] { "ab_100001 Sample v1", "ab_100002 Sample v1" });
            _files.Add(order);
            File.Copy(_sample, Path.Combine(library, "ab_100001 Sample v1.icscfg"));
            File.Copy(_sample, Path.Combine(library, "ab_100001 Sample v2.icscfg"));
            File.Copy(Path.ChangeExtension(_sample, ".icssub"), Path.Combine(library, "ab_100002 Sample v1.icssub"));
            try
            {
                Program.PublicSettings.ConfigurationFilesFolder = library;
                RunWindow(form =>
                {
                    // Every order, and not those meant for the extended master module.
                    Answer("General_No", "General_Ok");
                    Call(form, "Test_PrepareOrderFiles");
                    Pump(() => File.Exists(written) && Idle);
                });
                Assert.Equal(new[] { Path.Combine(library, "ab_100001 Sample v2.icscfg"), Path.Combine(library, "ab_100002 Sample v1.icssub") }, File.ReadAllLines(written));
            }
            finally
            {
                Program.PublicSettings.ConfigurationFilesFolder = folder;
                Directory.Delete(library, true);
                // The Temp folder is made by the job.
                Directory.Delete(Path.GetDirectoryName(written), true);
            }
        }

        /// <summary>A definition file that cannot be read fails with a log of its own run, even when it
        /// is not the session's first.</summary>
        [Fact]
        public void ADefinitionFileThatCannotBeReadLeavesTheLogOfItsOwnRun()
        {
            string log = Path.Combine(Program.PublicSettings.BackupFolder, "Unread.log");
            _files.Add(log);
            RunWindow(form =>
            {
                Answer("General_Ok");
                Call(form, "DefFile_ButtonClick", Path.Combine(Path.GetTempPath(), "Unread.icsdef"), null);
                Call(form, "DefFile_ButtonClick", Path.Combine(Path.GetTempPath(), "Unread.icsdef"), null);
            });
            string text = File.ReadAllText(log);
            Assert.StartsWith("Wheelchair Builder", text);
            Assert.Equal(text.IndexOf("Def file not found"), text.LastIndexOf("Def file not found"));
        }

        #region Helpers

        /// <summary>
        /// Shows the main window as Application.Run does, waits until its start-up is done, hands it to
        /// the job and closes it again (Form_Closing closes the connections).
        /// </summary>
        internal static void RunWindow(Action<MainForm> job, int milliseconds = 60000)
        {
            // On a thread of its own, as the window names the thread it is made on.
            Exception failure = null;
            MainForm form = null;
            var thread = new Thread(() =>
            {
                form = new MainForm();
                try
                {
                    form.Show();
                    Pump(() => Field<LorvatixTabControl>(form, "_tabControlMain") != null && Idle, 3000);
                    job(form);
                }
                catch (Exception e)
                {
                    failure = e;
                }
                finally
                {
                    form.Close();
                    form.Dispose();
                    Application.DoEvents();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            bool ended = thread.Join(milliseconds);
            // A job that hangs has its dialogs closed until it ends, so that its window closes its links and leaves
            // nothing to the next test.
            for (int i = 0; i < 100 && !thread.Join(100); i++)
                form.BeginInvoke((Action)(() => Application.OpenForms.Cast<Form>().Where(f => f != form && !f.InvokeRequired).ToList().ForEach(f => f.Close())));
            Assert.True(ended);
            if (failure != null)
                throw new Exception(failure.Message, failure);
        }

        /// <summary>No window shown but the main window.</summary>
        internal static bool Idle { get { return Application.OpenForms.Cast<Form>().All(f => f is MainForm || !f.Visible); } }

        internal static void Pump(Func<bool> done, int milliseconds = 10000)
        {
            var watch = Stopwatch.StartNew();
            do
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            while (watch.ElapsedMilliseconds < milliseconds && !done());
            Application.DoEvents();
        }

        /// <summary>
        /// Answers the next dialog of type T once it is shown, as its user would (every such dialog while the
        /// window runs, where every is set).
        /// </summary>
        internal static void Answer<T>(Action<T> answer, bool every = false) where T : Form
        {
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (sender, e) =>
            {
                foreach (var dialog in Application.OpenForms.OfType<T>().Where(f => !(f is MainForm)).ToList())
                {
                    timer.Enabled = every;
                    answer(dialog);
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Answers the dialogs the job opens as a user does, with the first of the buttons named that a dialog has.
        /// </summary>
        internal static void Answer(params string[] buttons)
        {
            Answer<Form>(dialog => buttons.Select(name => Controls(dialog).OfType<LorvatixButton>().FirstOrDefault(b => b.Text == name)).FirstOrDefault(b => b != null)?.PerformClick(), true);
        }

        /// <summary>
        /// Gives a file dialog (Mono's) the file, in its name box, its one editable list, and accepts it.
        /// </summary>
        internal static void ChooseFile(Form dialog, string file)
        {
            Controls(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
            dialog.AcceptButton.PerformClick();
        }

        /// <summary>
        /// Presses the dialog's button whose text holds text; a dialog without one is closed.
        /// </summary>
        internal static void Press(Form dialog, string text)
        {
            var button = Controls(dialog).OfType<LorvatixButton>().FirstOrDefault(b => b.Text.Contains(text));
            if (button == null)
                dialog.Close();
            else
                button.PerformClick();
        }

        private string Copy(string file, string folder, string name)
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            File.Copy(file, path, true);
            _files.Add(path);
            return path;
        }

        private static LorvatixLabel WeightLabel(MainForm form)
        {
            var labels = Controls(Field<Control>(form, "_panelOfTabButtonSettings")).OfType<LorvatixLabel>().ToList();
            return labels.First(l => l.Text == "90 kg");
        }

        internal static void Call(MainForm form, string method, params object[] arguments)
        {
            typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, arguments);
        }

        internal static T Field<T>(MainForm form, string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        internal static IEnumerable<Control> Controls(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                yield return control;
                foreach (var child in Controls(control))
                    yield return child;
            }
        }

        private static List<string> Texts(Control parent)
        {
            return Controls(parent).Select(c => c.Text).ToList();
        }

        /// <summary>
        /// One SMTP session: accepts the mail and returns its data.
        /// </summary>
        internal static string Receive(TcpListener listener)
        {
            using (var client = listener.AcceptTcpClient())
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.ASCII))
            using (var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
            {
                var data = new StringBuilder();
                writer.WriteLine("220 localhost");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
                    {
                        writer.WriteLine("354 go on");
                        while ((line = reader.ReadLine()) != null && line != ".")
                            data.AppendLine(line);
                        writer.WriteLine("250 ok");
                    }
                    else if (line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase))
                    {
                        writer.WriteLine("221 bye");
                        break;
                    }
                    else
                    {
                        writer.WriteLine("250 ok");
                    }
                }
                return data.ToString();
            }
        }

        #endregion
    }
}
