using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using FENLANEX.RNetInterface;
using MiriRio;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The ICS3 link as the program joins it (ConnectionHandler with the port settings), against the
    /// stand-in chair (stubs/ics3chair, started here on COM43 and the dongle socket of the working
    /// directory) loaded with the sample chair's state.
    /// </summary>
    public class Ics3ChairTests : IDisposable
    {
        private const string Port = "COM43";
        private readonly Process _chair;
        private readonly string _state = Path.GetTempFileName();

        /// <summary>The stand-in chair's folder beside the tests (its script and the sample chair's state).</summary>
        internal static readonly string ChairFolder = Path.Combine(Path.GetDirectoryName(typeof(Ics3ChairTests).Assembly.Location), "ics3chair");

        public Ics3ChairTests()
        {
            File.Copy(Path.Combine(ChairFolder, "sample-chair.json"), _state, true);
            _chair = StartChair(_state, Port, Environment.CurrentDirectory);
        }

        /// <summary>
        /// Starts the stand-in chair from a state file on a port linked in a folder, with its further
        /// options; it stops when its standard input is closed.
        /// </summary>
        internal static Process StartChair(string state, string port, string folder, string options = "")
        {
            var chair = Process.Start(new ProcessStartInfo("python3",
                string.Format("\"{0}\" \"{1}\" --dir \"{2}\" --port {3} --stdin {4}", Path.Combine(ChairFolder, "ics3chair.py"), state, folder, port, options))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            Assert.Equal("ready", chair.StandardOutput.ReadLine());
            return chair;
        }

        public void Dispose()
        {
            _chair.StandardInput.Close();
            _chair.WaitForExit(5000);
            File.Delete(_state);
        }

        [Fact]
        public void OverTheComPortASettingIsWrittenAndReadBackAndTheMasterAndAnAbsentNodeAnswerAsTheyAre()
        {
            RnetHandler handler = Connect(ConnectionType.Ics3, Port);
            try
            {
                // User weight (setting 25, x 0, y 1): the handler writes, then reads back and compares.
                Assert.True(Call<bool>((ok, fail) => handler.WriteSettingInt(SettingId.UserWeight, 100, 0, 1, () => ok(true), fail)));
                Assert.Equal(100, Call<ushort>((ok, fail) => handler.ReadSettingInt(SettingId.UserWeight, 0, 1, ok, fail)));
                Assert.Equal(1100001u, Call<uint>((ok, fail) => handler.ReadSerialNumber(ok, fail)));
                Assert.Equal(3400, Call<ushort>((ok, fail) => handler.ReadFirmwareRevision(ok, fail)));
                Assert.Equal(12, Call<ushort>((ok, fail) => handler.ReadModelRevision(ok, fail)));
                Assert.Equal(7, Call<ushort>((ok, fail) => handler.ReadUiRevision(ok, fail)));
                // No node sits at system id 3: the master answers that none responded.
                Assert.Equal(0u, Call<uint>((ok, fail) => handler.ReadSerialNumber(3, ok, fail)));
            }
            finally
            {
                handler.Close(false);
            }
        }

        [Fact]
        public void ThroughTheDongleTheMasterSerialNumberAndASettingAreRead()
        {
            RnetHandler handler = Connect(ConnectionType.RnetDongle, "R-net USB Dongle");
            try
            {
                Assert.Equal(1100001u, Call<uint>((ok, fail) => handler.ReadSerialNumber(ok, fail)));
                Assert.Equal(2, Call<ushort>((ok, fail) => handler.ReadChassisType(ok, fail)));
            }
            finally
            {
                handler.Close(false);
            }
        }

        /// <summary>
        /// Chooses the connection as the connectivity form does and opens it with the check that reads
        /// the master's serial number.
        /// </summary>
        internal static RnetHandler Connect(ConnectionType type, string name)
        {
            EnvironmentHandler.PortSettings.Type = type;
            EnvironmentHandler.PortSettings.SerialPortName = type == ConnectionType.Ics3 ? name : string.Empty;
            EnvironmentHandler.PortSettings.RnetDongleName = type == ConnectionType.RnetDongle ? name : string.Empty;
            var handler = (RnetHandler)ConnectionHandler.RnetCommunicationHandler;
            bool connected = Call<bool>((ok, fail) =>
            {
                Delegates.Generic<bool, bool> onEvent = null;
                onEvent = (state, error) =>
                {
                    handler.ConnectionEvent -= onEvent;
                    if (state) ok(true); else fail();
                };
                handler.ConnectionEvent += onEvent;
                handler.OpenPort(ConnectionHandler.ConnectionName, true);
            }, 30000);
            Assert.True(connected);
            return handler;
        }

        /// <summary>
        /// Runs one request of the handler and waits for its callback: the value on success, default on
        /// failure.
        /// </summary>
        internal static T Call<T>(Action<Action<T>, Action> request, int timeout = 10000)
        {
            var done = new ManualResetEventSlim();
            T result = default(T);
            request(value => { result = value; done.Set(); }, () => done.Set());
            Assert.True(done.Wait(timeout), "no answer");
            return result;
        }
    }
}
