using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MiriRio;
using Xunit;

namespace Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void ScanFindsTheComPortAndTheDongleTheStandInsPresent()
        {
            // The WMI stand-in lists COM<n> entries and *.wmi descriptors of the working directory.
            string port = Path.Combine(Environment.CurrentDirectory, "COM41");
            string dongle = Path.Combine(Environment.CurrentDirectory, "conntest-dongle.wmi");
            File.WriteAllText(port, string.Empty);
            File.WriteAllLines(dongle, new[] { "R-net USB Dongle", @"USB\VID_0403&PID_E128\RNET0001" });
            try
            {
                ConnectionHandler.ScanConnectedPorts(false);

                Assert.Contains(new KeyValuePair<int, string>(41, "COM41 (USB Serial Port)"), ConnectionHandler.ConnectedPorts);
                Assert.True(ConnectionHandler.RnetDongleConnected);
                Assert.Contains("COM41", ConnectionHandler.GetComPorts(ConnectionHandler.ComPortProducts.All));
            }
            finally
            {
                File.Delete(port);
                File.Delete(dongle);
            }
        }

        [Fact]
        public void Ics3PacketChecksumsFoldTheCarryAndRefuseACorruptedPacket()
        {
            // 02 LEN ... with command 0x12: inner checksum over [5..9], outer over all others.
            var packet = new PacketIcs3(0, new byte[] { 0x02, 0x0A, 0x00, 0x12, 0x00, 0x07, 0x10, 0x02, 0x03, 0x00, 0x00, 0x00 }, null, null);

            packet.CalculateChecksums();

            Assert.Equal(0xE3, packet.Bytes[10]);
            Assert.Equal(0xE1, packet.Bytes[11]);
            Assert.True(packet.HasValidChecksum());
            packet.Bytes[6] ^= 0x01;
            Assert.False(packet.HasValidChecksum());
        }

        [Fact]
        public void Ics4TlvPacketIsExchangedInAcknowledgedSegmentsAndACorruptedResponseIsRefused()
        {
            Assert.Equal(new List<byte> { 0x10 }, Exchange(false));
            Assert.Null(Exchange(true));
        }

        /// <summary>
        /// Sends one request through TlvHandler to a module that acknowledges it and answers an
        /// unsigned-int TLV of 0x10 (doubled on the wire); gives the value received, or null on failure.
        /// </summary>
        private static List<byte> Exchange(bool corruptResponse)
        {
            var handler = new TlvHandler { MaxSentPackets = 1, MaxSendRetries = 0, TimeoutPackage = 500, TimeoutSegment = 250 };
            var done = new ManualResetEventSlim();
            List<byte> result = null;
            int finals = 0;
            handler.SendBytes = bytes =>
            {
                // Runs on the handler's threads: a bad frame gets no answer, so the exchange fails.
                PacketSegmentIcs4 segment = Decode(bytes);
                if (segment == null || !segment.ValidChecksum)
                    return;
                PacketSegmentIcs4 answer;
                if (segment.Message.Count > 0)
                {
                    // Request: acknowledge it, then close the request side with a final ACK.
                    handler.HandleReceivedBytes(new PacketSegmentIcs4(true, true, false, 0, segment.TxCounter + 1).ToBytes().ToArray());
                    answer = new PacketSegmentIcs4(true, true, true, 0, segment.TxCounter + 1);
                }
                else if (finals++ == 0)
                {
                    // Final ACK echoed: the response follows.
                    answer = new PacketSegmentIcs4(true, true, false, 0, 0, TlvEntry.CreateUnsignedIntTlv(0x10).ToBytes());
                    if (corruptResponse)
                        answer.Message[answer.Message.Count - 1] ^= 0x01;
                }
                else
                {
                    // Response acknowledged: end the exchange.
                    answer = new PacketSegmentIcs4(true, true, true, 0, 1);
                }
                handler.HandleReceivedBytes(answer.ToBytes().ToArray());
            };
            handler.Open();
            handler.AddPacketToSendBuffer(new PacketTlv(new List<byte> { 0xA5, 0x02, 0x80, 0x00 },
                entries => { result = entries.Single().Value; done.Set(); },
                () => done.Set()));
            try
            {
                Assert.True(done.Wait(5000));
                return result;
            }
            finally
            {
                handler.Close(true);
            }
        }

        /// <summary>
        /// Unframes 10 02 ... 10 03 and undoes the doubled 0x10 bytes; null for a bad frame.
        /// </summary>
        private static PacketSegmentIcs4 Decode(List<byte> frame)
        {
            if (frame.Count < 7 || frame[0] != 0x10 || frame[1] != 0x02 || frame[frame.Count - 2] != 0x10 || frame[frame.Count - 1] != 0x03)
                return null;
            var bytes = new List<byte>();
            for (int i = 2; i < frame.Count - 2; i++)
            {
                if (frame[i] == 0x10 && frame[++i] != 0x10)
                    return null;
                bytes.Add(frame[i]);
            }
            return new PacketSegmentIcs4(bytes);
        }
    }
}
