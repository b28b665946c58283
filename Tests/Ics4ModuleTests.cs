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
                File.Copy(Path.Combine(Folder, "Sample.json"), _state, true);
                _process = StartModule(_state, Port);

                EnvironmentHandler.PortSettings.Type = ConnectionType.Ics4;
                Assert.True(FtdiHandler.Ics4MasterModuleHandler.Open());
                ConnectionHandler.RnetFtdiHandler.OpenPort(null, false);
            }

            /// <summary>The stand-in module's folder (its script and the sample state).</summary>
            internal static readonly string Folder = Path.Combine(TestSetup.Root, "stubs", "ics4module");

            /// <summary>
            /// Starts the stand-in module from a state file on a port linked in the working directory; returns once
            /// its port and descriptor exist (it prints one line then).
            /// </summary>
            internal static Process StartModule(string state, string port)
            {
                var module = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" \"{1}\" --com {2} --state \"{3}\"",
                    Path.Combine(Folder, "ics4module.py"), Environment.CurrentDirectory, port, state))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
                module.StandardOutput.ReadLine();
                return module;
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

        /// <summary>ICS4: of the sample .ics4sub, the subset whose condition the module meets (chassis 1)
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
