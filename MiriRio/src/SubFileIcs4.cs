/*
 * Loads and saves an XML document with root ICS4 that holds repeated SubSet elements, mapped to
 * the Subsets list; FilePath records where it was read from and stays out of the XML.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MiriRio
{
    [XmlRoot("ICS4")]
    [ClassName("SubFileIcs4")]
    public class SubFileIcs4 : XmlSerializer
    {
        #region Properties

        [XmlIgnore]
        public string FilePath { get; private set; }

        [XmlElement("SubSet")]
        public List<SubFileIcs4Subset> Subsets { get; set; }

        #endregion

        #region Constructors
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor; this one also starts Subsets as
        /// an empty list.
        /// </summary>
        public SubFileIcs4()
        {
            Subsets = new List<SubFileIcs4Subset>();
        }

        public SubFileIcs4(string filePath) : this()
        {
            FilePath = filePath;
            // A missing file raises FileException before any read is attempted.
            if (!FilePath.FileExists())
            {
                throw new FileException("Could not find file.", true);
            }

            Read(FilePath);
        }

        #endregion

        #region Methods

        public void Read(string filePath)
        {
            // Only Subsets is copied from the deserialized instance; FilePath keeps the value set
            // by the constructor.
            var data = this.Deserialize<SubFileIcs4>(filePath);
            Subsets = data.Subsets;
        }

        /// <summary>
        /// An empty argument saves back to FilePath. A failed write raises a FileException.
        /// </summary>
        public void Save(string file = "")
        {
            try
            {
                this.Serialize(file.IsNullOrEmpty() ? FilePath : file);
            }
            catch (Exception ex)
            {
                throw new FileException(string.Format("Could not save file: {0}", ex.Message), true);
            }
        }
        #endregion
    }
}
