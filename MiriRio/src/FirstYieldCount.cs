/*
 * Holds a count and a pass flag for the first yield, both refreshed from a JSON file by Read.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace MiriRio
{
    [Serializable]
    [XmlRoot( "FirstYieldCount" )]
    public class FirstYieldCount
    {
        #region Fields

        public Int32 Count { get; set; }

        public Boolean FirstYieldPass { get; set; }

        #endregion

        /// <summary>
        /// Deserializes into a temporary instance and copies both fields over. On any failure,
        /// including a file holding only null, the error is logged and the current values stay as
        /// they were.
        /// </summary>
        public void Read(string path)
        {
            try
            {
                string jsonFile = path.FileReadText();
                var other = JsonConvert.DeserializeObject<FirstYieldCount>( jsonFile );
                
                Count = other.Count;
                FirstYieldPass = other.FirstYieldPass;
            }
            catch (Exception)
            { LogHandler.Log("Could not read {0}", path); }
        }
    }
}
