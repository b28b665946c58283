/*
 * Holds one actuator's id, signed position and status bit word as read from a TLV entry. The
 * status is shown two ways: as one pipe-joined string of set bit names, and as one Ics4StatusFlag
 * per bit for a status table. The TLV constructor chains to the default one, so a short or invalid
 * entry leaves every field at zero. NodeType resolves the id against the nodes configured in
 * Ics4StatusInformation.
 */
using System;
using System.Text;

namespace MiriRio
{
    #region Ics4ActuatorStatusInformation
    public class Ics4ActuatorStatusInformation
    {
        public uint Id { get; set; }
        public int Position { get; set; }
        public uint Status { get; set; }
        public string StatusString
        {
            get
            {
                // Tests bits 0 to 15 in ascending order and appends each set bit's name followed
                // by a pipe. Bits above 15 are never reported.
                var status = new StringBuilder();

                if ((Status & 1u) == 1u)
                { status.Append("SensorFailure" + "|"); }
                if ((Status & 2u) == 2u)
                { status.Append("NoLoad" + "|"); }
                if ((Status & 4u) == 4u)
                { status.Append("OverCurrent" + "|"); }
                if ((Status & 8u) == 8u)
                { status.Append("Inhibit" + "|"); }
                if ((Status & 16u) == 16u)
                { status.Append("Stall" + "|"); }
                if ((Status & 32u) == 32u)
                { status.Append("HighSpeed" + "|"); }
                if ((Status & 64u) == 64u)
                { status.Append("OverHeat" + "|"); }
                if ((Status & 128u) == 128u)
                { status.Append("FaultMode" + "|"); }
                if ((Status & 256u) == 256u)
                { status.Append("Unused1" + "|"); }
                if ((Status & 512u) == 512u)
                { status.Append("Unused2" + "|"); }
                if ((Status & 1024u) == 1024u)
                { status.Append("Unused3" + "|"); }
                if ((Status & 2048u) == 2048u)
                { status.Append("Unused4" + "|"); }
                if ((Status & 4096u) == 4096u)
                { status.Append("Unused5" + "|"); }
                if ((Status & 8192u) == 8192u)
                { status.Append("Unused6" + "|"); }
                if ((Status & 16384u) == 16384u)
                { status.Append("Unused7" + "|"); }
                if ((Status & 32768u) == 32768u)
                { status.Append("Unused8" + "|"); }

                // Drops the trailing pipe. For example, Status 20 (bits 2 and 4) gives
                // OverCurrent|Stall, and Status 0 gives an empty string.
                return status.ToString().TrimEnd('|');
            }
        }

        /// <summary>
        /// The actuator's node id and the name of its type, from the node the master has
        /// configured with this id.
        /// </summary>
        public uint NodeId { get { return Id; } }
        /// <summary>
        /// Looked up on every read, so it reflects the configured nodes at that moment, not when
        /// this object was built.
        /// </summary>
        public string NodeType { get { return Ics4StatusInformation.NodeTypeName(Ics4StatusInformation.ConfiguredNode(n => n.Id == Id)); } }

        /// <summary>
        /// The status bits one by one for the live status table. Bits 0 to 4 and 6 are those named
        /// above; the others sit on bits 8 to 12.
        /// </summary>
        public Ics4StatusFlag PotokFault { get { return new Ics4StatusFlag("Potentiometer fault", Status, Ics4StatusFlag.PotokFaultBit); } }
        /// <summary>
        /// Each flag property builds a new Ics4StatusFlag from Status on every get. A flag already
        /// taken is a snapshot and does not change when Status is set later.
        /// </summary>
        public Ics4StatusFlag NoLoad { get { return new Ics4StatusFlag("No load", Status, Ics4StatusFlag.NoLoadBit); } }
        public Ics4StatusFlag OverCurrent { get { return new Ics4StatusFlag("Over current", Status, Ics4StatusFlag.OverCurrentBit); } }
        public Ics4StatusFlag Inhibited { get { return new Ics4StatusFlag("Inhibited", Status, Ics4StatusFlag.InhibitedBit); } }
        public Ics4StatusFlag Stalled { get { return new Ics4StatusFlag("Stalled", Status, Ics4StatusFlag.StalledBit); } }
        public Ics4StatusFlag GearboxOverheat { get { return new Ics4StatusFlag("Gearbox overheat", Status, Ics4StatusFlag.GearboxOverheatBit); } }
        public Ics4StatusFlag Cip { get { return new Ics4StatusFlag("CIP", Status, Ics4StatusFlag.CipBit); } }
        public Ics4StatusFlag RangeOutsideNormal { get { return new Ics4StatusFlag("Range outside normal", Status, Ics4StatusFlag.RangeOutsideNormalBit); } }
        public Ics4StatusFlag InactivityShutdown { get { return new Ics4StatusFlag("Inactivity shutdown", Status, Ics4StatusFlag.InactivityShutdownBit); } }
        public Ics4StatusFlag MblLockError { get { return new Ics4StatusFlag("MBL lock error", Status, Ics4StatusFlag.MblLockErrorBit); } }
        public Ics4StatusFlag MblUnlockError { get { return new Ics4StatusFlag("MBL unlock error", Status, Ics4StatusFlag.MblUnlockErrorBit); } }

        public Ics4ActuatorStatusInformation()
        {
            Id = 0;
            Position = 0;
            Status = 0;
        }

        /// <summary>
        /// Expects the entry's children in the order id, position, status. Any children beyond the
        /// third are ignored.
        /// </summary>
        public Ics4ActuatorStatusInformation(TlvEntry entry)
            : this()
        {
            var invalid = false;
            var entries = entry.Entries(ref invalid);

            // Reads nothing unless the children parsed cleanly and there are at least three, so
            // otherwise the zeros set by this() remain.
            if (!invalid && entries.Count >= 3)
            {
                Id = TlvEntry.CreateUnsignedIntValue(entries[0]);
                Position = TlvEntry.CreateSignedIntValue(entries[1]);
                Status = TlvEntry.CreateUnsignedIntValue(entries[2]);
            }
        }

        public override string ToString()
        {
            return string.Format("Id: {0}, Position: {1}, Status: {2} ({3})", Id, Position, Status.ToHexString(true, 2), StatusString);
        }
    }
    #endregion
}
