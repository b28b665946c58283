/*
 * Holds a label with view and edit levels, stored as XML attributes; a new instance starts with an
 * empty label and both levels at 5.
 */
using System.Xml.Serialization;

// ReSharper disable once CheckNamespace
// ReSharper disable InconsistentNaming
namespace MiriRio
{
    [ClassName(nameof(AttributesElement))]
    public class AttributesElement
    {
        #region Fields

        [XmlAttribute] public string Label { get; set; }
        [XmlAttribute] public byte View { get; set; }
        [XmlAttribute] public byte Edit { get; set; }

        #endregion // Fields

        #region Constructors

        public AttributesElement()
        {
            Label = string.Empty;
            View = 5;
            Edit = 5;
        }
        #endregion // Constructors
    }
}
