/*
 * Models one ICS4 segment: a header byte of flags and two 2-bit counters, an optional message, and
 * a 16-bit checksum over header and message. A segment is built either from received bytes with
 * the framing removed, or from a header and a message. In the second case the checksum is computed
 * once in the constructor, so later changes to Header or Message leave it stale. ToBytes adds the
 * 0x10 0x02 ... 0x10 0x03 frame and doubles every data 0x10. Empty messages mark acknowledgements,
 * told apart by the Finish flag.
 */
using System;
using System.Collections.Generic;

namespace MiriRio
{
    [ClassName("PacketSegmentIcs4")]
    public class PacketSegmentIcs4
    {
        /* HEADER BYTE
         * START 1
         * END 1
         * FINISH 1
         * TX 2
         * RX 2
         */
        public DateTime Time { get; set; }
        public Byte Header { get; set; }
        public List<Byte> Message { get; set; }
        public UInt16 Checksum { get; set; }
        public Int32 RetryCounter { get; set; }
        public Boolean Sent { get; set; }
        public Boolean Acknowledged { get; set; }

        /// <summary>
        /// Bit positions: End 0x80, Start 0x40, Finish 0x20, transmit counter bits 3-2, receive
        /// counter bits 1-0.
        /// </summary>
        public bool Start { get { return (Header & 0x40) == 0x40; } }
        public bool End { get { return (Header & 0x80) == 0x80; } }
        public bool Finish { get { return (Header & 0x20) == 0x20; } }
        public byte TxCounter { get { return (Byte)((Header & 0x0C) >> 2); } }
        public byte RxCounter { get { return (Byte)(Header & 0x03); } }

        /// <summary>
        /// Recomputes the checksum over the header and message and compares it with the stored
        /// value. For a segment built from a header and a message it matches unless either was
        /// changed afterwards.
        /// </summary>
        public bool ValidChecksum
        {
            get
            {
                List<Byte> bytes = new List<Byte>();
                bytes.Add(Header);
                bytes.AddRange(Message);
                return Checksum == ChecksumMethods.GetIcs4PacketChecksum(bytes);
            }
        }
        public bool IsAcknowledgement { get { return Message.IsNullOrEmpty() && !Finish; } }
        public bool IsFinalAcknowledgement { get { return Message.IsNullOrEmpty() && Finish; } }
        public bool IsResponse { get { return Message.Count > 0; } }

        /// <summary>
        /// Expects the header, the message, then the checksum high byte and low byte, with the
        /// frame and 0x10 doubling already removed. Fewer than three bytes throws.
        /// </summary>
        public PacketSegmentIcs4(List<Byte> segment)
        {
            Time = DateTime.Now;
            Header = segment[0];
            Message = segment.GetRange(1, segment.Count - 3);
            Checksum = (UInt16)((segment[segment.Count - 2] << 8) + segment[segment.Count - 1]);
            RetryCounter = 0;
            Acknowledged = false;
        }

        public PacketSegmentIcs4(Byte header, List<Byte> message)
        {
            Time = DateTime.Now;
            Header = header;
            Message = message;
            List<Byte> bytes = new List<Byte>();
            bytes.Add(Header);
            bytes.AddRange(Message);
            Checksum = ChecksumMethods.GetIcs4PacketChecksum(bytes);
            RetryCounter = 0;
            Acknowledged = false;
        }

        /// <summary>
        /// Without a message the segment is an (empty) acknowledgement.
        /// </summary>
        public PacketSegmentIcs4(bool start, bool end, bool finish, Int32 txCounter, Int32 rxCounter, List<Byte> message = null)
            : this(GetHeader(start, end, finish, txCounter, rxCounter), message ?? new List<Byte>()) { }

        /// <summary>
        /// The acknowledgement that echoes a received one: it carries that segment's receive
        /// counter, with a transmit counter of 0.
        /// </summary>
        public PacketSegmentIcs4(bool start, bool end, bool finish, Int32 rxCounter)
            : this(start, end, finish, 0, rxCounter) { }

        #region Helper Functions
        public static Byte GetHeader(Boolean start, Boolean end, Boolean finish, Int32 txCounter, Int32 rxCounter)
        {
            // Counters are masked to two bits, so start, end, tx 5 and rx 2 give 0x80 | 0x40 | (1
            // << 2) | 2 = 0xC6.
            return (Byte)((end ? 0x80 : 0x00) | (start ? 0x40 : 0x00) | (finish ? 0x20 : 0x00) | ((txCounter & 0x03) << 2) | (rxCounter & 0x03));
        }

        public List<Byte> ToBytes()
        {
            List<Byte> bytes = new List<Byte>();
            bytes.Add(0x10);
            bytes.Add(0x02);

            // A 0x10 in the header, the message or either checksum byte is written twice, so data
            // 0x10 becomes 0x10 0x10. Only the frame markers use a single 0x10 before 0x02 or
            // 0x03.
            if (Header == 0x10)
            {
                bytes.Add(0x10);
            }
            bytes.Add(Header);

            foreach (var b in Message)
            {
                if (b == 0x10)
                {
                    bytes.Add(0x10);
                }
                bytes.Add(b);
            }

            // The high byte of Checksum is written first, the same order in which the byte-list
            // constructor reads it.
            Byte checksumLsn = (byte)((Checksum >> 8) & 0xFF);
            if (checksumLsn == 0x10)
            {
                bytes.Add(0x10);
            }
            bytes.Add(checksumLsn);

            Byte checksumMsn = (byte)(Checksum & 0xFF);
            if (checksumMsn == 0x10)
            {
                bytes.Add(0x10);
            }
            bytes.Add(checksumMsn);
            bytes.Add(0x10);
            bytes.Add(0x03);

            return bytes;
        }

        public override string ToString()
        {
            return ToBytes().ToByteString();
        }
        #endregion
    }
}
