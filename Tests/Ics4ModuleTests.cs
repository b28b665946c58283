using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MiriRio;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The ICS4 link as the program joins it (FtdiHandler.Ics4MasterModuleHandler found through WMI,
    /// ConnectionHandler.RnetFtdiHandler over TlvHandler) against the stand-in master module
    /// (stubs/ics4module) on a pty linked as COM47 in the working directory. Mono opens the pty
    /// only with the modem-line shim preloaded (LD_PRELOAD=libptyfix.so, as .ci/test runs them).
    /// </summary>
    public class Ics4ModuleTests : IClassFixture<Ics4ModuleTests.Module>
    {
        public class Module : IDisposable
        {
            private const string Port = "COM47";
            private readonly Process _process;
            private readonly string _state = Path.GetTempFileName();

            public Module()
            {
                string folder = Path.Combine(TestSetup.Root, "stubs", "ics4module");
                File.Copy(Path.Combine(folder, "Sample.json"), _state, true);
                _process = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" \"{1}\" --com {2} --state \"{3}\"",
                    Path.Combine(folder, "ics4module.py"), Environment.CurrentDirectory, Port, _state))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
                // The module prints one line once its port and descriptor exist.
                _process.StandardOutput.ReadLine();

                EnvironmentHandler.PortSettings.Type = ConnectionType.Ics4;
                Assert.True(FtdiHandler.Ics4MasterModuleHandler.Open());
                ConnectionHandler.RnetFtdiHandler.OpenPort(null, false);
            }

            public void Dispose()
            {
                ConnectionHandler.RnetFtdiHandler.Close(false, false, true);
                FtdiHandler.Ics4MasterModuleHandler.Close();
                EnvironmentHandler.PortSettings.Type = ConnectionType.Undefined;
                _process.Kill();
                _process.WaitForExit();
                File.Delete(Path.Combine(Environment.CurrentDirectory, Port));
                File.Delete(Path.Combine(Environment.CurrentDirectory, Port + ".wmi"));
                File.Delete(_state);
            }
        }

        private static RnetFtdiHandler Ics4 { get { return ConnectionHandler.RnetFtdiHandler; } }

        /// <summary>
        /// Runs one asynchronous request; its result, or an assertion failure where it failed.
        /// </summary>
        private static T Call<T>(Action<Action<T>, Action> request)
        {
            var done = new ManualResetEventSlim();
            bool succeeded = false;
            T result = default(T);
            request(value => { result = value; succeeded = true; done.Set(); }, () => done.Set());
            Assert.True(done.Wait(10000), "no answer");
            Assert.True(succeeded, "request failed");
            return result;
        }

        [Fact]
        public void FindsTheModuleAndReadsItsSerialNumbers()
        {
            Assert.Equal("ICS40001", FtdiHandler.Ics4MasterModuleHandler.SerialNumber);
            Assert.Equal(3, FtdiHandler.Ics4MasterModuleHandler.HardwareRevision);

            var serials = Call<Tuple<uint, uint>>((ok, failed) => Ics4.ReadSerialNumbers((first, second) => ok(Tuple.Create(first, second)), failed));

            Assert.Equal(Tuple.Create(4001234u, 1051234u), serials);
        }

        [Fact]
        public void WrittenWheelchairSerialNumberIsReadBackAndAnUnknownParameterIsRefused()
        {
            Call<bool>((ok, failed) => Ics4.WriteWheelchairSerialNumber("2051234", () => ok(true), dongle => failed()));

            Assert.Equal("2051234", Call<string>(Ics4.ReadWheelchairSerialNumber));

            string refusal = null;
            var done = new ManualResetEventSlim();
            Ics4.WriteParameters(new List<TlvEntry> { TlvEntry.CreateParameterTlv(9999, RnetFtdiHandler.ParameterTypes.Uint32, 1) },
                () => done.Set(), (message, dongle) => { refusal = message; done.Set(); });
            Assert.True(done.Wait(10000));
            Assert.Equal("One of the parameters could not be written", refusal);
        }

        /// <summary>Job 9 (ICS4): of the sample .ics4sub, the subset whose condition the module meets (chassis 1)
        /// is written, as the sub-file chain checks and writes it: seating type 2.</summary>
        [Fact]
        public void TheSubFileSubsetWhoseConditionTheModuleMeetsIsWritten()
        {
            Func<string, SettingElement> read = id => Call<SettingElement>((ok, failed) => Ics4.ReadParameter(EnvironmentHandler.IdSettings.GetIdDefinition(id), ok, failed));
            var file = new SubFileIcs4(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Files", "Samples", "Sample.ics4sub"));
            var subset = file.Subsets.Single(s => s.Conditions.All(condition => read(condition.Id).HaveSameValues(condition)));

            Call<bool>((ok, failed) => Ics4.WriteParameters(subset.Settings.Select(setting => setting.ConvertToParameterTlvEntry()).ToList(), () => ok(true), (message, dongle) => failed()));

            Assert.Equal(2, read("SeatingType").Values.Single().Value);
        }

        [Fact]
        public void ConfigurationInformationAndStatusParse()
        {
            Ics4ConfigurationInformation configuration = Call<Ics4ConfigurationInformation>(Ics4.ReadConfigurationInfo);
            Ics4StatusInformation status = Call<Ics4StatusInformation>(Ics4.ReadStatusInfo);

            Assert.Equal(4001234u, configuration.SerialNumber);
            Assert.Equal(1u, configuration.Version);
            Assert.Equal(8u, configuration.NodeConfigurations.Single().NodeType);
            Assert.Equal("1", configuration.FirmwaresString(8));
            Assert.True(status.DongleConnected);
            Assert.Equal(0x2F07u, status.ErrorCodes.Single().Key);
            Assert.Equal(-100, status.SeatStatus.Single().SpeedMin);
            Assert.Equal(120, status.ActuatorStatus.Single().Position);
        }

        /// <summary>Job 31 (ICS4): the restart reopens the link, and the module, started afresh, answers again.</summary>
        [Fact]
        public void AfterARestartTheModuleAnswersAgain()
        {
            FtdiHandler.Ics4MasterModuleHandler.Reset();

            Assert.Equal(4001234u, Call<Ics4ConfigurationInformation>(Ics4.ReadConfigurationInfo).SerialNumber);
        }

        /// <summary>
        /// Restarts the module into its bootloader as the backup and the rescue do, runs the job once the
        /// baud rate is set and waits until it is finished; the module is restarted to run again after.
        /// </summary>
        private static void InTheBootloader(Action job, System.Threading.Tasks.Task finished, bool deviceReset = false)
        {
            Delegates.Generic<bool> baudrate = set =>
            {
                if (set)
                    new Thread(() => job()).Start();
            };
            BootloaderHandler.AutoBaudrateEvent += baudrate;
            try
            {
                BootloaderHandler.Open(null);
                FtdiHandler.Ics4MasterModuleHandler.Reset(true, deviceReset);
                Assert.True(finished.Wait(60000), "the bootloader did not finish");
            }
            finally
            {
                BootloaderHandler.Close();
                BootloaderHandler.AutoBaudrateEvent -= baudrate;
                FtdiHandler.Ics4MasterModuleHandler.Reset(false, deviceReset);
            }
        }

        /// <summary>Job 20 (ICS4): the backup's flash image is read through the module's bootloader (1 MiB), and the
        /// module runs again after it.</summary>
        [Fact]
        public void TheBackupReadsTheFlashThroughTheBootloader()
        {
            var flash = new System.Threading.Tasks.TaskCompletionSource<List<byte>>();
            Delegates.Generic<List<byte>> read = data => flash.TrySetResult(data);
            BootloaderHandler.ReadFlashEvent += read;
            try
            {
                InTheBootloader(() => BootloaderHandler.ReadFlash(false), flash.Task);
            }
            finally
            {
                BootloaderHandler.ReadFlashEvent -= read;
            }

            Assert.Equal(0x100000, flash.Task.Result.Count);
            Assert.Equal(4001234u, Call<Ics4ConfigurationInformation>(Ics4.ReadConfigurationInfo).SerialNumber);
        }

        /// <summary>Job 32 (ICS4): the master rescue programs both rescue images through the bootloader and verifies
        /// them, and the module runs again after it.</summary>
        [Fact]
        public void TheMasterRescueProgramsAndVerifiesBothRescueImages()
        {
            var programmed = new System.Threading.Tasks.TaskCompletionSource<bool>();
            Delegates.Generic<uint, uint, uint, bool> progress = (erasing, programming, verification, done) =>
            {
                if (done)
                    programmed.TrySetResult(programming == 100 && verification == 100);
            };
            string main = WheelchairBuilder.Program.FileHandler.RescueMainCitrusSystemRescueIcs4Path, seat = WheelchairBuilder.Program.FileHandler.RescueS200CitrusSystemRescueIcs4Path;
            BootloaderHandler.ProgrammingEvent += progress;
            try
            {
                InTheBootloader(() => BootloaderHandler.ProgramBinFiles(false, HexFile.ConvertToBinFile(false, main), HexFile.ConvertToBinFile(false, seat), true), programmed.Task, true);
            }
            finally
            {
                BootloaderHandler.ProgrammingEvent -= progress;
            }

            Assert.True(programmed.Task.Result);
            Assert.Equal(4001234u, Call<Ics4ConfigurationInformation>(Ics4.ReadConfigurationInfo).SerialNumber);
        }

        [Fact]
        public void FileWrittenInSeveralSegmentsIsReadBackWithItsChecksum()
        {
            // 200 bytes: more than three segments each way, with 0x10 doubled on the wire.
            List<byte> file = Enumerable.Range(0, 200).Select(i => (byte)(i % 3 == 0 ? 0x10 : i)).ToList();

            Call<bool>((ok, failed) => Ics4.WriteFile(RnetFtdiHandler.IcsFiles.PlugAndPlay, file, () => ok(true), failed));

            Assert.Equal(file, Call<List<byte>>((ok, failed) => Ics4.ReadFile(RnetFtdiHandler.IcsFiles.PlugAndPlay, ok, failed)));
        }

        [Fact]
        public void BootloaderProgramsTheSeatPluginAndTheModuleReportsItsRevision()
        {
            // A binary image (not Intel-HEX) of 300 bytes: two write blocks; its revision mark.
            List<byte> image = Encoding.ASCII.GetBytes("ICS4-SEAT-REV=7;").Concat(Enumerable.Repeat((byte)0x5A, 284)).ToList();
            var progress = new List<int>();

            Assert.True(FtdiHandler.Ics4MasterModuleHandler.WriteUpdateFile(image, progress.Add));

            Assert.Equal(100, progress.Last());
            Assert.Equal((ushort)7, Call<ushort>(Ics4.ReadModelRevision));
        }
    }
}
