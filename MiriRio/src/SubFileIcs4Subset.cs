/*
 * One subset read from XML. Repeated Condition and Setting elements sit directly under it, with no
 * wrapper, and each becomes one SettingElement in its list.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MiriRio
{
    #region Subset classes

    public class SubFileIcs4Subset
    {
        [XmlElement("Condition")]
        public List<SettingElement> Conditions { get; set; }

        [XmlElement("Setting")]
        public List<SettingElement> Settings { get; set; }

        /// <summary>
        /// Starts both lists empty, so a subset with no such elements does not end up with null
        /// lists.
        /// </summary>
        public SubFileIcs4Subset()
        {
            Conditions = new List<SettingElement>();
            Settings = new List<SettingElement>();
        }
    }

    #endregion
}
