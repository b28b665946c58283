using System;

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
        public ushort HardwareRevision { get; set; }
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

        #region Derived values

        /// <summary>
        /// Bits of the system status word: 1 the URIB answers correctly, 2 the system must be
        /// restarted (the reset sequence restarts once more while it is set), 4 the URIB was updated
        /// and must be restarted by hand, 8 the system is a Pilot+ (no URIB; the charging and brake
        /// release inputs are forward signals).
        /// </summary>
        public const ushort SystemStatusUribOk = 0x0001;
        public const ushort SystemStatusNeedRestart = 0x0002;
        public const ushort SystemStatusUribRestartNeeded = 0x0004;
        public const ushort SystemStatusPilotPlus = 0x0008;

        /// <summary>
        /// Bits of the light status word, in the order the status tab shows them.
        /// </summary>
        public const ushort LightStatusLight = 0x0001;
        public const ushort LightStatusRightIndicator = 0x0002;
        public const ushort LightStatusLeftIndicator = 0x0004;

        public bool SystemUribOk { get { return (SystemStatus & SystemStatusUribOk) != 0; } }
        public bool SystemNeedRestart { get { return (SystemStatus & SystemStatusNeedRestart) != 0; } }
        public bool UribRestartNeeded { get { return (SystemStatus & SystemStatusUribRestartNeeded) != 0; } }
        public bool SystemPilotPlus { get { return (SystemStatus & SystemStatusPilotPlus) != 0; } }

        /// <summary>
        /// A Pilot+ has no URIB, so its version is never read and counts as right; otherwise a
        /// version must have been read.
        /// </summary>
        public bool UribVersionOk { get { return SystemPilotPlus || UribVersion > 0; } }

        /// <summary>
        /// The voltage input is read in millivolts; shown in volts with two decimals.
        /// </summary>
        public double ScaledVoltage { get { return Math.Round(UnScaledVoltage / 1000.0, 2); } }

        /// <summary>
        /// The charger sense and brake release inputs are active when not zero.
        /// </summary>
        public bool ChargingOk { get { return Charging != 0; } }
        public bool BrakeReleaseOk { get { return BrakeRelease != 0; } }

        public string InhibitOutText { get { return (InhibitOut != 0 ? TranslationKeys.On : TranslationKeys.Off).Translate(); } }

        public bool LightOn { get { return (LightStatus & LightStatusLight) != 0; } }
        public bool RightIndicatorOn { get { return (LightStatus & LightStatusRightIndicator) != 0; } }
        public bool LeftIndicatorOn { get { return (LightStatus & LightStatusLeftIndicator) != 0; } }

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
            HardwareRevision = 0;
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
