using System.Xml.Serialization;

namespace MiriRio
{
    /// <summary>
    /// Base of the settings stored as XML: the file is read when it exists; otherwise the
    /// defaults stand, and are written to the file when create is set.
    /// </summary>
    [ClassName("SettingsHandler")]
    public abstract class SettingsHandler<T> where T : SettingsHandler<T>
    {
        private string _filePath;

        /// <summary>
        /// For the XML serializer.
        /// </summary>
        protected SettingsHandler()
        { }

        protected SettingsHandler(string filePath, bool create)
        {
            _filePath = filePath;
            SetDefaults();
            if (filePath.FileExists())
                Read(filePath);
            else if (create)
                Save();
        }

        [XmlIgnore]
        public string FilePath => _filePath;

        protected virtual void SetDefaults()
        { }

        protected virtual void Read(string filePath)
        { }

        public void Save()
        {
            _filePath.FileGetDirectoryName().DirCreate();
            Stored().Serialize(_filePath);
        }

        /// <summary>
        /// The settings as the file holds them; a handler that changes values on reading gives them
        /// back as they were read.
        /// </summary>
        protected virtual T Stored()
        {
            return (T)this;
        }
    }
}
