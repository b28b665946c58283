/*
 * Tests what the Status tab decodes. Ics4StatusInformation reads ICS4 TLV status blocks, each a
 * composite of tag-0 items, into the dongle flag, error codes and the seat, actuator and switchbox
 * lists. WheelchairMaster decodes the ICS3 master's system, voltage and light words into flags and
 * values.
 */
using System.Collections.Generic;
using System.Linq;
using MiriRio;
using Xunit;

namespace Tests
{
    /// <summary>
    /// What the Status tab reads: the ICS4 status block and the ICS3 master's status words.
    /// </summary>
    public class StatusTests
    {
        private static TlvEntry Composite(byte tag, params TlvEntry[] items)
        {
            // The content is the concatenated encoded bytes of the items, which is how nested
            // composites reach the parser.
            return new TlvEntry(TlvIdentifierClass.ContextSpecific, TlvIdentifierMeaning.Composite, tag, items.SelectMany(item => item.ToBytes()).ToList());
        }

        private static TlvEntry U(uint value)
        {
            return TlvEntry.CreateUnsignedIntTlv(value);
        }

        private static TlvEntry S(int value)
        {
            return TlvEntry.CreateSignedIntTlv(value);
        }

        /// <summary>
        /// The blocks go through their bytes as the master sends them.
        /// </summary>
        private static Ics4StatusInformation Read(ref bool invalid, params TlvEntry[] blocks)
        {
            // The constructor sets invalid to true when an item cannot be read. Callers start it
            // at false.
            return new Ics4StatusInformation(blocks.Select(block => new TlvEntry(block.ToBytes())).ToList(), ref invalid);
        }

        [Fact]
        public void StatusBlockIsReadFromFirstToLastItem()
        {
            var invalid = false;
            var status = Read(ref invalid,
                Composite(Ics4StatusInformation.DongleTag, U(1)),
                Composite(Ics4StatusInformation.ErrorCodesTag, Composite(0, U(0x2F07), U(1)), Composite(0, U(0x1001), U(0))),
                Composite(Ics4StatusInformation.SeatStatusTag, 
                    Composite(0, U(3), U(0x04), S(120), S(5), S(-10), S(-20), S(10), S(20)),
                    Composite(0, U(7), U(0x20), S(-35), S(0), S(0), S(0), S(0), S(-1))),
                Composite(Ics4StatusInformation.ActuatorStatusTag, Composite(0, U(1), S(-250), U(0x10)), Composite(0, U(16), S(900), U(0x1000))),
                Composite(Ics4StatusInformation.SwitchboxStatusTag, Composite(0, U(33), U(0x03), U(0x01)), Composite(0, U(36), U(0), U(0x80))));

            Assert.False(invalid);
            Assert.True(status.DongleConnected);
            // Each error item is a code and a value pair, kept in the order received.
            Assert.Equal(new[] { new KeyValuePair<uint, uint>(0x2F07, 1), new KeyValuePair<uint, uint>(0x1001, 0) }, status.ErrorCodes);

            Assert.Equal(new uint[] { 3, 7 }, status.SeatStatus.Select(s => s.Id));
            // A seat item holds the id, a status word and then six signed values. The first is
            // Position and the last is SpeedMaxLimiter.
            Assert.Equal(120, status.SeatStatus[0].Position);
            // Status word 0x04 sets OverCurrent, and 0x20 sets Locked.
            Assert.True(status.SeatStatus[0].OverCurrent.GetError());
            Assert.False(status.SeatStatus[0].Locked.GetError());
            Assert.True(status.SeatStatus[1].Locked.GetError());
            Assert.Equal(-1, status.SeatStatus[1].SpeedMaxLimiter);

            Assert.Equal(new uint[] { 1, 16 }, status.ActuatorStatus.Select(a => a.Id));
            Assert.Equal(-250, status.ActuatorStatus[0].Position);
            // An actuator item holds the id, the signed position and a status word. 0x10 marks a
            // stall, shown as "Stall", and 0x1000 marks an MBL unlock error.
            Assert.True(status.ActuatorStatus[0].Stalled.GetError());
            Assert.Equal("Stall", status.ActuatorStatus[0].StatusString);
            Assert.False(status.ActuatorStatus[1].Stalled.GetError());
            Assert.True(status.ActuatorStatus[1].MblUnlockError.GetError());

            Assert.Equal(new uint[] { 33, 36 }, status.SwitchboxStatus.Select(s => s.Id));
            // A switchbox item holds the id, the buttons and a status word. 0x01 sets Cipl, and
            // 0x80 sets VbatOutsideNormalRange.
            Assert.Equal(0x03u, status.SwitchboxStatus[0].Buttons);
            Assert.True(status.SwitchboxStatus[0].Cipl.GetError());
            Assert.False(status.SwitchboxStatus[1].Cipl.GetError());
            Assert.True(status.SwitchboxStatus[1].VbatOutsideNormalRange.GetError());
        }

        /// <summary>
        /// A switchbox item without its status word is not read as an empty status.
        /// </summary>
        [Fact]
        public void SwitchboxItemWithoutStatusWordIsRefused()
        {
            var invalid = false;
            // The item carries only the id and the buttons, one value short of the three a
            // switchbox item needs.
            Read(ref invalid, Composite(Ics4StatusInformation.SwitchboxStatusTag, Composite(0, U(33), U(0x03))));

            Assert.True(invalid);
        }

        /// <summary>
        /// Bit 2 of the system status is the one the reset sequence restarts for; a Pilot+ has no
        /// URIB version to read and still passes the unattended build's master check.
        /// </summary>
        [Fact]
        public void MasterStatusWordsAreDecoded()
        {
            // System status 0x0A sets both restart and Pilot+. Voltage 24512 is scaled to 24.51,
            // and light status 0x05 turns on the light and the left indicator.
            var master = new WheelchairMaster { SystemStatus = 0x0A, UnScaledVoltage = 24512, LightStatus = 0x05 };

            Assert.True(master.SystemNeedRestart);
            Assert.True(master.SystemPilotPlus);
            Assert.False(master.UribRestartNeeded);
            Assert.True(master.UribVersionOk);
            Assert.Equal(24.51, master.ScaledVoltage);
            Assert.True(master.LightOn && master.LeftIndicatorOn && !master.RightIndicatorOn);

            // Without the Pilot+ flag, the URIB version is judged only once a URIB version is set,
            // and 1.5 passes.
            master.SystemStatus = 0x01;
            Assert.False(master.UribVersionOk);
            master.UribVersion = 1.5;
            Assert.True(master.UribVersionOk);
        }
    }
}
