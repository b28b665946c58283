/*
 * Holds one CPU record made of an id, a file name and the file's lines, and renders itself as JSON
 * through ToString. The parameterless constructor leaves every field empty, while the full
 * constructor refuses to build a record without file data.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MiriRio
{
    [Serializable]
    [ClassName( "CpuDefinition" )]
    public class CpuDefinition
    {
        #region Attributes, Constructor

        public UInt32 CpuId { get; set; }
        public string FileName { get; set; }
        public List<string> FileData { get; set; }

        public CpuDefinition( )
        {
            CpuId = 0;
            FileName = string.Empty;
            FileData = new List<string>();
        }
        public CpuDefinition(uint cpuId, string fileName, List<string> fileData)
        {
            CpuId = cpuId;
            FileName = fileName;
            // Throws when IsNullOrEmpty reports the list as empty, so this constructor never
            // completes without file lines.
            if (fileData.IsNullOrEmpty())
            {
                throw (new Exception("No data found exeption"));
            }
            FileData = fileData;
        }
        #endregion

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
