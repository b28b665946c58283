using System.Text.RegularExpressions;

namespace MiriRio
{
    /// <summary>
    /// Class to store information for a configuration file
    /// </summary>
    [ClassName("ConfigurationFileSummary")]
    public class ConfigurationFileSummary
    {
        #region Properties

        /// <summary>
        /// Full path for configuration file
        /// </summary>
        public string Path { get; set; }
        /// <summary>
        /// Version for configuration file
        /// </summary>
        public ushort Version { get; set; }
        /// <summary>
        /// Firmware revision for configuration file
        /// </summary>
        public ushort FirmwareRevision { get; set; }
        /// <summary>
        /// Model revision for configuration file
        /// </summary>
        public ushort ModelRevision { get; set; }
        /// <summary>
        /// UI revision for configuration file
        /// </summary>
        public ushort UiRevision { get; set; }
        /// <summary>
        /// Chassis type for configuration file
        /// </summary>
        public ushort ChassisType { get; set; }
        /// <summary>
        /// Seat type for configuration file
        /// </summary>
        public ushort SeatType { get; set; }
        /// <summary>
        /// Latched drive for configuration file
        /// </summary>
        public ushort LatchedDrive { get; set; }
        /// <summary>
        /// Indicates if configuration file is a backup
        /// </summary>
        public bool Backup { get; set; }
        #endregion

        #region Constructors

        /// <summary>
        /// Configuration file summary constructor
        /// </summary>
        public ConfigurationFileSummary()
        {
            // The parameterless form leaves every revision and type at 0, so it only matches a
            // type whose fields are all 0 as well.
            this.Path = string.Empty;
            this.Version = 0;
            this.FirmwareRevision = 0;
            this.ModelRevision = 0;
            this.UiRevision = 0;
            this.ChassisType = 0;
            this.SeatType = 0;
            this.LatchedDrive = 0;
            this.Backup = false;
        }

        /// <summary>
        /// Configuration file summary constructor
        /// </summary>
        /// <param name="path">Path of configuration file</param>
        /// <param name="type">Wheelchair type</param>
        /// <param name="backup">Backup flag</param>
        public ConfigurationFileSummary(string path, WheelchairType type, bool backup)
        {
            this.Path = path;
            this.Version = 0;
            // A null path throws here from ToLower. The version is taken from the last "v"
            // followed by digits in the lowercased path, so "seat_v3_v12.xml" gives 12. With no
            // such match Version stays 0.
            MatchCollection matches = Regex.Matches(path.ToLower(), @"v(?<version>[0-9]+)");
            if (matches.Count >= 1) { this.Version = matches[(matches.Count - 1)].Groups["version"].Value.ToUshort(0); }
            // All type fields are copied from the wheelchair type at creation, so later changes to
            // that type are not reflected in this summary.
            this.FirmwareRevision = type.FirmwareRevision;
            this.ModelRevision = type.ModelRevision;
            this.UiRevision = type.UiRevision;
            this.ChassisType = type.ChassisType;
            this.SeatType = type.SeatType;
            this.LatchedDrive = type.LatchedDrive;
            this.Backup = backup;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Verify if the type given is compatible with the configuration file
        /// </summary>
        /// <param name="type">Wheelchair type</param>
        /// <returns>True if type is compatible</returns>
        public bool MatchingType(WheelchairType type)
        {
            // Chassis, seat, latched drive, model and UI revision must match exactly. For
            // firmware, a file whose revision is below WheelchairSystem.OldVersion needs an exact
            // match, while a newer file accepts any chair firmware equal or higher: a file at
            // revision 5 fits chairs at 5, 6 or 7 but not at 4.
            if (this.ChassisType == type.ChassisType &&
                this.SeatType == type.SeatType &&
                this.LatchedDrive == type.LatchedDrive &&
                (this.FirmwareRevision < WheelchairSystem.OldVersion ?
                    type.FirmwareRevision == this.FirmwareRevision :
                    type.FirmwareRevision >= this.FirmwareRevision)&&
                this.ModelRevision == type.ModelRevision &&
                this.UiRevision == type.UiRevision)
            { return true; }
            return false;
        }

        public override string ToString()
        {
            // The fields are listed in the order in which MatchingType compares them, with the
            // version and path last.
            return string.Format("Chassis: {0} - Seat: {1} - Latched: {2} - Firmware: {3} - Model: {4} - UI: {5} - Version: {6} - Path: {7}",
                this.ChassisType, this.SeatType, this.LatchedDrive,
                this.FirmwareRevision, this.ModelRevision, this.UiRevision,
                this.Version, this.Path);
        }
        #endregion
    }
}
