/*
 * Splits a request byte list into ICS4 segments of at most 61 message bytes and tracks the request
 * and response state of one exchange, with success and failure callbacks. Received segments
 * collected in Response are later joined and parsed into TLV entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiriRio
{
    [ClassName("PacketTlv")]
    public class PacketTlv
    {
        private const Int32 MaxSegmentLength = 64;
        /// <summary>
        /// 61 message bytes plus the header byte and two checksum bytes make a 64-byte segment.
        /// </summary>
        private const Int32 MaxSegmentMessageLength = 61;

        public Action<List<TlvEntry>> ActionSuccess { get; set; }

        public Action ActionFailure { get; set; }

        public DateTime TimeRequestStart { get; set; }

        public DateTime TimeRequestEnd { get; set; }

        public DateTime TimeLastResponse { get; set; }

        public DateTime TimeResponseEnd { get; set; }

        public List<Byte> Request { get; set; }

        public List<PacketSegmentIcs4> Segments { get; set; }

        public bool RequestComplete { get; set; }

        public bool ResponseComplete { get; set; }

        public bool ResponseAcknowledged { get; set; }

        public List<PacketSegmentIcs4> Response { get; set; }

        public PacketTlv(List<Byte> request, Action<List<TlvEntry>> success, Action failure)
        {
            TimeRequestStart = DateTime.Now;
            TimeRequestEnd = DateTime.Now;
            TimeLastResponse = DateTime.Now;
            TimeResponseEnd = DateTime.Now;

            Request = request.Copy();
            Segments = new List<PacketSegmentIcs4>();
            if (request.IsNullOrEmpty())
            {
                // An empty request still yields one segment, flagged both start and end, with no
                // message and both counters 0.
                Segments.Add(new PacketSegmentIcs4(Segments.IsNullOrEmpty(), request.Count == 0, false, 0, 0, new List<Byte>()));
            }
            else
            {
                Int32 txCounter = 0;
                // The loop removes bytes from the caller's list, leaving it empty. A 130-byte
                // request gives segments of 61, 61 and 8 bytes with transmit counters 0, 1 and 2,
                // Start on the first and End on the last.
                while (request.Count > 0)
                {
                    Int32 size = Math.Min(request.Count, MaxSegmentMessageLength);
                    List<Byte> message = request.GetRange(0, size);
                    request.RemoveRange(0, size);
                    Segments.Add(new PacketSegmentIcs4(Segments.IsNullOrEmpty(), request.Count == 0, false, txCounter, 0, message));
                    // The counter wraps after 3, matching the two header bits it occupies.
                    txCounter = txCounter < 3 ? txCounter + 1 : 0;
                }
            }

            RequestComplete = false;
            ResponseComplete = false;
            ResponseAcknowledged = false;

            Response = new List<PacketSegmentIcs4>();

            ActionSuccess = success;
            ActionFailure = failure;
        }

        public List<TlvEntry> ResponseTlvEntries(out bool invalid)
        {
            invalid = false;
            List<Byte> bytes = new List<Byte>();
            // Messages are joined in list order, so Response must hold the segments in the order
            // they were received; invalid is set by the entry parser.
            foreach (var segmen in Response)
            {
                bytes.AddRange(segmen.Message);
            }
            return TlvEntry.ConstructEntries(bytes, ref invalid);
        }
    }
}
