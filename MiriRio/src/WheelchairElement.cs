using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MiriRio
{
    /// <summary>
    /// Class that describes a parameter entry.
    /// </summary>
    [ClassName("UintAttElement")]
    public class UintAttElement
    {
        #region Properties
        /// <summary>
        /// Label of the parameter.
        /// </summary>
        [XmlAttribute]
        public string Label { get; set; }
        /// <summary>
        /// View rights.
        /// </summary>
        [XmlAttribute]
        public byte View { get; set; }
        /// <summary>
        /// Edit rights.
        /// </summary>
        [XmlAttribute]
        public byte Edit { get; set; }
        /// <summary>
        /// Value to write.
        /// </summary>
        [XmlText]
        public uint Value { get; set; }
        #endregion
        #region Constructor
        /// <summary>
        /// Constructor for xml read.
        /// </summary>
        public UintAttElement()
        {
            // Defaults used when the XML omits an attribute or the text. View and Edit rights
            // start at 5.
            Label = string.Empty;
            View = 5;
            Edit = 5;
            Value = 0;
        }
        #endregion
    }

    /// <summary>
    /// Class that describes a parameter entry.
    /// </summary>
    [ClassName("WheelchairElement")]
    public class WheelchairElement
    {
        #region Properties

        /// <summary>
        /// Label of the parameter.
        /// </summary>
        [XmlAttribute]
        public string Label { get; set; }
        /// <summary>
        /// View rights.
        /// </summary>
        [XmlAttribute]
        public byte View { get; set; }
        /// <summary>
        /// Edit rights.
        /// </summary>
        [XmlAttribute]
        public byte Edit { get; set; }
        /// <summary>
        /// Serial number of the master module the file was last programmed into (0: none).
        /// </summary>
        [XmlElement]
        public uint Serial { get; set; }
        /// <summary>
        /// Master information.
        /// </summary>
        [XmlElement]
        public WheelchairMasterElement Master { get; set; }
        /// <summary>
        /// Node information.
        /// </summary>
        [XmlElement("Node")]
        public List<WheelchairNodeElement> Nodes { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor for xml read.
        /// </summary>
        public WheelchairElement()
        {
            Label = string.Empty;
            View = 0x05;
            Edit = 0x05;
            Serial = 0;

            // The Master and the Node list are created up front, so a file without a Master or any
            // Node elements still reads with non-null members.
            Master = new WheelchairMasterElement();
            Nodes = new List<WheelchairNodeElement>();
        }

        #endregion
    }

    /// <summary>
    /// Class that describes a wheelchair.
    /// </summary>
    [ClassName("WheelchairMasterElement")]
    public class WheelchairMasterElement
    {
        #region Properties
        /// <summary>
        /// Label of the parameter.
        /// </summary>
        [XmlAttribute]
        public string Label { get; set; }
        /// <summary>
        /// View rights.
        /// </summary>
        [XmlAttribute]
        public byte View { get; set; }
        /// <summary>
        /// Edit rights.
        /// </summary>
        [XmlAttribute]
        public byte Edit { get; set; }
        /// <summary>
        /// Type of node.
        /// </summary>
        [XmlElement]
        public ushort NodeTypeId { get; set; }
        /// <summary>
        /// Item number.
        /// </summary>
        [XmlElement]
        public uint ItemNr { get; set; }
        /// <summary>
        /// Firmware version.
        /// </summary>
        [XmlElement]
        public ushort Firmware { get; set; }
        /// <summary>
        /// Firmware file location.
        /// </summary>
        [XmlElement]
        public string FirmwareFile { get; set; }
        /// <summary>
        /// Seat plugin architecture.
        /// </summary>
        [XmlElement]
        public ushort SeatPlugin { get; set; }
        /// <summary>
        /// Seat plugin type.
        /// </summary>
        [XmlElement]
        public ushort SeatPluginType { get; set; }
        /// <summary>
        /// Seat plugin file location and name.
        /// </summary>
        [XmlElement]
        public string SeatPluginFile { get; set; }
        /// <summary>
        /// Hardware revision of the master module the file was last programmed into (0: none).
        /// </summary>
        [XmlElement]
        public ushort HardwareRevision { get; set; }
        #endregion
        #region Constructor
        /// <summary>
        /// Constructor for xml read.
        /// </summary>
        public WheelchairMasterElement()
        {
            Label = string.Empty;
            View = 0x05;
            Edit = 0x05;

            NodeTypeId = 0;
            ItemNr = 0;
            Firmware = 0;
            FirmwareFile = string.Empty;

            SeatPlugin = 0;
            SeatPluginType = 0;
            SeatPluginFile = string.Empty;
            HardwareRevision = 0;
        }
        #endregion
    }

    /// <summary>
    /// Sturcture for node definitions. Calibration data.
    /// </summary>
    [ClassName("WheelchairNodeCalibrationElement")]
    public class WheelchairNodeCalibrationElement
    {
        #region Properties

        /// <summary>
        /// Calibration current reading "in". STM 12bit raw value
        /// </summary>
        [XmlElement]
        public uint CurrentIn { get; set; }
        /// <summary>
        /// Calibration current reading "out". mA
        /// </summary>
        [XmlElement]
        public uint CurrentOut { get; set; }
        /// <summary>
        /// Calibration type.
        /// </summary>
        [XmlElement]
        public ushort Type { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor for xml read.
        /// </summary>
        public WheelchairNodeCalibrationElement()
        {
            CurrentIn = 0;
            CurrentOut = 0;
            Type = 0;
        }

        #endregion
    }

    /// <summary>
    /// Class that describes a node in the wheelchair.
    /// </summary>
    [ClassName("WheelchairNodeElement")]
    public class WheelchairNodeElement
    {
        #region Properties

        /// <summary>
        /// Label of the parameter.
        /// </summary>
        [XmlAttribute]
        public string Label { get; set; }
        /// <summary>
        /// View rights.
        /// </summary>
        [XmlAttribute]
        public byte View { get; set; }
        /// <summary>
        /// Edit rights.
        /// </summary>
        [XmlAttribute]
        public byte Edit { get; set; }
        /// <summary>
        /// Index for the node. Bitmask, can appear on more than 1 node.
        /// </summary>
        [XmlElement]
        public uint NodeIndex { get; set; }
        /// <summary>
        /// Primary function.
        /// </summary>
        [XmlElement]
        public ushort FunctionId { get; set; }
        /// <summary>
        /// Secundary function.
        /// </summary>
        [XmlElement]
        public ushort FunctionType { get; set; }
        /// <summary>
        /// Type of node.
        /// </summary>
        [XmlElement]
        public ushort NodeType { get; set; }
        /// <summary>
        /// Item number.
        /// </summary>
        [XmlElement]
        public uint ItemNr { get; set; }
        /// <summary>
        /// Minimum required firmware.
        /// </summary>
        [XmlElement]
        public ushort MinFirmware { get; set; }
        /// <summary>
        /// Maximum required firmware.
        /// </summary>
        [XmlElement]
        public ushort MaxFirmware { get; set; }
        /// <summary>
        /// Updated firmware file.
        /// </summary>
        [XmlElement]
        public string FirmwareFile { get; set; }

        /// <summary>
        /// Calibration data.
        /// </summary>
        [XmlElement]
        public WheelchairNodeCalibrationElement Calibration { get; set; }
        /// <summary>
        /// General data.
        /// </summary>
        [XmlElement]
        public WheelchairNodeGeneralElement General { get; set; }
        /// <summary>
        /// Specific data.
        /// </summary>
        [XmlElement]
        public WheelchairNodeSpecificElement Specific { get; set; }
        /// <summary>
        /// Parameters.
        /// </summary>
        [XmlArrayItem("Parameter")]
        public List<ParameterElement> Parameters { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor for xml read.
        /// </summary>
        public WheelchairNodeElement()
        {
            Label = string.Empty;
            View = 0x05;
            Edit = 0x05;

            // NodeIndex is a bitmask, so 0 selects no node. Several nodes can share bits.
            NodeIndex = 0;
            FunctionId = 0;
            FunctionType = 0;
            NodeType = 0;
            ItemNr = 0;
            MinFirmware = 0;
            MaxFirmware = 0;
            FirmwareFile = string.Empty;

            // The sub-elements are never null after XML read, even when the file leaves them out.
            Calibration = new WheelchairNodeCalibrationElement();
            General = new WheelchairNodeGeneralElement();
            Specific = new WheelchairNodeSpecificElement();

            // Serialized as a wrapping Parameters element with one Parameter child per entry,
            // unlike Node, which is written without a wrapper.
            Parameters = new List<ParameterElement>();
        }

        #endregion
    }

    /// <summary>
    /// Sturcture for node definitions. Common data.
    /// </summary>
    [ClassName("WheelchairNodeGeneralElement")]
    public class WheelchairNodeGeneralElement
    {
        #region Properties
        /// <summary>
        /// Bitmask of the error data.
        /// </summary>
        [XmlElement]
        public uint ErrorsMask { get; set; }
        /// <summary>
        /// Idle current. mA.
        /// </summary>
        [XmlElement]
        public uint IdleCurrent { get; set; }
        #endregion
        #region Constructor
        /// <summary>
        /// Constructor for xml read.
        /// </summary>
        public WheelchairNodeGeneralElement()
        {
            ErrorsMask = 0;
            IdleCurrent = 0;
        }
        #endregion
    }

    /// <summary>
    /// Sturcture for node definitions. Specific data.
    /// </summary>
    [ClassName("WheelchairNodeSpecificElement")]
    public class WheelchairNodeSpecificElement
    {
        #region Properties
        /// <summary>
        /// Default current limit. Short-Current-Limit. 5000-16000 mA
        /// </summary>
        [XmlElement]
        public int Default { get; set; }
        /// <summary>
        /// Minimum current limit. Soft-Current-Limit. 3000-19999 mA.
        /// </summary>
        [XmlElement]
        public int Min { get; set; }
        /// <summary>
        /// Maximum current limit. Long-Current-Limit. 3001-20000 mA
        /// </summary>
        [XmlElement]
        public int Max { get; set; }
        /// <summary>
        /// Conversion rate.
        /// </summary>
        [XmlElement]
        public ushort SpeedIn { get; set; }
        /// <summary>
        /// Conversion rate.
        /// </summary>
        [XmlElement]
        public ushort SpeedOut { get; set; }
        #endregion
        #region Constructor
        /// <summary>
        /// Constructor for xml read.
        /// </summary>
        public WheelchairNodeSpecificElement()
        {
            // All three limits start at 0, below the documented mA ranges. A file that omits them
            // keeps these out-of-range values, and nothing here checks Min not above Max.
            Default = 0;
            Min = 0;
            Max = 0;
            SpeedIn = 0;
            SpeedOut = 0;
        }
        #endregion
    }
}
