using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace MiriRio
{
    /// <summary>
    /// Ack codes that can be sent from the master.
    /// </summary>
    public enum AckType
    {
        /// <summary>
        /// The message was successful.
        /// </summary>
        [Description("The message was successful")]
        Ok,
        /// <summary>
        /// The data was out of range.
        /// </summary>
        [Description("The data was out of range")]
        DataOutOfRange,
        /// <summary>
        /// The index is out of range.
        /// </summary>
        [Description("The index is out of range")]
        IndexOutOfRange,
        /// <summary>
        /// The id is not correct.
        /// </summary>
        [Description("The id is not correct")]
        IncorrectId,
        /// <summary>
        /// No actuator position was detected.
        /// </summary>
        [Description("No actuator position was detected")]
        NoActuatorPosition,
        /// <summary>
        /// The length is not correct.
        /// </summary>
        [Description("The specified length is not correct")]
        IncorrectLength,
        /// <summary>
        /// The writing failed.
        /// </summary>
        [Description("The writing failed")]
        WriteFailed,
        /// <summary>
        /// No response from node.
        /// </summary>
        [Description("No response from node")]
        NoResponseFromNode,
        /// <summary>
        /// Lin bus malfunction.
        /// </summary>
        [Description("Lin bus malfunction")]
        LinBusMalfunction,
        /// <summary>
        /// The node type is undefined.
        /// </summary>
        [Description("The node is undefined. Maybe it has been removed from the system")]
        UndefinedNodeError
    }

    /// <summary>
    /// Possible pages to be accessed.
    /// </summary>
    [Flags]
    public enum ActuatorLayoutPage
    {
        /// <summary>
        /// Each page is a single bit, so pages can be combined with bitwise OR. For example Left |
        /// Memory is 5.
        /// </summary>
        Left = 1 << 0,
        Right = 1 << 1,
        Memory = 1 << 2,
        MemorySave = 1 << 3
    }

    /// <summary>
    /// Determines the actuator layout style.
    /// </summary>
    public enum ActuatorLayoutType
    {
        /// <summary>
        /// Without explicit values the members are numbered from zero in declaration order, so
        /// reordering them changes any stored or transmitted number.
        /// </summary>
        None,
        Axis,
        AxitToggle
    }

    /// <summary>
    /// Cmd Codes that the boot loader understands.
    /// </summary>
    public enum BootloaderCommands
    {
        /// <summary>
        /// Boot loader acknowledge code.
        /// </summary>
        Ack = 0x79,
        /// <summary>
        /// Bootloader negative acknowledge.
        /// </summary>
        Nack = 0x1f,
        /// <summary>
        /// Gets the version and the allowed commands supported by the current version of the bootloader.
        /// </summary>
        Get = 0x00,
        /// <summary>
        /// Gets the bootloader version and the Read Protection status of the Flash memory.
        /// </summary>
        GetVersionAndReadProtectionStatus = 0x01,
        /// <summary>
        /// Gets the chip ID.
        /// </summary>
        GetId = 0x02,
        /// <summary>
        /// Read up to 256 bytes of memory starting from an address specified by the application.
        /// </summary>
        ReadMemory = 0x11,
        /// <summary>
        /// Jumps to user application code located in the internal Flash memory or in SRAM.
        /// </summary>
        Go = 0x21,
        /// <summary>
        /// Writes up to 256 bytes to the RAM or Flash memory starting from an address specified by the application.
        /// </summary>
        WriteMemory = 0x31,
        /// <summary>
        /// Erases from one to all the Flash memory pages.
        /// </summary>
        Erase = 0x43,
        /// <summary>
        /// Erases from one to all the Flash memory pages, this command has 2 bytes for each page for better performance.
        /// </summary>
        ExtendedErase = 0x44,
        /// <summary>
        /// Write protects some sector.
        /// </summary>
        WriteProtect = 0x63,
        /// <summary>
        /// Write unprotects all.
        /// </summary>
        WriteUnprotect = 0x73,
        /// <summary>
        /// Enables read protection.
        /// </summary>
        ReadoutProtect = 0x82,
        /// <summary>
        /// Disables read protection.
        /// </summary>
        ReadoutUnprotect = 0x92
    }

    /// <summary>
    /// These 16-bit codes are sent in place of a page list for ExtendedErase. That is why they sit
    /// at the top of the ushort range, away from real page numbers.
    /// </summary>
    public enum BootloaderExtendedEraseModes
    {
        /// <summary>
        /// This special code is followed by two check bytes
        /// </summary>
        GlobalMassErase = 0xFFFF,
        /// <summary>
        /// This and the next code each erase one flash bank, so they only apply where
        /// FlashBankModes is Dual.
        /// </summary>
        GlobalBank1Erase = 0xFFFE,
        GlobalBank2Erase = 0xFFFD
    }
    
    /// <summary>
    /// Bit flags that are combined and sent as one byte by WriteCalibrateType. The highest bit is 1
    /// &lt;&lt; 7, so all of them fit in a byte. For example Hall | VerifyStroke is 0x81.
    /// </summary>
    [Flags]
    public enum CalibrationTypes
    {
        /// <summary>
        /// None is zero, so testing it with HasFlag is always true. Compare the whole value against
        /// None instead.
        /// </summary>
        None                                    = 0,
        Hall                                    = 1 << 0,
        StrokeByWheelchairBuilder               = 1 << 1,
        StrokeByActuator                        = 1 << 2,
        HasHallSensor                           = 1 << 3,
        MinimumPositionIsCalibrationPoint       = 1 << 4,
        MaximumPositionIsCalibrationPoint       = 1 << 5,
        MeasuredLengthAtCalibrationIsCalibrationPoint = 1 << 6,
        VerifyStroke                            = 1 << 7,
    }

    /// <summary>
    /// Type of connection that should be made.
    /// </summary>
    public enum ConnectionType
    {
        /// <summary>
        /// Will throw indecision exception.
        /// </summary>
        Undefined,
        /// <summary>
        /// Undefined is zero and so is the default for an unset field. The connection kinds start
        /// at 1.
        /// </summary>
        Ics3,
        Ics4,
        RnetDongle
    }

    /// <summary>
    /// Member names are lower-case two-letter culture codes, so a name can be passed as a culture
    /// name string. Renaming a member changes the culture it selects.
    /// </summary>
    public enum Cultures
    {
        /// <summary>
        /// Order fixes the numeric values, with en as zero and the default.
        /// </summary>
        en,
        sv,
        nl,
        fr,
        de,
    }

    /// <summary>
    /// The delegates are nested in a static class, so they are referred to as Delegates.Generic and
    /// Delegates.Empty. The Generic overloads differ only in arity, from one to nine parameters.
    /// </summary>
    [ClassName("Delegates")]
    public static class Delegates
    {
        /// <summary>
        /// Takes no parameters and returns nothing.
        /// </summary>
        public delegate void Empty();
        /// <summary>
        /// Each Generic form returns void. A result has to come back through a parameter or a
        /// captured variable.
        /// </summary>
        public delegate void Generic<T>(T parameter);
        public delegate void Generic<T1, T2>(T1 parameter1, T2 parameter2);
        public delegate void Generic<T1, T2, T3>(T1 parameter1, T2 parameter2, T3 parameter3);
        public delegate void Generic<T1, T2, T3, T4>(T1 parameter1, T2 parameter2, T3 parameter3, T4 parameter4);
        public delegate void Generic<T1, T2, T3, T4, T5>(T1 parameter1, T2 parameter2, T3 parameter3, T4 parameter4, T5 parameter5);
        public delegate void Generic<T1, T2, T3, T4, T5, T6>(T1 parameter1, T2 parameter2, T3 parameter3, T4 parameter4, T5 parameter5, T6 parameter6);
        public delegate void Generic<T1, T2, T3, T4, T5, T6, T7>(T1 parameter1, T2 parameter2, T3 parameter3, T4 parameter4, T5 parameter5, T6 parameter6, T7 parameter7);
        public delegate void Generic<T1, T2, T3, T4, T5, T6, T7, T8>(T1 parameter1, T2 parameter2, T3 parameter3, T4 parameter4, T5 parameter5, T6 parameter6, T7 parameter7, T8 parameter8);
        public delegate void Generic<T1, T2, T3, T4, T5, T6, T7, T8, T9>(T1 parameter1, T2 parameter2, T3 parameter3, T4 parameter4, T5 parameter5, T6 parameter6, T7 parameter7, T8 parameter8, T9 parameter9);
    }

    /// <summary>
    /// Contains information about endian types.
    /// </summary>
    public enum Endian
    {
        /// <summary>
        /// The values are explicit, so BigEndian is the default when a field is left unset.
        /// </summary>
        BigEndian = 0,
        LittleEndian = 1
    }

    /// <summary>
    /// Contains information about the exit codes.
    /// </summary>
    public enum ExitCodes
    {
        /// <summary>
        /// The process returned a positive expectancy but returned an exit code not defined.
        /// </summary>
        [Description("Update failure - unknown error")]
        FailureUnknown = 0000,
        /// <summary>
        /// The process could not be started.
        /// </summary>
        [Description("Update failure - could not start program")]
        ProcessCouldNotBeStarted = 0001,
        /// <summary>
        /// The arguments are invalid.
        /// </summary>
        [Description("Update failure - invalid arguments for console application")]
        InvalidArguments = 0002,
        /// <summary>
        /// The IWheelchairBuilder must be at least version 4.58.1.
        /// </summary>
        [Description("Update failure - invalid {wb} version")]
        IncorrectWheelchairBuilderInstallation = 0003,
        /// <summary>
        /// The file specified could not be found.
        /// </summary>
        [Description("Update failure - file not found")]
        CouldNotFindFile = 0004,
        /// <summary>
        /// The ICS definition file is not valid.
        /// </summary>
        [Description("Update failure - invalid ICS file")]
        InvalidIcsDefFile = 0005,
        /// <summary>
        /// Could not set the settings downloaded.
        /// </summary>
        [Description("Update failure - could not set settings downloaded")]
        CouldNotSetSettingsDownloaded = 0006,
        /// <summary>
        /// Could not clear the system id on the master.
        /// </summary>
        [Description("Update failure - could not clear system id")]
        CouldNotClearSystemId = 0007,
        /// <summary>
        /// Could not verify the system against the ICS file.
        /// </summary>
        [Description("Update failure - could not verify system")]
        CouldNotVerifySystem = 0008,
        /// <summary>
        /// Could not update the system.
        /// </summary>
        [Description("Update failure - could not update system")]
        CouldNotUpdateSystem = 0009,
        /// <summary>
        /// The ICS definition file could not be read from the master.
        /// </summary>
        [Description("Update failure - could not read ICS file from system")]
        CouldNotReadSettings = 0010,
        /// <summary>
        /// Could not write the ICS file to the master.
        /// </summary>
        [Description("Update failure - could not write new ICS file to system")]
        CouldNotWriteSettings = 0011,
        /// <summary>
        /// Could not write the subfile to the master.
        /// </summary>
        [Description("Update failure - could not write subfile to system {0}")]
        CouldNotWriteSubFile = 0012,
        /// <summary>
        /// The subfile is not compatible with the system.
        /// </summary>
        [Description("Update failure - subfile is not compatible with system")]
        SubFileNotCompatible = 0013,
        /// <summary>
        /// Could not save ICS file.
        /// </summary>
        [Description("Update failure - could not save ICS file")]
        CouldNotSaveConfigFile = 0014,
        /// <summary>
        /// AllUpToDate and the codes after it report outcomes rather than failures, even though
        /// they share the numbering with the failures above.
        /// </summary>
        [Description("All is up to date")]
        AllUpToDate = 0015,
        /// <summary>
        /// Success that still needs a calibration step, kept separate from AllUpToDate so callers
        /// can prompt for it.
        /// </summary>
        [Description("All is up to date but calibration required")]
        AllUpToDateButCalibrationRequired = 0016,
        /// <summary>
        /// Partial update. It is reported as an outcome, not as one of the failure codes.
        /// </summary>
        [Description("Not all is up to date")]
        NotAllUpToDate = 0017,
        /// <summary>
        /// The process was killed.
        /// </summary>
        [Description("Process killed")]
        ProcessKilled = 0018,
        /// <summary>
        /// The process timed out.
        /// </summary>
        [Description("Process timed out")]
        Timeout = 0019,
        /// <summary>
        /// The exit codes WheelchairBuilder itself ends with (a definition file run, see its
        /// DefFile_ButtonClick), numbered on from the update process's codes above. Its success is
        /// ProgramDownLoaded, and a timed-out run is the process's Timeout.
        /// </summary>
        Ok = ProgramDownLoaded,
        ProgramDownLoaded = 0021,
        InvalidDefFile = 0022,
        FilesToHandleMissing = 0023,
        NotUnlockedForConfiguration = 0024,
        NoResponseOnChallenge = 0025,
        NoResponseOnChallengeReset = 0026,
        ModelTypeNotOk = 0027,
        QuestionnaireNotOk = 0028,
        CouldNotReadSettingsFromIcs = 0029,
        CouldNotWriteSettingsDownLoaded = 0030,
        SubFileFailed = 0031,
        VerifyWheelchairFailed = 0032,
        Failed_wheelchair_verification = 0033,
        UpdateWheelchairFailed = 0034,
        Failed_wheelchair_update = 0035,
        NotAllNodeStatusesOk = 0036,
        /// <summary>
        /// Highest code in use. A new code should take the next free number rather than reuse one,
        /// because the numbers are exit codes.
        /// </summary>
        NotAllNodeStatusesOkCalibrationRequired = 0037,
        WheelchairBuilderTimedOut = Timeout,
    }

    /// <summary>
    /// Contains information about file types.
    /// </summary>
    [ClassName("Extensions")]
    public static class Extensions
    {
        /// <summary>
        /// Every entry includes the leading dot, so comparisons should use the full extension as
        /// returned by Path.GetExtension.
        /// </summary>
        public const string Bin = ".bin";               // Binary file
        public const string Cab = ".cab";               // Microsoft Cabinet file
        public const string Hex = ".hex";               // Intel/Motorola hex text file
        public const string Plt = ".plt";               // Plt text file
        public const string Tlv = ".tlv";               // Tag-length-valuefile

        /// <summary>
        /// Used for both XML and JSON serialised data.
        /// </summary>
        public const string Xml = ".xml";
        public const string Json = ".json";

        /// <summary>
        /// Only the extension is defined here. How the file is encrypted is handled elsewhere.
        /// </summary>
        public const string Dev = ".dev";               // Encrypted config file

        /// <summary>
        /// ICS3 and ICS4 use different extensions for each file kind, so the generation of a file
        /// can be told from its name.
        /// </summary>
        public const string Ics3Cfg = ".icscfg";        // Ics3 config file
        public const string Ics4Cfg = ".ics4cfg";       // Ics4 config file
        public const string Ics3Sub = ".icssub";        // Ics3 subfile
        public const string Ics4Sub = ".ics4sub";       // Ics4 subfile
        public const string Ics3Def = ".icsdef";        // Ics3 definition file
        public const string Ics4Def = ".ics4def";       // Ics4 definition file

        /// <summary>
        /// Rnss holds settings and Rnsi describes them. The two are separate files.
        /// </summary>
        public const string Rnss = ".rnss";             // Rnet settings file
        public const string Rnsi = ".rnsi";             // Rnet settings file info

        /// <summary>
        /// Zip and Oct are both zip-compressed but are told apart by extension.
        /// </summary>
        public const string Zip = ".zip";               // Zip-compressed database file

        /// <summary>
        /// Log and Txt are both plain text.
        /// </summary>
        public const string Log = ".log";               // Log file
        public const string Txt = ".txt";               // Text file

        /// <summary>
        /// Prg and Rnet are programming images.
        /// </summary>
        public const string Prg = ".prg";               // Prg file. Used when programming.
        public const string Rnet = ".r-net";            // R-net file. Used when programming.
        /// <summary>
        /// Po uses the gettext catalogue extension.
        /// </summary>
        public const string Po = ".po";                 // Po file to be able to code the rest of the program.

        /// <summary>
        /// Xls is the older binary workbook. Xlsx is the Open XML format that
        /// DocumentFormat.OpenXml reads.
        /// </summary>
        public const string Xls = ".xls";               // Microsoft Excel 97 workbook file
        public const string Xlsx = ".xlsx";             // Microsoft Excel 2007 workbook file.

        /// <summary>
        /// Png is the only image extension listed here.
        /// </summary>
        public const string Png = ".png";               // Png image file.

        /// <summary>
        /// Lic is the license file.
        /// </summary>
        public const string Lic = ".lic";               // License file.

        /// <summary>
        /// Oct is a zip-compressed file with no fixed content type.
        /// </summary>
        public const string Oct = ".oct";              // Zip-compressed generic file.
    }

    /// <summary>
    /// Unknown is zero, so an unset field means the bank layout has not been determined yet.
    /// </summary>
    public enum FlashBankModes
    {
        /// <summary>
        /// Treat Unknown as not yet read rather than as Single.
        /// </summary>
        Unknown,
        /// <summary>
        /// Single means one flash bank, and only Bank1 applies.
        /// </summary>
        Single,
        /// <summary>
        /// Dual means two banks, and both bank erase modes become meaningful.
        /// </summary>
        Dual
    }

    /// <summary>
    /// These are zero-based bank numbers, so Bank1 is 0 and can be used directly as an index.
    /// </summary>
    public enum FlashBanks
    {
        Bank1 = 0,
        Bank2 = 1
    }

    /// <summary>
    /// All ftdi product ids for the Lorvatix Tool.
    /// </summary>
    public enum FtdiProductIds : ushort
    {
        /// <summary>
        /// Will cause FtdiDriver exception.
        /// </summary>
        Undefined = 0,
        /// <summary>
        /// Default stock product id.
        /// </summary>
        Default = 0x6001,
        /// <summary>
        /// Infrared USB Interface.
        /// </summary>
        InfraredUsbInterface = 0xA1A0,
        /// <summary>
        /// Chaircomm USB Interface.
        /// </summary>
        ChaircommUsbInterface = 0xA1A1,
        /// <summary>
        /// Avr Isp USB Interface.
        /// </summary>
        AvrIspUsbInterface = 0xA1A2,
        /// <summary>
        /// Mini joystick USB Interface.
        /// </summary>
        MiniJoystickUsbInterface = 0xA1A3,
        /// <summary>
        /// ICS USB Interface.
        /// </summary>
        IcsUsbInterface = 0xA1A4,
        /// <summary>
        /// PXA Updater.
        /// </summary>
        PxaUpdater = 0xA1A5,
        /// <summary>
        /// AVR Updater.
        /// </summary>
        AtmelUpdater = 0xA1A6,
        /// <summary>
        /// The accelerometer.
        /// </summary>
        Accelerometer = 0xA1A7,
        /// <summary>
        /// The Zwave USB Interaface.
        /// </summary>
        ZwaveUsbInterface = 0xA1A8,
        /// <summary>
        /// Rnet Updater (Input70).
        /// </summary>
        RnetUpdater = 0xA0F8,
        /// <summary>
        /// 6-Channel USB interface.
        /// </summary>
        SixChannelOutputUsbInterface = 0xA0F9,
        /// <summary>
        /// Omni Programmer V2.
        /// </summary>
        OmniProgrammer = 0xA0FA,
        /// <summary>
        /// 6-Channel Input Usb Interface.
        /// </summary>
        SixChannelInputUsbInterface = 0xA0FB,
        /// <summary>
        /// Ics 4 Master Module.
        /// </summary>
        Ics4MasterModule = 0xA0FC,
        /// <summary>
        /// Mov Diagnostic Tool Programmer.
        /// </summary>
        MdtProgrammer = 0xA0FD,
        /// <summary>
        /// Acceleration Impact Module.
        /// </summary>
        AimInterface = 0xA0FE,
        /// <summary>
        /// Universal Remote Interface Box 2.
        /// </summary>
        Urib2Interface = 0xA0FF,
        /// <summary>
        /// Ics 4 Led Light.
        /// </summary>
        IcsLedLightInterface = 0xA1A9
    }

    /// <summary>
    /// All ftdi vendor ids for the Lorvatix Tool.
    /// </summary>
    public enum FtdiVendorIds : ushort
    {
        /// <summary>
        /// Will cause FtdiDriver exception.
        /// </summary>
        Undefined = 0,
        /// <summary>
        /// Default stock vendor id.
        /// </summary>
        Default = 0x0403,     // 0x0403 corresponds to FTDI_VENDOR_ID
        /// <summary>
        /// The correct vendor id.
        /// </summary>
        Lorvatix = 0x20C7
    }

    /// <summary>
    /// The hardware versions that exist.
    /// </summary>
    public enum HardwareVersions
    {
        /// <summary>
        /// Version of the hardware is unknown/undefined.
        /// </summary>
        Unknown,
        /// <summary>
        /// Version1 to Version4 follow Unknown, so each enum value equals its version number. For
        /// example Version3 is 3.
        /// </summary>
        Version1,
        Version2,
        Version3,
        Version4
    }

    /// <summary>
    /// All calls report back through callbacks instead of return values, so the result arrives when
    /// the callback runs, not when the method returns.
    /// </summary>
    public interface IRnetHandler
    {
        /// <summary>
        /// Writes setting as int. ID is defined in RnetSystemFile. Setting settings with this method will result in changes made the the RnetSystemFile.
        /// </summary>
        /// <param name="settingId">ID of setting.</param>
        /// <param name="val">Value that should be written.</param>
        /// <param name="x">X-Position of node.</param>
        /// <param name="y">Y-Position of node.</param>
        /// <param name="success">On success do action.</param>
        /// <param name="failure">On failure do action.</param>
        void WriteSettingInt(SettingId settingId, ushort val, byte x, byte y, System.Action success, System.Action failure);
        /// <summary>
        /// Reads setting as int. ID is defined in RnetSystemFile.
        /// </summary>
        /// <param name="settingId">ID of setting.</param>
        /// <param name="x">X-Position of node.</param>
        /// <param name="y">Y-Position of node.</param>
        /// <param name="success">On success do action.</param>
        /// <param name="failure">On failure do action.</param>
        void ReadSettingInt(SettingId settingId, byte x, byte y, System.Action<ushort> success, System.Action failure);
        /// <summary>
        /// Reads Live value from Master.
        /// </summary>
        /// <param name="settingId">ID of setting.</param>
        /// <param name="x">X-Position of node.</param>
        /// <param name="y">Y-Position of node.</param>
        /// <param name="success">On success do action.</param>
        /// <param name="failure">On failure do action.</param>
        void ReadLiveValue(SettingId settingId, byte x, byte y, System.Action<ushort> success, System.Action failure);
        /// <summary>
        /// Reads the serial number for a wheelchair. It is stored in the master, which should be a Curve or Rnet Joystick.
        /// </summary>
        /// <param name="success">On success do action.</param>
        /// <param name="failure">On failure do action.</param>
        void ReadWheelchairSerialNumber(Action<string> success, Action failure);

        /// <summary>
        /// This overload and WriteStoredConfigFile(string, Action) take one action with no separate
        /// failure callback.
        /// </summary>
        void WriteWheelchairSerialNumber(string serialNumber, Action action);
        /// <summary>
        /// Here the failure callback receives a bool, unlike the plain Action failures used
        /// elsewhere.
        /// </summary>
        void WriteWheelchairSerialNumber(string serialNumber, Action success, Action<bool> failure);
        void ReadStoredConfigFile(Action<string> success, Action failure);
        void WriteStoredConfigFile(string configFile, Action action);
        void WriteStoredConfigFile(string configFile, Action success, Action failure);
        void ReadSeatingType(Action<ushort> success, Action failure);
        void WriteSeatingType(ushort value, Action success, Action failure);
        void ReadChassisType(Action<ushort> success, Action failure);
        void WriteChassisType(ushort value, Action success, Action failure);
        void ReadLatchedDrive(Action<ushort> success, Action failure);
        /// <summary>
        /// readAll selects between reading all of the history and reading part of it.
        /// </summary>
        void ReadHistory(bool readAll, Action<List<string>> success, Action failure);
        void WriteHistory(List<string> history, Action success, Action failure);
        void ReadSettingsDownloaded(Action<ushort> success, Action failure);
        void WriteSettingsDownloaded(ushort value, Action success, Action failure);
        /// <summary>
        /// Node info, required flag and error mask are addressed by an int id rather than a
        /// SystemId.
        /// </summary>
        void ReadNodeInfo(int id, Action<ushort> success, Action failure);
        void WriteNodeInfo(int id, ushort value, Action success, Action failure);
        void ReadNodeRequired(int id, Action<ushort> success, Action failure);
        void WriteNodeRequired(int id, ushort value, Action success, Action failure);
        void ReadNodeErrorMask(int id, Action<ushort> success, Action failure);

        /// <summary>
        /// Writes a parameters to a node in the wheelchair system.
        /// The master handles the message as if it was sent from the Dongle, using the MessageType NumberOfUmt.
        /// If the node is connected through Lin, the message is sent using CalibRemoteAccess.
        /// </summary>
        /// <param name="sid">System id for the desired node.</param>
        /// <param name="nr">The parameter number.</param>
        /// <param name="data">The parameter data to be written, in Big-Endian</param>
        /// <param name="success">Action to be called on success</param>
        /// <param name="failure">Action to be called on failure</param>
        void WriteParameter(SystemId sid, byte nr, byte[] data, Action success, Action failure);
        /// <summary>
        /// The fixed-width write variants take the value as a number of the given size.
        /// WriteParameter takes raw big-endian bytes instead.
        /// </summary>
        void WriteParameter2Bytes(SystemId sid, byte nr, ushort val, Action success, Action failure);
        void WriteParameter3Bytes(SystemId sid, byte nr, uint val, Action success, Action failure);
        /// <summary>
        /// Read variants return either raw bytes or a decoded number. The number is unsigned.
        /// </summary>
        void ReadParameterByte(SystemId sid, byte nr, Action<byte> success, Action failure);
        void ReadParameter2BytesAsByteArray(SystemId sid, byte nr, Action<byte[]> success, Action failure);
        void ReadParameter2BytesAsInt(SystemId sid, byte nr, Action<ushort> success, Action failure);
        void ReadParameter3BytesAsByteArray(SystemId sid, byte nr, Action<byte[]> success, Action failure);
        /// <summary>
        /// Reads the 24-bit int data and converts it into a uint value. Anyway an uint has 32 bits why the first byte should be set to zero.
        /// The method is called ReadParameter3Bytes because that is how many bytes the message is.
        /// </summary>
        /// <param name="sid">System id of the node to read from.</param>
        /// <param name="nr">Parameter id to read</param>
        /// <param name="success">Action to call on success</param>
        /// <param name="failure">Action to call on failure</param>
        void ReadParameter3BytesAsInt(SystemId sid, byte nr, Action<uint> success, Action failure);

        /// <summary>
        /// Reads a parameter from the node specified by nr.
        /// </summary>
        /// <param name="sid">The system id of the node to read from</param>
        /// <param name="nr">Parameter id to read from the node</param>
        /// <param name="length">Number of bytes in the message expected</param>
        /// <param name="success">Action to call on success</param>
        /// <param name="failure">Action to call on failure</param>
        void ReadParameter(SystemId sid, byte nr, byte length, Action<byte[]> success, Action failure);
        /// <summary>
        /// The version is delivered as a double.
        /// </summary>
        void ReadUribVersion(byte parameterId, Action<double> success, Action failure);

        /// <summary>
        /// Reads the serial number from the node connected.
        /// </summary>
        /// <param name="success">On success do action.</param>
        /// <param name="failure">On failure do action.</param>
        void ReadSerialNumber(Action<uint> success, Action failure);
        /// <summary>
        /// Overloads without a sid act on the directly connected node. Those with a sid address a
        /// node by its system id.
        /// </summary>
        void ReadSerialNumber(int sid, Action<uint> success, Action failure);
        void WriteSerialNumber(uint serial, Action success, Action failure);
        /// <summary>
        /// This overload takes one completion action for both outcomes.
        /// </summary>
        void WriteSerialNumber(uint serial, Action actionDone);
        void WriteSerialNumber(int sid, uint serial, Action success, Action failure);
        /// <summary>
        /// Writes the master's serial number; the failure callback tells whether the dongle was
        /// missing, as WriteWheelchairSerialNumber's does.
        /// </summary>
        void WriteMasterSerialNumber(long serial, Action success, Action<bool> failure);
        /// <summary>
        /// Writes the serial number of the node at system id sid.
        /// </summary>
        void WriteNodeSerialNumber(int sid, long serial, Action success, Action failure);
        /// <summary>
        /// Clears the system id of the nodes of one node type, so that a node whose address is
        /// lost answers again (node rescue). actionDone runs on success and failure alike.
        /// </summary>
        void ResetNodeAddress(byte nodeTypeId, Action actionDone);
        /// <summary>
        /// Writes the settings-downloaded flag from its two parts: bit 0 master downloaded, bit 1
        /// nodes downloaded. actionDone runs on success and failure alike.
        /// </summary>
        void WriteMasterDownloaded(bool masterDownloaded, bool nodesDownloaded, Action actionDone);
        /// <summary>
        /// Firmware, model and UI revisions are each 16-bit values.
        /// </summary>
        void ReadFirmwareRevision(Action<ushort> success, Action failure);
        void ReadFirmwareRevision(int sid, Action<ushort> success, Action failure);
        void ReadModelRevision(Action<ushort> success, Action failure);
        void ReadUiRevision(Action<ushort> success, Action failure);
        /// <summary>
        /// Reads the node type on the specified system id.
        /// </summary>
        /// <param name="sid">System id to read from.</param>
        /// <param name="success">On success do action.</param>
        /// <param name="failure">On failure do action.</param>
        void ReadNodeType(int sid, Action<byte> success, Action failure);
        /// <summary>
        /// Reads the global actuator type from the specified system id.
        /// </summary>
        /// <param name="sid">System id to read from.</param>
        /// <param name="success">On success do action.</param>
        /// <param name="failure">On failure do action.</param>
        void ReadActuatorType(int sid, Action<ushort> success, Action failure);
        /// <summary>
        /// The actuator type is written as a 16-bit value, the same width as ReadActuatorType
        /// returns.
        /// </summary>
        void WriteActuatorType(int sid, ushort value, Action success, Action failure);
        /// <summary>
        /// Read the global funciton id from the node. The global function id is the global function id of a specific node.
        /// </summary>
        /// <param name="sid">The id of the node to read from.</param>
        /// <param name="success">The action to call on success. Contains the global function id.</param>
        /// <param name="failure">The action to call on failure</param>
        void ReadFunctionId(int sid, Action<byte> success, Action failure);
        /// <summary>
        /// The function id is one byte, matching ReadFunctionId.
        /// </summary>
        void WriteFunctionId(int sid, byte value, Action success, Action failure);

        /// <summary>
        /// headerLength is passed alongside the node.
        /// </summary>
        void WriteParameterListEntry(Node node, int headerLength, Action success, Action failure);
        /// <summary>
        /// Entries are keyed by function, function type and actuator type ids. The value is up to
        /// 32 bits, with an explicit length byte.
        /// </summary>
        void WriteParameterListEntry(byte functionId, byte functionTypeId, byte actuatorTypeId, byte parameterId, byte length, uint parameterValue, Action success, Action failure);
        /// <summary>
        /// Reads the entry keyed by the same three ids that the write uses.
        /// </summary>
        void ReadParameterListEntry(byte functionId, byte functionTypeId, byte actuatorTypeId, Action<Node> success, Action failure);
        /// <summary>
        /// This and the next overload clear the parameter list. The first takes a single completion
        /// action.
        /// </summary>
        void ClearParameterList(Action action);
        void ClearParameterList(Action success, Action failure);
        /// <summary>
        /// When verifyConnection is true, the connection is checked as the port opens.
        /// </summary>
        void OpenPort(string serialPortName, bool verifyConnection);
        /// <summary>
        /// The callbacks are optional. When waitForRunning is true, completion waits for the master
        /// to run again.
        /// </summary>
        void ResetMaster(bool waitForRunning = true, Action success = null, Action failure = null);
        /// <summary>
        /// Hard reset variant. Here the callbacks are required.
        /// </summary>
        void ResetMasterHard(bool waitForRunning, Action success, Action failure);
        /// <summary>
        /// Clear the system id on the master. As a side effect the ics file should be cleared as well, and the wheelchair will not drive after this.
        /// </summary>
        /// <param name="success">On success do action.</param>
        /// <param name="failure">On failure do action.</param>
        void ClearSystemId(Action<byte[]> success, Action failure);
        /// <summary>
        /// Turns configuration mode on or off. The Action&lt;bool&gt; overload reports a bool on
        /// success.
        /// </summary>
        void WriteConfigurationMode(bool active, Action action);
        void WriteConfigurationMode(bool active, Action<bool> success, Action failure);

        /// <summary>
        /// Write the icon to the master. This can be used to display custom icons for specified axis.
        /// </summary>
        /// <param name="axis">Axis number, between 1-6.</param>
        /// <param name="iconType">Type of icon (0 normal, 1 toggle)</param>
        /// <param name="icon">Icon to use. The image must be copied by the user to the storage at the master</param>
        /// <param name="success">On success do action.</param>
        /// <param name="failure">On failure do action.</param>
        void WriteJsmIcon(byte axis, byte iconType, int icon, Action success, Action failure);

        /// <summary>
        /// Updates the chain update check if done writing.
        /// </summary>
        /// <param name="success">On success do action.</param>
        /// <param name="failure">On failure do action.</param>
        void UpdateUiChecksum(Action success, Action failure);

        /// <summary>
        /// Reads bootloader. Requires that the node does implement the message ProgramMaster.
        /// Adds three bytes to the lenght to return the msb and lsb, and the last byte is the bootCounter.
        /// </summary>
        /// <param name="success">On success do action.</param>
        /// <param name="failure">On failure dio action.</param>
        void ReadBootloader(Action<byte[]> success, Action failure);

        /// <summary>
        /// nr selects what to drive and data is the command value. Both are ints even though the
        /// bus fields may be narrower.
        /// </summary>
        void DriveNode(SystemId sid, int nr, int data, Action success, Action failure);

        /// <summary>
        /// Write the calibration type for the actuator with the system id specified.
        /// </summary>
        /// <param name="sid">The id of the actuator to write to</param>
        /// <param name="type">The calibration type. See CalibrationType</param>
        /// <param name="success">Called on success</param>
        /// <param name="failure">Called on failure</param>
        void WriteCalibrateType(SystemId sid, byte type, Action success, Action failure);

        /// <summary>
        /// Read the position of a node with the specified system id.
        /// </summary>
        /// <param name="sid">System id to read from.</param>
        /// <param name="success">Action to run on success.</param>
        /// <param name="failure">Action to run on failure.</param>
        void ReadPosition(SystemId sid, Action<short, short> success, Action failure);

        /// <summary>
        /// Keyed by a short node id. Each entry pairs two short values, matching the position and
        /// error pair in ReadPosition.
        /// </summary>
        void ReadPositionAndErrorsFromActuators(Action<Dictionary<short, KeyValuePair<short, short>>> success, Action failure);

        /// <summary>
        /// Progress of ProgramMaster and ProgramNode: (progress, total), a total of 0 leaving the
        /// total as it is.
        /// </summary>
        event Delegates.Generic<int, int> ProgramProgressEvent;
        /// <summary>
        /// Takes a file path and flashes it to the master.
        /// </summary>
        void ProgramMaster(string file, Action success, Action failure);
        /// <summary>
        /// The node type id is passed so the image can be matched to the node.
        /// </summary>
        void ProgramNode(string file, SystemId sid, uint nodeTypeId, Action success, Action failure);
    }

    /// <summary>
    /// Codes fall into separate numeric blocks: 0 to 22, 257 to 263, 8209 to 8221, 12033 to 12043,
    /// 12161 to 12167, and 12256. A new code belongs in its block.
    /// </summary>
    public enum Ics4Errors
    {
        ///<summary> No error at all </summary>
        NONE = 0,
        ///<summary> Software watchdog timeout occured </summary>
        SOFTWARE_WATCHDOG_TIMEOUT = 1,
        ///<summary> System watch dog or a task was executed slow or the system was in overload </summary>
        APPLICATION_SLOW = 2,
        ///<summary> Saving incoming R-net stages failed, incoming messages was lost </summary>
        ERB_OVERFLOW = 3,
        ///<summary> Inbound Stage managemer was empty when expected </summary>
        ERB_UNDERFLOW = 4,
        ///<summary> Saving a stage fondation block failed </summary>
        TMQ_OVERFLOW = 5,
        ///<summary> A stage fondation block requested to transmit when empty </summary>
        TMQ_UNDERFLOW = 6,
        ///<summary> Two concecutive interrupts occured with no ms tick inbetween. </summary>
        HARDWARE_MONITOR_TEST_FAILED = 7,
        ///<summary> Unissued stage end was due at System Start. Wrong LIN package order. </summary>
        SCID_UNEXPECTED = 8,
        ///<summary> Invlid profile mode detected </summary>
        PROFILE_MODE_FAULT = 9,
        ///<summary> We could not connect to the actuator </summary>
        DIME_FAILURE = 10,
        ///<summary> The stage management is in an isolated state, due to some error. Please look after other errors </summary>
        ISOLATED = 11,
        ///<summary> When coming out of open loop no wake source was found </summary>
        WRONG_WAKE_SOURCE = 12,
        ///<summary> Under stage management a tick was late (due to fondation communication). R-net stages with more the 3 ms between the last fondation stage have to be requested by the master. </summary>
        STAGE_MANAGEMENT_BAD_SYNC = 13,
        ///<summary> To many errors communicating with the LIN so the communication will be shut down by the LIN. </summary>
        CAN_BUS_IS_OFF = 14,
        ///<summary> You have defined a too big R-net object to read/write. Objects smaller than 6 bytes works fine. The limitation comes from that the system load is not prepared to buffer bigger objects. </summary>
        PROGRAMMING_OBJECT_ERROR = 15,
        ///<summary> The routine watching that R-net control messages are received within so and so good time is not active. This will just occur if no reset code has jumped to "run_system", that is a code of it's own if no suite main is loaded. </summary>
        RNET_WATCHDOG_DISARMED = 16,
        ///<summary> A CAN ISR occured but no flags where active. </summary>
        CAN_UNKNOWN_INTERRUPT = 17,
        ///<summary> The outgoing serial communication buffer was full when about to write a record to it. The length of the record is just one element, hence not dependent on the (to a limited extent) variable length of the serial record. </summary>
        SERIAL_BUFFER_FULL = 18,
        ///<summary> The repository file searched for by a INITIALIZE SLOT or READ REPOSITORY via R-net did not have the right format. The error is handled so and so that the error frame with stage suite id is generated just after the file with the failure was written to the filesystem. </summary>
        REPOSITORY_FILE_FORMAT = 19,
        ///<summary> The above error but the file was not found at all, generated from the same point as above. </summary>
        REPOSITORY_FILE_MISSING = 20,
        ///<summary> Ran out of filesystem on mass storage or battery voltage too low to write to mass storage. </summary>
        REPOSITORY_SUPPORT_FAULT = 21,
        ///<summary> Ran out of saving space for stages generated at R-net stage managing level, fondation duties with higher priority or a execution path where only little system load is acceptable. </summary>
        RNET_STAGE_OVERFLOW = 22,

        ///<summary> Serial communication receive buffer overflow </summary>
        CORE_SERIAL_RX_OVERFLOW = 257,
        ///<summary> Serial communication stream transmit buffer overflow </summary>
        CORE_STREAM_TX_OVERFLOW = 258,
        ///<summary> Failuire to write to non-volatile storage or unexpected checksum</summary>
        CORE_NONVOL_FAILURE = 259,
        ///<summary> Timeout while waiting for serial communicaton buffer to be empty </summary>
        CORE_SERIAL_FLUSH_TIMEOUT = 260,
        ///<summary> Software watchdog was not reset within specified time, external codes may be in forever loops </summary>
        CORE_SOFTWARE_WATCHDOG_TIMEOUT = 261,
        ///<summary> Software watchdog failure was detected too soon after start, lack of field strength to driver units maybe? Or a core task took excessive amount of time after start.  </summary>
        CORE_SOFTWARE_WATCHDOG_TOO_QUICK = 262,
        ///<summary> Rnet master module has passed an internal software assertion check</summary>
        CORE_STORED_ASSERTION_FAILURE = 263,

        ///<summary> Master program with attached model plugin exhibits a runtime fault </summary>
        MODEL_OR_UI_FAULT = 8209,
        ///<summary> A Sealite node in idle mode reports an overcurrent condition </summary>
        OVERCURRENT_IN_IDLE_MODE = 8210,
        ///<summary> Internal SPI communication with Power Stage failed </summary>
        INTERNAL_SPICOMMUNICATION = 8211,
        ///<summary> Could not slot STD code in to flash </summary>
        WRITE_TO_INTERNAL_FLASH = 8212,
        ///<summary> Internal processing code failed to update node paramaters </summary>
        UPDATE_NODE_PARAMETERS = 8213,
        ///<summary> Sounding of Horn tone actuated by model code </summary>
        HORN_ACTIVATED = 8214,
        ///<summary> A software reset was called by model code </summary> 
        RESET_REQUEST = 8215,
        ///<summary> Stand-alone R-net actuator requested or unused module talking to master </summary>
        UNUSED_ACTUATOR_OR_MODULE = 8221,

        ///<summary> Seating node was expected in a R-net position </summary>
        SEAT_NODE_MISSING = 12033,
        ///<summary> Failed to read or process parameter area held in Memory Pair </summary>
        SEAT_SEATCONTROL_PARAMETER_LOAD_FAILURE = 12034,
        ///<summary> Failed to read or process model progmam parameters </summary>
        SEAT_MODEL_PARAMETER_LOAD_FAILURE = 12035,
        ///<summary> The Seating model plug-in loaded is not the correct version for the Seating version </summary>
        SEAT_MODEL_PLUGIN_VERSION_MISMATCH = 12036,
        ///<summary> The CRC32 check of model plug-in failed </summary>
        SEAT_MODEL_PLUGIN_CRC_FAILURE = 12037,
        ///<summary> Missing model plug-in </summary>
        SEAT_NO_MODEL_PLUGIN = 12038,
        ///<summary> Parameters for Seating model do not meet the restrictions placed upon them</summary>
        SEAT_PARAMETER_VALIDATION_FAILURE = 12039,
        ///<summary> The Seating model plug-in was unsuccessful with its internal initialisation function</summary>
        SEAT_MODEL_PLUGIN_INIT_FAILURE = 12040,
        ///<summary> Failed to read or process app parameters </summary>
        SEAT_APP_PARAMETER_LOAD_FAILURE = 12041,
        ///<summary> Node timings in parameter definition are invalid </summary>
        SEAT_LIN_MASTER_DEFINITION_INVALID = 12042,
        ///<summary> Internal error in LIN communications with Seating nodes </summary>
        SEAT_LIN_FAIL = 12043,

        ///<summary> UART receive buffer overflow </summary>
        HAL_UART_RX_OVERFLOW = 12161,
        ///<summary> Slow hardware timer parity error </summary>
        HAL_RNET_TIMER_SLOW = 12162,
        ///<summary> Fast hardware timer parity error</summary>
        HAL_RNET_TIMER_FAST = 12163,
        ///<summary> FLASH not ready or incorrect ID </summary>
        HAL_SPI_FLASH_SFDP_ERROR = 12164,
        ///<summary> Internal FLASH write operation did not complete </summary>
        HAL_SPI_FLASH_WRT_ERROR = 12165,
        ///<summary> Check of FLASH not busy failed after resume </summary>
        HAL_SPI_SLASH_SUSPEND_LOST = 12166,
        ///<summary> Could not find a suspended slot in FLASH </summary>
        HAL_SPI_FLASH_SUSPEND_FAIL = 12167,

        ///<summary> A model function has produced an error code </summary>
        MODEL_XX = 12256
    }

    /// <summary>
    /// Defines artikel numbers for pcb's and assemblies in database.
    /// </summary>
    public enum ItemNumbers
    {
        /// <summary>
        /// Artikel number for the Copilot 2.0 PCB.
        /// </summary>
        PcbCopilot2 = 330183,
        /// <summary>
        /// Artikel number for the Copilot 2.0 mechanical parts.
        /// </summary>
        AssemblyCopilot2 = 330468,
        /// <summary>
        /// Artikel number for the mdt400r pcb.
        /// </summary>
        PcbMdt400R = 614156,
        /// <summary>
        /// Artikel number for the mdt420r pcb.
        /// </summary>
        PcbMdt420R = 614157,
        /// <summary>
        /// Artikel number for the mdt400r mechanical parts.
        /// </summary>
        AssemblyMdt400R = 614407,
        /// <summary>
        /// Artikel number for the mdt420r mechanical parts.
        /// </summary>
        AssemblyMdt420R = 614408,
        /// <summary>
        /// Artikel number for the URIB2 pcb.
        /// </summary>
        PcbUrib2 = 333265,
        /// <summary>
        /// Artikel number for the AIM pcb.
        /// </summary>
        PcbAim = 333266,
        /// <summary>
        /// Artikel number for the AIM mechanical parts.
        /// </summary>
        AssemblyAim = 333773,
        /// <summary>
        /// Artikel number for the Front LED Light pcb.
        /// </summary>
        PcbFrontLedLight = 334935,
        /// <summary>
        /// Artikel number for the Rear LED Light pcb.
        /// </summary>
        PcbRearLedLight = 334960,
        /// <summary>
        /// Artikel number for the Rear LED Light eMark pcb.
        /// </summary>
        PcbRearLedEMark = 338294,
        /// <summary>
        /// Artikel number for the Front LED Light mechanical parts.
        /// </summary>
        AssemblyFrontLedLight = 335092,
        /// <summary>
        /// Artikel number for the new Front LED Light mechanical parts.
        /// </summary>
        AssemblyFrontLedLightVer2 = 338297,
        /// <summary>
        /// Artikel number for the Front LED Light eMark mechanical parts.
        /// </summary>
        AssemblyFrontLedLightEMark = 337534,
        /// <summary>
        /// Artikel number for the eMarked Rear LED Light mechanical parts.
        /// </summary>
        AssemblyEMarkedRearLedLight = 335110,
        /// <summary>
        /// Artikel number for the Luggage Box mechanical parts.
        /// </summary>
        AssemblyLuggageBox = 336732,
        /// <summary>
        /// Artikel number for the Rear LED Light mechanical parts.
        /// </summary>
        AssemblyRearLedLight = 338290,
        /// <summary>
        /// Item numbers here are given without summaries. The values are database article numbers
        /// and are not in sequence.
        /// </summary>
        PcbIcsLedLight = 332620,
        /// <summary>
        /// The assembly number differs from the matching PCB number.
        /// </summary>
        AssemblyIcsLedLight = 335367
    }

    /// <summary>
    /// Thats the LED states that the led can have.
    /// </summary>
    public enum LedStates
    {
        /// <summary>
        /// The order sets the numeric values from LedOff as zero up to LedYellowBlinkInverted as
        /// 13, so a value sent to the device depends on position.
        /// </summary>
        LedOff,
        LedRedBlink,
        LedRed,
        LedYellow,
        LedYellowBlink,
        LedGreenBlink,
        /// <summary>
        /// LedNotUsed takes a slot in the middle, so every value after it is shifted by one.
        /// </summary>
        LedNotUsed,
        LedGreen,
        LedRedGreen,
        LedGreenYellow,
        LedYellowRed,
        /// <summary>
        /// Each inverted blink is a separate state from its plain blink.
        /// </summary>
        LedRedBlinkInverted,
        LedGreenBlinkInverted,
        LedYellowBlinkInverted
    }

    /// <summary>
    /// Types of logs avaiable.
    /// </summary>
    public enum LogTypes
    {
        /// <summary>
        /// Only tx and Ack rx.
        /// </summary>
        Command,
        /// <summary>
        /// Tx and Rx.
        /// </summary>
        Test,
        /// <summary>
        /// Includes R-net messages.
        /// </summary>
        Rnet,
        /// <summary>
        /// LinStatus logs the LIN status.
        /// </summary>
        LinStatus,
        /// <summary>
        /// Logs custom information.
        /// </summary>
        Custom
    }

    /// <summary>
    /// The values are explicit, so Flash is zero and the default.
    /// </summary>
    public enum MemoryType
    {
        /// <summary>
        /// Flash stays zero when a field is left unset.
        /// </summary>
        Flash = 0,
        Ram = 1,
        OptionArea = 2,
        SystemMemory = 3
    }

    /// <summary>
    /// Instead of using spaghetti codes now all messages have a unique id.
    /// </summary>
    public enum MessageType
    {
        /// <summary>
        /// Error.
        /// </summary>
        Error,
        /// <summary>
        /// Changing or getting setting from dll.
        /// </summary>
        GeneralDataObject,
        /// <summary>
        /// Sent from webapp, reads the setting.
        /// </summary>
        RnetReadSetting,
        /// <summary>
        /// Sent from webapp, writes the setting.
        /// </summary>
        RnetWriteSetting,
        /// <summary>
        /// Model file data.
        /// </summary>
        ModelFileData,
        /// <summary>
        /// Model file data end.
        /// </summary>
        ModelFileDataEnd,
        /// <summary>
        /// Read a live value from a Lorvatix joystick.
        /// </summary>
        RnetReadLiveValue,
        /// <summary>
        /// Read a parameter from any Rnet node.
        /// </summary>
        RnetReadParameter,
        /// <summary>
        /// Write a parameter to a Rnet node.
        /// </summary>
        RnetWriteParameter,
        /// <summary>
        /// Read revision of Rnet node.
        /// </summary>
        RnetReadRevision,
        /// <summary>
        /// NumberOfUmt is the last member, so its value equals the count of the types before it.
        /// That is 10 while ten members precede it.
        /// </summary>
        NumberOfUmt
    }

    /// <summary>
    /// Represents an ODI object.
    /// </summary>
    public enum Odi : uint
    {
        /// <summary>
        /// Objects are grouped by range: 0x40 to 0x50 for config, 0x80 for slots, 0xC0 for
        /// identity, 0x100 for EEPROM and 0x200 for the event log.
        /// </summary>
        ConfigData = 0x0040,
        /// <summary>
        /// InputModuleFocus sits in the config range next to ConfigData.
        /// </summary>
        InputModuleFocus = 0x0050,

        /// <summary>
        /// The slot objects are 0x80 to 0x8F with gaps. The numbers are protocol values, not a
        /// sequence.
        /// </summary>
        GetRepository = 0x0080,
        /// <summary>
        /// GetFileSlot and GetBufferSlot come next in the slot group.
        /// </summary>
        GetFileSlot = 0x0081,
        /// <summary>
        /// The buffer slot is separate from the file slot.
        /// </summary>
        GetBufferSlot = 0x0082,
        /// <summary>
        /// The write, location and size objects follow.
        /// </summary>
        SlotWrite = 0x0084,
        /// <summary>
        /// SlotLocation is the location object.
        /// </summary>
        SlotLocation = 0x0085,
        /// <summary>
        /// SlotSize is the size object.
        /// </summary>
        SlotSize = 0x0086,
        /// <summary>
        /// 0x87 is skipped before SlotFileType.
        /// </summary>
        SlotFileType = 0x0088,
        /// <summary>
        /// SlotFileVersion follows the file type.
        /// </summary>
        SlotFileVersion = 0x0089,
        /// <summary>
        /// 0x8A is skipped before SlotCheck.
        /// </summary>
        SlotCheck = 0x008B,
        /// <summary>
        /// SlotData carries the slot contents.
        /// </summary>
        SlotData = 0x008C,
        /// <summary>
        /// SlotVerify is the last member of the slot group.
        /// </summary>
        SlotVerify = 0x008F,

        /// <summary>
        /// The identity group starts at 0xC0.
        /// </summary>
        ProductFamily = 0x00C0,
        /// <summary>
        /// OrganisationNr follows ProductFamily.
        /// </summary>
        OrganisationNr = 0x00C1,
        /// <summary>
        /// ModuleType is in the identity group.
        /// </summary>
        ModuleType = 0x00C2,
        /// <summary>
        /// HardwareVersion and SoftwareVersion are adjacent.
        /// </summary>
        HardwareVersion = 0x00C3,
        /// <summary>
        /// SoftwareVersion directly follows HardwareVersion.
        /// </summary>
        SoftwareVersion = 0x00C4,
        /// <summary>
        /// UsingVersion and HasVersion are separate objects.
        /// </summary>
        UsingVersion = 0x00C5,
        /// <summary>
        /// HasVersion follows UsingVersion.
        /// </summary>
        HasVersion = 0x00C6,
        /// <summary>
        /// ProductIdentity precedes the Dime pair.
        /// </summary>
        ProductIdentity = 0x00C7,
        /// <summary>
        /// DimeLow and DimeHigh form a low and high pair.
        /// </summary>
        DimeLow = 0x00C8,
        /// <summary>
        /// DimeHigh is the high half of the pair.
        /// </summary>
        DimeHigh = 0x00C9,

        /// <summary>
        /// The EEPROM group starts at 0x100.
        /// </summary>
        EepromLocation = 0x0100,
        /// <summary>
        /// Eeprom follows the location object.
        /// </summary>
        Eeprom = 0x0101,
        /// <summary>
        /// The byte, word and long-word objects differ only in access width.
        /// </summary>
        EepromByte = 0x0102,
        /// <summary>
        /// EepromWord is the word-width object.
        /// </summary>
        EepromWord = 0x0103,
        /// <summary>
        /// EepromLongWord is the long-word-width object.
        /// </summary>
        EepromLongWord = 0x0104,

        /// <summary>
        /// The event log group starts at 0x200.
        /// </summary>
        EventLocation = 0x0200,
        /// <summary>
        /// EventLog follows EventLocation.
        /// </summary>
        EventLog = 0x0201,
        /// <summary>
        /// EventLogEntry addresses a single entry.
        /// </summary>
        EventLogEntry = 0x0202,
        /// <summary>
        /// EventLogClear clears the log.
        /// </summary>
        EventLogClear = 0x0203,

        // Channel 1 name Uri B
        UribCanLoader = 0xFF0000,

        // Channel 2 name Ics
        IcsSerial = 0xFF0100,

        // Generic, for all channels
        TraceLevel = 0xFF0110,
        /// <summary>
        /// Values from 0xFF0000 upward need the uint base, because they lie above the range used by
        /// the bus objects.
        /// </summary>
        SelfTest = 0xFF0120,

        // Software bugs
        FenlanexBug = 0xFF0300
    }

    /// <summary>
    /// Contains packet types for messages.
    /// </summary>
    public enum PacketType
    {
        /// <summary>
        /// Packet ids run from 0x01 to 0x24 without gaps. New ids go after PcControl.
        /// </summary>
        NumberOfNodes = 0x01,
        /// <summary>
        /// SystemIdList is the list of system ids.
        /// </summary>
        SystemIdList = 0x02,
        /// <summary>
        /// WheelchairConfig carries the configuration.
        /// </summary>
        WheelchairConfig = 0x03,
        /// <summary>
        /// ParameterValue carries a parameter value.
        /// </summary>
        ParameterValue = 0x04,
        /// <summary>
        /// ProgramMode selects program mode.
        /// </summary>
        ProgramMode = 0x05,
        /// <summary>
        /// Indication is an indication packet.
        /// </summary>
        Indication = 0x06,
        /// <summary>
        /// AssignSystemId assigns an id.
        /// </summary>
        AssignSystemId = 0x07,
        /// <summary>
        /// ScanLinNodes scans the LIN nodes.
        /// </summary>
        ScanLinNodes = 0x08,
        /// <summary>
        /// CalibrateNode starts a calibration.
        /// </summary>
        CalibrateNode = 0x09,
        /// <summary>
        /// ProgramMaster is the id that ReadBootloader depends on.
        /// </summary>
        ProgramMaster = 0x0A,
        /// <summary>
        /// DebugMode selects debug mode.
        /// </summary>
        DebugMode = 0x0B,
        /// <summary>
        /// ActuatorPositions carries the actuator positions.
        /// </summary>
        ActuatorPositions = 0x0C,
        /// <summary>
        /// MemoryDump is a memory dump.
        /// </summary>
        MemoryDump = 0x0D,
        /// <summary>
        /// ReadComment reads a comment.
        /// </summary>
        ReadComment = 0x0E,
        /// <summary>
        /// ReadTestData reads test data.
        /// </summary>
        ReadTestData = 0x0F,
        /// <summary>
        /// ReadSequenceData reads sequence data.
        /// </summary>
        ReadSequenceData = 0x10,
        /// <summary>
        /// VirtualActuatorPositions carries virtual positions.
        /// </summary>
        VirtualActuatorPositions = 0x11,
        /// <summary>
        /// UribMessage carries a Urib message.
        /// </summary>
        UribMessage = 0x12,
        /// <summary>
        /// RnetDisplayInfo carries display info.
        /// </summary>
        RnetDisplayInfo = 0x13,
        /// <summary>
        /// DebugUi is the UI debug packet.
        /// </summary>
        DebugUi = 0x14,
        /// <summary>
        /// ReadTimer reads a timer.
        /// </summary>
        ReadTimer = 0x15,
        /// <summary>
        /// ReadGeneralVariable reads a general variable.
        /// </summary>
        ReadGeneralVariable = 0x16,
        /// <summary>
        /// ReadUiInfo reads UI info.
        /// </summary>
        ReadUiInfo = 0x17,
        /// <summary>
        /// PrintInfo prints info.
        /// </summary>
        PrintInfo = 0x18,
        /// <summary>
        /// SwitchboxIdentify identifies a switchbox.
        /// </summary>
        SwitchboxIdentify = 0x19,
        /// <summary>
        /// WriteParameterListEntry writes one entry.
        /// </summary>
        WriteParameterListEntry = 0x1A,
        /// <summary>
        /// WriteParameterListSingle is the single-write form.
        /// </summary>
        WriteParameterListSingle = 0x1B,
        /// <summary>
        /// ReadPositionAndStatus reads position and status.
        /// </summary>
        ReadPositionAndStatus = 0x1C,
        /// <summary>
        /// DriveNode drives a node.
        /// </summary>
        DriveNode = 0x1D,
        /// <summary>
        /// ClearParameterList clears the list.
        /// </summary>
        ClearParameterList = 0x1E,
        /// <summary>
        /// ReadParameterListEntry reads one entry.
        /// </summary>
        ReadParameterListEntry = 0x1F,
        /// <summary>
        /// ResetMaster resets the master.
        /// </summary>
        ResetMaster = 0x20,
        /// <summary>
        /// WriteAxisIcon writes an axis icon.
        /// </summary>
        WriteAxisIcon = 0x21,
        /// <summary>
        /// UpdateUiChecksum updates the UI checksum.
        /// </summary>
        UpdateUiChecksum = 0x22,
        /// <summary>
        /// ReadAxisIcon reads an axis icon.
        /// </summary>
        ReadAxisIcon = 0x23,
        /// <summary>
        /// PcControl is the last sequential id.
        /// </summary>
        PcControl = 0x24,

        /// <summary>
        /// Ids from 0xFC up are reserved for test, ack and error frames, leaving room above the
        /// command ids.
        /// </summary>
        TestData = 0xFC,
        /// <summary>
        /// AckFrame is the acknowledgement frame.
        /// </summary>
        AckFrame = 0xFD,
        /// <summary>
        /// ErrorFrame is the error frame.
        /// </summary>
        ErrorFrame = 0xFE,
        /// <summary>
        /// LinErrorFrame is 0xFF, the highest value a byte can hold.
        /// </summary>
        LinErrorFrame = 0xFF
    }

    /// <summary>
    /// Parameter numbers are bytes on the bus and are not contiguous, since 0x0d, 0x0e, 0x10 and
    /// 0x12 are skipped.
    /// </summary>
    public enum ParameterId
    {
        /// <summary>
        /// None is zero, so an unset field reads as no parameter.
        /// </summary>
        None = 0x00,
        /// <summary>
        /// SystemId is 0x01.
        /// </summary>
        SystemId = 0x01,
        /// <summary>
        /// SerialNumber is the node serial.
        /// </summary>
        SerialNumber = 0x02,
        /// <summary>
        /// NodeType is the node type.
        /// </summary>
        NodeType = 0x03,
        /// <summary>
        /// FunctionId and GlobalFunctionId are separate parameter numbers.
        /// </summary>
        FunctionId = 0x04,
        /// <summary>
        /// MasterSerialNumber is separate from the node serial.
        /// </summary>
        MasterSerialNumber = 0x05,
        /// <summary>
        /// GlobalActuatorType is the actuator type.
        /// </summary>
        GlobalActuatorType = 0x06,
        /// <summary>
        /// SoftwareVersion is the software version.
        /// </summary>
        SoftwareVersion = 0x07,
        /// <summary>
        /// ChassisType is the chassis type.
        /// </summary>
        ChassisType = 0x08,
        /// <summary>
        /// SeatType is the seat type.
        /// </summary>
        SeatType = 0x09,
        /// <summary>
        /// ModelRevision is the model revision.
        /// </summary>
        ModelRevision = 0x0a,
        /// <summary>
        /// UiRevision is the UI revision.
        /// </summary>
        UiRevision = 0x0b,
        /// <summary>
        /// SensorModel is 0x0c, after which there is a gap.
        /// </summary>
        SensorModel = 0x0c,
        /// <summary>
        /// MaxCurrentIn and MaxCurrentOut are not adjacent.
        /// </summary>
        MaxCurrentIn = 0x0f,
        /// <summary>
        /// MaxCurrentOut is 0x11.
        /// </summary>
        MaxCurrentOut = 0x11,
        /// <summary>
        /// GlobalFunctionId is 0x13, the highest number used.
        /// </summary>
        GlobalFunctionId = 0x13
    }

    /// <summary>
    /// Contains different period types.
    /// </summary>
    public enum PeriodType
    {
        /// <summary>
        /// Day period type.
        /// </summary>
        Days,
        /// <summary>
        /// Week period type.
        /// </summary>
        Weeks,
        /// <summary>
        /// Month period type.
        /// </summary>
        Month,
        /// <summary>
        /// Year period type.
        /// </summary>
        Years
    }
}
