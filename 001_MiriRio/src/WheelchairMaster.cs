namespace MiriRio
{
    /// <summary>
    /// What was read from the master of the connected chair. The verification steps fill it one
    /// value at a time; Initialize clears it before a new chair is read.
    /// </summary>
    [ClassName("WheelchairMaster")]
    public class WheelchairMaster
    {
        #region Properties

        /// <summary>
        /// Node type of the master (10 and 14 are extended masters, 14 the TI ARM master).
        /// </summary>
        public uint NodeTypeId { get; set; }
        public bool TiArmNode { get; set; }
        public bool Extended { get; set; }

        public uint SerialNumber { get; set; }
        public string HardwareRevision { get; set; }
        public ulong SoftwareRevision { get; set; }

        public ushort SeatType { get; set; }
        public ushort ChassisType { get; set; }

        public ushort FirmwareRevision { get; set; }
        public ushort ModelRevision { get; set; }
        public ushort UiRevision { get; set; }
        public double UribVersion { get; set; }

        /// <summary>
        /// Whether each revision matches what the configuration file asks for.
        /// </summary>
        public bool FirmwareRevisionOk { get; set; }
        public bool ModelRevisionOk { get; set; }
        public bool UiRevisionOk { get; set; }
        public bool FirmwareUpdateAvailable { get; set; }

        /// <summary>
        /// File names (without revision) of the master's firmware, model and user interface.
        /// </summary>
        public string FirmwareFileName { get; set; }
        public string ModelFileName { get; set; }
        public string UiFileName { get; set; }

        /// <summary>
        /// Raw values of the master's status parameters.
        /// </summary>
        public ushort SystemStatus { get; set; }
        public ushort Current { get; set; }
        public ushort UnScaledVoltage { get; set; }
        public ushort Charging { get; set; }
        public ushort BrakeRelease { get; set; }
        public byte InhibitOut { get; set; }
        public ushort LightStatus { get; set; }

        /// <summary>
        /// What an ICS4 master module reports.
        /// </summary>
        public Ics4StatusInformation StatusInformation { get; set; }
        public Ics4ConfigurationInformation ConfigurationInformation { get; set; }

        #endregion

        public WheelchairMaster()
        {
            Initialize();
        }

        /// <summary>
        /// Sets every value back to nothing read.
        /// </summary>
        public void Initialize()
        {
            NodeTypeId = 0;
            TiArmNode = false;
            Extended = false;
            SerialNumber = 0;
            HardwareRevision = string.Empty;
            SoftwareRevision = 0;
            SeatType = 0;
            ChassisType = 0;
            FirmwareRevision = 0;
            ModelRevision = 0;
            UiRevision = 0;
            UribVersion = 0;
            FirmwareRevisionOk = false;
            ModelRevisionOk = false;
            UiRevisionOk = false;
            FirmwareUpdateAvailable = false;
            FirmwareFileName = string.Empty;
            ModelFileName = string.Empty;
            UiFileName = string.Empty;
            SystemStatus = 0;
            Current = 0;
            UnScaledVoltage = 0;
            Charging = 0;
            BrakeRelease = 0;
            InhibitOut = 0;
            LightStatus = 0;
            StatusInformation = new Ics4StatusInformation();
            ConfigurationInformation = new Ics4ConfigurationInformation();
        }
    }
}
