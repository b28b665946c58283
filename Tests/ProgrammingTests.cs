/*
 * Tests ICS3 programming through CapturingIcs3Handler, an RnetHandler that claims to be connected,
 * does no I/O, keeps every frame it sends and never receives a byte. A request therefore goes out
 * and then ends in its failure callback. The tests check the bytes of the first frame and when
 * each path gives up.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using MiriRio;
using Xunit;

namespace Tests
{
    public class ProgrammingTests
    {
        [Fact]
        public void Ics3MasterSerialNumberIsWrittenAsParameter2OfSid16AndAnUnansweredWriteFails()
        {
            using (var handler = new CapturingIcs3Handler())
            {
                var failed = new ManualResetEventSlim();
                bool? dongleNotConnected = null;
                // The failure callback gets a flag that reports whether the dongle was missing.
                // The test expects false, because the master stayed silent while the link was up.
                handler.WriteMasterSerialNumber(0x123456, null, missing => { dongleNotConnected = missing; failed.Set(); });

                // 02 LEN dest 0x12 nr . . request 08 (write parameter), sid, nr, length, data
                // little-endian, both checksums.
                Assert.True(handler.Sent.TryTake(out byte[] frame, 5000));
                // 0x123456 goes out little-endian as 56 34 12, after its length byte 3.
                Assert.Equal(new byte[] { 0x02, 0x14, 16, 0x12, 2, 0, 0, 0x08, 16, 2, 3, 0x56, 0x34, 0x12 }, frame.Take(14));
                // The 22-byte frame length is LEN 0x14 = 20 plus the first two bytes.
                Assert.Equal(22, frame.Length);
                // Parsing the frame back with PacketIcs3 checks both checksums the handler wrote.
                Assert.True(new PacketIcs3(0, frame, null, null).HasValidChecksum());
                // Nothing ever answers, so the write must fail within the five seconds.
                Assert.True(failed.Wait(5000));
                Assert.False(dongleNotConnected);
            }
        }

        [Fact]
        public void RescueRefusesCodeBelowTheMasterAreaUnlessTheMasterIsAnArmMaster()
        {
            string file = Path.Combine(Path.GetTempPath(), "RescueTest.hex");
            // One data record puts bytes 01 02 03 04 at address 0, with no extended address, so
            // the image lies below the master area.
            File.WriteAllText(file, ":0400000001020304F2\r\n:00000001FF\r\n");
            using (var handler = new CapturingIcs3Handler())
            {
                bool refused = false;
                // The refusal comes before RescueMaster returns, since the checks follow at once,
                // and no frame has been sent.
                handler.RescueMaster(file, false, null, () => refused = true);
                Assert.True(refused);
                Assert.Empty(handler.Sent);

                // An ARM master's image is taken: the erase request (program master, no sector of
                // the 0xC00000 area) goes out.
                handler.RescueMaster(file, true, null, null);
                Assert.True(handler.Sent.TryTake(out byte[] frame, 5000));
                Assert.Equal(new byte[] { 0x02, 0x05, 0x02, 0x0A, 0x00, 0x00 }, frame.Take(6));
            }
        }

        /// <summary>
        /// An ICS3 link whose master never answers; the frames sent are kept.
        /// </summary>
        private sealed class CapturingIcs3Handler : RnetHandler, IDisposable
        {
            /// <summary>
            /// TryTake with a timeout lets a test wait for a frame that is sent after the call that
            /// caused it has returned.
            /// </summary>
            public readonly BlockingCollection<byte[]> Sent = new BlockingCollection<byte[]>();

            public CapturingIcs3Handler() : base("Test")
            {
                Open(false);
            }

            /// <summary>
            /// Always claiming a connection lets requests be sent without opening a port.
            /// </summary>
            public override bool Connected => true;

            public void Dispose()
            {
                Close(false, true);
            }

            protected override void CheckConnectionLoop() { }
            protected override void CloseConnection() { }
            public override void OpenPort(string serialPortName, bool verifyConnection) { }
            protected override void SendBytes(byte[] bytes) => Sent.Add(bytes.ToArray());
            /// <summary>
            /// With no bytes to read or received, no answer ever arrives, so every request runs to
            /// its failure path.
            /// </summary>
            protected override byte[] ReceiveBytes(int amount = 0) => new byte[0];
            protected override int BytesToRead() => 0;
            /// <summary>
            /// Both resets report failure at once, so no sequence waits for a master restart.
            /// </summary>
            public override void ResetMaster(bool waitForRunning, Action success = null, Action failure = null) => failure?.Invoke();
            public override void ResetMasterHard(bool waitForRunning, Action success, Action failure) => failure?.Invoke();
        }
    }
}
