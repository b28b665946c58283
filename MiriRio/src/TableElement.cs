using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MiriRio
{
    /// <summary>
    /// Table element
    /// </summary>
    [ClassName("TableElement")]
    public class TableElement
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
        /// Table columns.
        /// </summary>
        [XmlElement("Column")]
        public List<AttributesElement> Columns { get; set; }

        /// <summary>
        /// Table rows.
        /// </summary>
        [XmlElement("Row")]
        public List<TableRowElement> Rows { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// View and Edit default to 5, matching the other elements. Column and row lists start
        /// empty, so a table read from XML without children is still usable.
        /// </summary>
        public TableElement()
        {
            Label = String.Empty;
            View = 5;
            Edit = 5;
            Columns = new List<AttributesElement>();
            Rows = new List<TableRowElement>();
        }

        #endregion
    }
}
