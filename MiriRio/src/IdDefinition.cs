using System.Collections.Generic;
using System.Xml.Serialization;

namespace MiriRio
{
    /// <summary>
    /// Definition of one ICS4 parameter id: its name, type and the template of its values (one
    /// for a scalar, one per element for an array, rows times columns for a matrix).
    /// </summary>
    [ClassName("IdDefinition")]
    public class IdDefinition
    {
        #region Properties

        /// <summary>
        /// Parameter id on the bus.
        /// </summary>
        [XmlAttribute]
        public uint Id { get; set; }

        /// <summary>
        /// Name of the setting, the id a configuration file's setting element carries.
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Label { get; set; }

        [XmlAttribute]
        public string Unit { get; set; }

        [XmlAttribute]
        public RnetFtdiHandler.ParameterTypes Type { get; set; }

        [XmlAttribute]
        public uint Rows { get; set; }

        [XmlAttribute]
        public uint Columns { get; set; }

        /// <summary>
        /// Lowest user level (highest number) allowed to edit or see the setting.
        /// </summary>
        [XmlAttribute]
        public uint Edit { get; set; }

        [XmlAttribute]
        public uint View { get; set; }

        /// <summary>
        /// A live value is measured by the chair, not stored as a setting.
        /// </summary>
        [XmlAttribute]
        public bool Live { get; set; }

        [XmlAttribute]
        public bool ReadOnly { get; set; }

        [XmlElement("Value")]
        public List<IdValueDefinition> Values { get; set; }

        #endregion

        public IdDefinition()
        {
            Name = string.Empty;
            Label = string.Empty;
            Unit = string.Empty;
            Edit = 5;
            View = 5;
            Values = new List<IdValueDefinition>();
        }

        public override string ToString()
        {
            return string.Format("{0}: {1}", Id.ToHexString(true, 2), Name);
        }
    }

    /// <summary>
    /// One value of an id definition: its default, the labels shown for it and its links to other
    /// settings.
    /// </summary>
    [ClassName("IdValueDefinition")]
    public class IdValueDefinition
    {
        [XmlAttribute]
        public string Label { get; set; }

        /// <summary>
        /// Column header, for the first row of a matrix.
        /// </summary>
        [XmlAttribute]
        public string Column { get; set; }

        /// <summary>
        /// The default value.
        /// </summary>
        [XmlAttribute]
        public int Value { get; set; }

        [XmlAttribute]
        public uint Edit { get; set; }

        [XmlAttribute]
        public uint View { get; set; }

        [XmlAttribute]
        public bool ReadOnly { get; set; }

        [XmlElement("Bitmask")]
        public List<SettingBitmask> Bitmasks { get; set; }

        [XmlElement("Link")]
        public List<SettingLink> Links { get; set; }

        public IdValueDefinition()
        {
            Label = string.Empty;
            Column = string.Empty;
            Edit = 5;
            View = 5;
            Bitmasks = new List<SettingBitmask>();
            Links = new List<SettingLink>();
        }
    }
}
