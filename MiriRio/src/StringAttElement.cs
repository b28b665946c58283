using System;
using System.Xml.Serialization;

namespace MiriRio
{
    /// <summary>
    /// String attribute element.
    /// </summary>
    [ClassName("StringAttElement")]
    public class StringAttElement 
    {
        #region Properties

        /// <summary>
        /// Label, name.
        /// </summary>
        [XmlAttribute]
        public String Label { get; set; }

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
        /// Value, description.
        /// </summary>
        [XmlText]
        public String Value { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// View and Edit both start at 5, the same default used by TableElement and
        /// TableRowElement.
        /// </summary>
        public StringAttElement()
        {
            Label = String.Empty;
            View = 5;
            Edit = 5;
            Value = String.Empty;
        }

        #endregion
    }
}
