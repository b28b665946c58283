using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MiriRio
{
    /// <summary>
    /// Class that is used to store relevant data.
    /// </summary>
    [ClassName("DefinitionFileIcs4")]
    [XmlRoot("ICS4")]
    public class DefinitionFileIcs4 : XmlSerializer
    {
        #region Properties

        /// <summary>
        /// Full path to file.
        /// </summary>
        [XmlIgnore]
        public string FilePath { get; private set; }
        /// <summary>
        /// The basic configuration file.
        /// </summary>
        public string ConfigFile { get; set; }
        /// <summary>
        /// Other .ICS4 files.
        /// </summary>
        [XmlElement("SubFile")]
        public List<string> SubFiles { get; set; }

        #endregion
        #region Constructors
        /// <summary>
        /// Constructor used when a new file is made.
        /// </summary>
        public DefinitionFileIcs4()
        {
            // allocate empty strings
            ConfigFile = string.Empty;
            // Each SubFile element adds one string. An empty list writes no SubFile elements.
            SubFiles = new List<string>();
        }

        /// <summary>
        /// Constructor that reads data from file.
        /// </summary>
        /// <param name="filePath">Full file path.</param>
        public DefinitionFileIcs4(string filePath) : this()
        {
            // Set before the existence check, so the path is recorded even when the constructor
            // throws.
            FilePath = filePath;

            if (!filePath.FileExists())
            {
                throw new FileException("Could not find file.", true);
            }

            // Read copies the deserialized fields into this instance because the constructor
            // cannot replace itself.
            Read(FilePath);
        }
        #endregion
        #region Read / Save method

        /// <summary>
        /// Read an .ICS4 file.
        /// </summary>
        public void Read(string filePath)
        {
            DefinitionFileIcs4 totalFile = ExtensionMethods.Deserialize<DefinitionFileIcs4>(this, filePath);

            // set the rest of the class
            ConfigFile = totalFile.ConfigFile;
            // Fields that are not copied here, such as FilePath, keep this instance's values.
            SubFiles = totalFile.SubFiles;
        }

        /// <summary>
        /// Save data to file.
        /// </summary>
        /// <param name="file">(Optional) file path.</param>
        public void Save(string file = "")
        {
            // An empty argument saves to the path the file was read from. Any error while
            // saving is passed on to the caller.
            ExtensionMethods.Serialize(this, file.IsNullOrEmpty() ? FilePath : file);
            
        }
        #endregion
        
    }
}
