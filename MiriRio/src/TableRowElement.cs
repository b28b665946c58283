using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MiriRio
{
    /// <summary>
    /// Table row element.
    /// </summary>
    [ClassName("TableRowElement")]
    public class TableRowElement
    {
        #region Properties

        /// <summary>
        /// Label, name.
        /// </summary>
        [XmlAttribute]
        public string Label { get; set; }

        /// <summary>
        /// Mask value for program.
        /// </summary>
        [XmlAttribute]
        public byte View { get; set; }

        /// <summary>
        /// Mask value for production.
        /// </summary>
        [XmlAttribute]
        public byte Edit { get; set; }

        /// <summary>
        /// Cells in the row.
        /// </summary>
        [XmlElement("Cell")]
        public List<SettingElement> Cells { get; set; }

        /// <summary>
        /// Optional note.
        /// </summary>
        [XmlElement]
        public AttributesElement Note { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// View and Edit default to 5, like the other elements. Cells and Note are never null after
        /// construction, even when the XML leaves them out.
        /// </summary>
        public TableRowElement()
        {
            Label = String.Empty;
            View = 5;
            Edit = 5;
            Cells = new List<SettingElement>();
            Note = new AttributesElement();
        }

        #endregion
    }
}
