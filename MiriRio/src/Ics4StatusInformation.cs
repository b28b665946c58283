using System;
using System.Collections.Generic;
using System.Linq;

namespace MiriRio
{
    #region Ics4StatusInformation
    /// <summary>
    /// The status an ICS4 master module reports (command GetStatusInfo): the dongle state, the
    /// error codes and the status of the seat functions, actuators and switchboxes. Each block is
    /// a composite context specific entry whose tag says which block it is; see the tag constants.
    /// </summary>
    [ClassName("Ics4StatusInformation")]
    public class Ics4StatusInformation
    {
        /// <summary>
        /// Block tags: dongle holds one unsigned int (non-zero: connected); errors holds one
        /// composite per code (code, active); seat, actuator and switchbox hold one composite per
        /// item (switchbox: id, buttons, status).
        /// </summary>
        public const byte DongleTag = 1;
        public const byte ErrorCodesTag = 2;
        public const byte SeatStatusTag = 3;
        public const byte ActuatorStatusTag = 4;
        public const byte SwitchboxStatusTag = 5;

        private static readonly Dictionary<uint, string> _errorTexts = new Dictionary<uint, string>
        {
            { 0x2F07, "Invalid parameters stored" }
        };

        public bool DongleConnected { get; set; }
        public bool IcsDongleConnected { get { return DongleConnected; } }

        /// <summary>
        /// Error code and its state; a value of 0 means the code is not active.
        /// </summary>
        public List<KeyValuePair<uint, uint>> ErrorCodes { get; set; }
        public List<Ics4SeatStatusInformation> SeatStatus { get; set; }
        public List<Ics4ActuatorStatusInformation> ActuatorStatus { get; set; }
        public List<Ics4SwitchboxStatusInformation> SwitchboxStatus { get; set; }

        public Ics4StatusInformation()
        {
            ErrorCodes = new List<KeyValuePair<uint, uint>>();
            SeatStatus = new List<Ics4SeatStatusInformation>();
            ActuatorStatus = new List<Ics4ActuatorStatusInformation>();
            SwitchboxStatus = new List<Ics4SwitchboxStatusInformation>();
        }

        /// <summary>
        /// Blocks with an unknown tag are skipped; a block that cannot be read sets invalid.
        /// </summary>
        public Ics4StatusInformation(List<TlvEntry> entries, ref bool invalid)
            : this()
        {
            try
            {
                foreach (var entry in entries)
                {
                    var items = entry.Entries(ref invalid);
                    switch (entry.Tag)
                    {
                        case DongleTag:
                            DongleConnected = items.Count > 0 && items[0].CreateUnsignedIntValue() != 0;
                            break;
                        case ErrorCodesTag:
                            foreach (var item in items)
                            {
                                var values = item.Entries(ref invalid);
                                ErrorCodes.Add(new KeyValuePair<uint, uint>(values[0].CreateUnsignedIntValue(), values[1].CreateUnsignedIntValue()));
                            }
                            break;
                        case SeatStatusTag:
                            foreach (var item in items)
                                SeatStatus.Add(new Ics4SeatStatusInformation(item, ref invalid));
                            break;
                        case ActuatorStatusTag:
                            ActuatorStatus.AddRange(items.Select(item => new Ics4ActuatorStatusInformation(item)));
                            break;
                        case SwitchboxStatusTag:
                            foreach (var item in items)
                            {
                                var values = item.Entries(ref invalid);
                                SwitchboxStatus.Add(new Ics4SwitchboxStatusInformation { Id = values[0].CreateUnsignedIntValue(), Buttons = values[1].CreateUnsignedIntValue(), Status = values[2].CreateUnsignedIntValue() });
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log("Invalid status information: {0}", ex.Message);
                invalid = true;
            }
        }

        public static string TranslateErrorCode(uint code)
        {
            return _errorTexts.TryGetValue(code, out var text) ? text : "Unknown error";
        }

        /// <summary>
        /// The node the master has configured with this id, from the configuration information
        /// read last; null when there is none.
        /// </summary>
        internal static Ics4NodeConfiguration ConfiguredNode(Func<Ics4NodeConfiguration, bool> match)
        {
            return WheelchairSystem.Master.ConfigurationInformation.NodeConfigurations.FirstOrDefault(match);
        }

        /// <summary>
        /// The name of a configured node's type from the global settings; empty when the node or
        /// its type is unknown.
        /// </summary>
        internal static string NodeTypeName(Ics4NodeConfiguration node)
        {
            var nodeType = node != null ? EnvironmentHandler.GlobalSettings.GetNodeType(node.NodeType) : null;
            return nodeType != null ? nodeType.Name : string.Empty;
        }
    }
    #endregion

    #region Ics4StatusFlag
    /// <summary>
    /// One bit of a status word, shown in the live status tables: its name when set (a fault),
    /// otherwise Ok. The bit numbers are shared by seats and actuators where the names agree; the
    /// actuator bits 0 to 6 are those Ics4ActuatorStatusInformation.StatusString names.
    /// </summary>
    [ClassName("Ics4StatusFlag")]
    public struct Ics4StatusFlag
    {
        public const int PotokFaultBit = 0;
        public const int NoLoadBit = 1;
        public const int OverCurrentBit = 2;
        public const int InhibitedBit = 3;
        public const int StalledBit = 4;
        public const int GearboxOverheatBit = 6;
        public const int CipBit = 8;
        public const int RangeOutsideNormalBit = 9;
        public const int InactivityShutdownBit = 10;
        public const int MblLockErrorBit = 11;
        public const int MblUnlockErrorBit = 12;
        /// <summary>
        /// Seats only.
        /// </summary>
        public const int LockedBit = 5;

        public string Name { get; private set; }
        public bool Error { get; private set; }

        public Ics4StatusFlag(string name, uint status, int bit)
            : this()
        {
            Name = name;
            Error = (status & (1u << bit)) != 0;
        }

        public bool GetError()
        {
            return Error;
        }

        public string Translate()
        {
            return Error ? Translations.Translate(Name) : TranslationKeys.Ok.Translate();
        }

        public static implicit operator string(Ics4StatusFlag flag)
        {
            return flag.Translate();
        }

        public override string ToString()
        {
            return Translate();
        }
    }
    #endregion

    #region Ics4SeatStatusInformation
    /// <summary>
    /// One seat function: id, status flags, position and the speeds with their limits, in that
    /// order in the entry.
    /// </summary>
    [ClassName("Ics4SeatStatusInformation")]
    public class Ics4SeatStatusInformation
    {
        public uint Id { get; set; }
        public uint Status { get; set; }
        public int Position { get; set; }
        public int Speed { get; set; }
        public int SpeedMin { get; set; }
        public int SpeedMinLimiter { get; set; }
        public int SpeedMax { get; set; }
        public int SpeedMaxLimiter { get; set; }

        /// <summary>
        /// The seat function's name from the global settings.
        /// </summary>
        public string IdString { get { return EnvironmentHandler.GlobalSettings.GetFunctionName(Id); } }

        /// <summary>
        /// The node the master has configured for this seat function, and its type.
        /// </summary>
        public uint NodeId { get { var node = Ics4StatusInformation.ConfiguredNode(n => n.FunctionId == Id); return node != null ? node.Id : 0; } }
        public string NodeType { get { return Ics4StatusInformation.NodeTypeName(Ics4StatusInformation.ConfiguredNode(n => n.FunctionId == Id)); } }

        public Ics4StatusFlag PotokFault { get { return new Ics4StatusFlag("Potentiometer fault", Status, Ics4StatusFlag.PotokFaultBit); } }
        public Ics4StatusFlag NoLoad { get { return new Ics4StatusFlag("No load", Status, Ics4StatusFlag.NoLoadBit); } }
        public Ics4StatusFlag OverCurrent { get { return new Ics4StatusFlag("Over current", Status, Ics4StatusFlag.OverCurrentBit); } }
        public Ics4StatusFlag Inhibited { get { return new Ics4StatusFlag("Inhibited", Status, Ics4StatusFlag.InhibitedBit); } }
        public Ics4StatusFlag Stalled { get { return new Ics4StatusFlag("Stalled", Status, Ics4StatusFlag.StalledBit); } }
        public Ics4StatusFlag Locked { get { return new Ics4StatusFlag("Locked", Status, Ics4StatusFlag.LockedBit); } }
        public Ics4StatusFlag RangeOutsideNormal { get { return new Ics4StatusFlag("Range outside normal", Status, Ics4StatusFlag.RangeOutsideNormalBit); } }

        /// <summary>
        /// The set status bits, e.g. "Bit0|Bit3".
        /// </summary>
        public string StatusString
        {
            get { return string.Join("|", Enumerable.Range(0, 32).Where(bit => (Status & (1u << bit)) != 0).Select(bit => "Bit" + bit)); }
        }

        public Ics4SeatStatusInformation(TlvEntry entry, ref bool invalid)
        {
            var values = entry.Entries(ref invalid);
            Id = values[0].CreateUnsignedIntValue();
            Status = values[1].CreateUnsignedIntValue();
            Position = TlvEntry.CreateSignedIntValue(values[2]);
            Speed = TlvEntry.CreateSignedIntValue(values[3]);
            SpeedMin = TlvEntry.CreateSignedIntValue(values[4]);
            SpeedMinLimiter = TlvEntry.CreateSignedIntValue(values[5]);
            SpeedMax = TlvEntry.CreateSignedIntValue(values[6]);
            SpeedMaxLimiter = TlvEntry.CreateSignedIntValue(values[7]);
        }
    }
    #endregion

    #region Ics4SwitchboxStatusInformation
    /// <summary>
    /// One switchbox: its node id, the bits of the pressed buttons and its status bits, in that
    /// order in the entry. Status bits 0 to 7: CIP left, CIP right, joystick X and Y
    /// potentiometers, inhibit relay, contact R, inactive for a long period, battery voltage
    /// outside its normal range; a set bit is a fault.
    /// </summary>
    [ClassName("Ics4SwitchboxStatusInformation")]
    public class Ics4SwitchboxStatusInformation
    {
        public uint Id { get; set; }
        public uint Buttons { get; set; }
        public uint Status { get; set; }

        public uint NodeId { get { return Id; } }
        public string NodeType { get { return Ics4StatusInformation.NodeTypeName(Ics4StatusInformation.ConfiguredNode(n => n.Id == Id)); } }

        public Ics4StatusFlag Cipl { get { return new Ics4StatusFlag("CIP left", Status, 0); } }
        public Ics4StatusFlag Cipr { get { return new Ics4StatusFlag("CIP right", Status, 1); } }
        public Ics4StatusFlag JoyxPotLInside { get { return new Ics4StatusFlag("Joystick X potentiometer", Status, 2); } }
        public Ics4StatusFlag JoyyPotLInside { get { return new Ics4StatusFlag("Joystick Y potentiometer", Status, 3); } }
        public Ics4StatusFlag InhibitRelay { get { return new Ics4StatusFlag("Inhibit relay", Status, 4); } }
        public Ics4StatusFlag ContactRFail { get { return new Ics4StatusFlag("Contact R failure", Status, 5); } }
        public Ics4StatusFlag InactiveForLongPeriod { get { return new Ics4StatusFlag("Inactive for a long period", Status, 6); } }
        public Ics4StatusFlag VbatOutsideNormalRange { get { return new Ics4StatusFlag("Battery voltage outside normal range", Status, 7); } }
    }
    #endregion
}
