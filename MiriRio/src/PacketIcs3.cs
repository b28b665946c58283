/*
 * Holds one ICS3 packet with its retry count, creation time and success and failure callbacks, and
 * writes its checksum bytes in place. The last byte is an outer checksum over every byte before
 * it. When byte 3 is 0x12, the second-to-last byte is an inner checksum, which must be written
 * first because the outer sum covers it.
 */
using System;
using System.Collections.Generic;

namespace MiriRio
{
    [ClassName("PacketIcs3")]
    public class PacketIcs3 // DO NOT USE THE STATIC KEYWORD HERE
    {
        public DateTime Time { get; set; }

        public Int32 RetryCounter { get; set; }

        public Byte[] Bytes { get; set; }

        public Action<Byte[]> ActionSuccess { get; set; }

        public Action ActionFailure { get; set; }

        public bool IsValidSendPacket { get { return Bytes.Length > 0 && ActionSuccess != null && ActionFailure != null; } }

        public bool IsValidReceivePacket { get { return Bytes.Length > 0; } }

        public PacketIcs3() : this(0, new Byte[0], null, null) { }

        public PacketIcs3(Int32 retryCounter, Byte[] bytes, System.Action<Byte[]> success, Action failure)
        {
            Time = DateTime.Now;
            RetryCounter = retryCounter;
            Bytes = bytes;
            ActionSuccess = success;
            ActionFailure = failure;
        }

        /// <summary>
        /// The byte array is copied, so checksum changes on the copy leave the original untouched;
        /// the callbacks are shared and Time restarts at now.
        /// </summary>
        public PacketIcs3(PacketIcs3 packet)
        {
            Time = DateTime.Now;
            RetryCounter = packet.RetryCounter;
            Bytes = new Byte[packet.Bytes.Length];
            packet.Bytes.CopyTo(Bytes, 0);
            ActionSuccess = packet.ActionSuccess;
            ActionFailure = packet.ActionFailure;
        }

        public void CalculateChecksums()
        {
            if (Bytes[3] == 0x12)
            {
                Bytes[Bytes.Length - 2] = CalculateInnerChecksum(Bytes.GetRange(5, Bytes.Length - 6));
            }
            Bytes[Bytes.Length - 1] = CalculateOuterChecksum(Bytes);
        }

        public bool HasValidChecksum()
        {
            return CalculateOuterChecksum(Bytes) == Bytes[Bytes.Length - 1];
        }

        /// <summary>
        /// Sums all but the last element with byte wraparound, then subtracts the sum from 0xFF:
        /// bytes 0x01 and 0x02 plus the checksum slot give 0xFC. It is called on indexes 5 to
        /// Length-2, so the sum covers indexes 5 to Length-3.
        /// </summary>
        private Byte CalculateInnerChecksum(Byte[] bytes)
        {
            Byte sum = 0x00;
            for (Int32 i = 0; i < bytes.Length - 1; i++)
            {
                sum += bytes[i];
            }
            return (byte)(0xFF - sum);
        }

        private Byte CalculateOuterChecksum(Byte[] bytes)
        {
            Int32 sum = 0;
            for (Int32 i = 0; i < bytes.Length - 1; i++)
            {
                sum += bytes[i];
            }
            // Two folds add the carry back into the low byte: a sum of 0x1FF folds to 0x100, then
            // to 0x01, giving 255 - 1 = 0xFE.
            sum = (sum & 0xFF) + (sum >> 8);
            sum = (sum & 0xFF) + (sum >> 8);
            return (Byte)(255 - sum);
        }
    }
}
