namespace MiriRio
{
    [ClassName("WheelchairType")]
    public class WheelchairType
    {
        private ushort _FirmwareRevision;
        private ushort _FirmwareRevisionArm;

        public ushort FirmwareRevision
        {
            get
            {
                // Returns the stored revision when there is no master (or none read yet, node
                // type 0) or NodeTypeId is 0. With a master of node type 14, a non-zero arm
                // revision is returned instead. With a master whose node type differs from this
                // one, that master type's default revision is returned.
                if (WheelchairSystem.Master == null || WheelchairSystem.Master.NodeTypeId == 0 || NodeTypeId == 0)
                {
                    return _FirmwareRevision;
                }
                if (WheelchairSystem.Master.NodeTypeId == 14 && _FirmwareRevisionArm != 0)
                {
                    return _FirmwareRevisionArm;
                }
                if (NodeTypeId != WheelchairSystem.Master.NodeTypeId)
                {
                    return (ushort)EnvironmentHandler.GlobalSettings.GetNodeType(WheelchairSystem.Master.NodeTypeId).DefaultFirmwareRevision;
                }
                return _FirmwareRevision;
            }
            set { _FirmwareRevision = value; }
        }
        /// <summary>
        /// Write-only; its value is read only through the FirmwareRevision getter.
        /// </summary>
        public ushort FirmwareRevisionArm
        {
            set { _FirmwareRevisionArm = value; }
        }
        public ushort NodeTypeId {get; set;}
        public ushort ModelRevision { get; set; }
        public ushort UiRevision { get; set; }
        public ushort ChassisType { get; set; }
        public ushort SeatType { get; set; }
        public ushort LatchedDrive {get; set; }
        public string WrittenConfigFile { get; set; }
        /// <summary>
        /// The model revision as text, shown once the master's model has been programmed.
        /// </summary>
        public string VersionString { get { return ModelRevision.ToString(); } }

        /// <summary>
        /// Default constructor
        /// </summary>
        public WheelchairType()
        {
            Initialize();
        }

        /// <summary>
        /// Set all the fields to know values
        /// </summary>
        public void Initialize()
        {
            // NodeTypeId and the arm revision keep their current values.
            FirmwareRevision = 0;
            ModelRevision = 0;
            UiRevision = 0;
            ChassisType = 0;
            SeatType = 0;
            LatchedDrive = 0;
            WrittenConfigFile = string.Empty;
        }

        public void Initialize(WheelchairType type)
        {
            // Copies through the getter, so this can store the arm or master default revision
            // rather than the other's stored one. NodeTypeId and the arm revision are not copied.
            FirmwareRevision = type.FirmwareRevision;
            ModelRevision = type.ModelRevision;
            UiRevision = type.UiRevision;
            ChassisType = type.ChassisType;
            SeatType = type.SeatType;
            LatchedDrive = type.LatchedDrive;
            WrittenConfigFile = type.WrittenConfigFile;
        }

        /// <summary>
        /// Unlike SameType, the firmware revision is not compared. Neither method compares
        /// WrittenConfigFile.
        /// </summary>
        public bool MatchingType(WheelchairType type)
        {
            return ModelRevision == type.ModelRevision && UiRevision == type.UiRevision && ChassisType == type.ChassisType &&
              SeatType == type.SeatType && LatchedDrive == type.LatchedDrive
              ;
        }

        public bool SameType(WheelchairType type)
        {
            return FirmwareRevision == type.FirmwareRevision && ModelRevision == type.ModelRevision && UiRevision == type.UiRevision && 
                ChassisType == type.ChassisType && SeatType == type.SeatType && LatchedDrive == type.LatchedDrive;
        }

        public override string ToString()
        {
            return string.Format("Chassis {0} Seat {1} Latched {2} Firmware {3} Model {4} UI {5} File {6}",
                ChassisType, SeatType, LatchedDrive, FirmwareRevision, ModelRevision, UiRevision, WrittenConfigFile);
        }
    }
}
