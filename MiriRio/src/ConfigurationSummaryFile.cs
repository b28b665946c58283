/*
 * Keeps an XML-serialized list of configuration file summaries, each holding a path, a wheelchair
 * type and a backup flag. It loads and saves the list through serialization extension helpers.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MiriRio
{
    [ClassName("ConfigurationSummaryFile")]
    public class ConfigurationSummaryFile
    {
        [XmlElement("File")]
        public List<ConfigurationFileSummary> Files { get; set; }

        public ConfigurationSummaryFile()
        {
            Files = new List<ConfigurationFileSummary>();
        }

        /// <summary>
        /// A missing file is created empty. An unreadable file is deleted, recreated empty and then
        /// reported as a FileException, so the next load starts clean.
        /// </summary>
        public void Load(string path)
        {
            if (!path.FileExists())
            {
                Files.Clear();
                Save(path);
                return;
            }
            try
            {
                Files = this.Deserialize(path).Files;
            }
            catch (Exception ex)
            {
                path.FileDelete(true);
                Files.Clear();
                Save(path);
                throw new FileException(ex.Message, ex, true);
            }
        }

        public void Save(string path)
        {
            this.Serialize(path);
        }

        public void AddWheelchairType(string path, WheelchairType type, bool backup)
        {
            Files.Add(new ConfigurationFileSummary(path, type, backup));
        }
    }
}
