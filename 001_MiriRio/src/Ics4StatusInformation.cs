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
        /// item.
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
                                SwitchboxStatus.Add(new Ics4SwitchboxStatusInformation { Id = values[0].CreateUnsignedIntValue(), Buttons = values[1].CreateUnsignedIntValue() });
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
    /// One switchbox: its node id and the bits of the pressed buttons.
    /// </summary>
    [ClassName("Ics4SwitchboxStatusInformation")]
    public class Ics4SwitchboxStatusInformation
    {
        public uint Id { get; set; }
        public uint Buttons { get; set; }
    }
    #endregion
}
