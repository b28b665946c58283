/*
 * Describes which firmware file each CPU of a PCB item should carry, and stores that description
 * as JSON on disk or on the server. It also uses the server copy to find firmware files and keep
 * them in the files directory. GetFirmware resolves the file name through GetFirmwareName and
 * returns a copy already in the directory when there is one. Otherwise it downloads the CPU entry
 * twice and writes it only if both copies agree. IsProgrammed compares the latest firmware result
 * of every CPU on a serial number with the file named in the definition.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;


namespace MiriRio
{
    [Serializable]
    [ClassName("PcbDefinition")]
    public class PcbDefinition
    {
        public uint ItemNr { get; set; }
        /// <summary>
        /// One entry per CPU; lookups take the first entry with a matching CpuId, so a later entry
        /// with a duplicate id is never used.
        /// </summary>
        public List<CpuDefinition> CpuDefinitions { get; set; }

        /// <summary>
        /// Time of serialization
        /// </summary>
        public String Time { get; set; }

        #region constructor
        public PcbDefinition()
        {
            ItemNr = 0;
            CpuDefinitions = new List<CpuDefinition>();
            Time = DateTimeMethods.Now;
        }
        public PcbDefinition(uint itemNr, List<CpuDefinition> cpuDefinitions)
        {
            ItemNr = itemNr;
            CpuDefinitions = cpuDefinitions;
            Time = DateTimeMethods.Now;
        }
        #endregion
        #region serialization
        public void Read(string path)
        {
            try
            {
                string filetext = path.FileReadText();
                // On failure, including JSON null making temp null, the next line throws into the
                // catch and all fields keep their previous values.
                PcbDefinition temp = JsonConvert.DeserializeObject<PcbDefinition>(filetext);
                ItemNr = temp.ItemNr;
                CpuDefinitions = temp.CpuDefinitions;
                Time = temp.Time;
            }
            catch (Exception)
            {
                LogHandler.Log("Could not read {0}", path);
            }
        }
        public void Write(string path)
        {
            Time = DateTimeMethods.Now;
            // Same file format as the assembly results: indented, with null properties left out.
            JsonSerializer serializer = new JsonSerializer() { NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.Indented };
            serializer.Converters.Add(new JavaScriptDateTimeConverter());

            using (StreamWriter sw = new StreamWriter(path, false))
            using (JsonWriter writer = new JsonTextWriter(sw))
                serializer.Serialize(writer, this);
        }
        #endregion
        #region network
        public void Save(Action noConnection)
        {
            Time = DateTimeMethods.Now; 
            // Sent as PUT and retried without limit, calling noConnection.Execute after each
            // failed attempt.
            while (!DatabaseHandler.SendPcbDefinition(this))
                noConnection.Execute();
        }
        #endregion
        #region converter
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
        #endregion
        #region methods
        public static bool GetFirmwareName(ItemNumbers pcbItemNr, uint cpuId, out string fileName)
        {
            fileName = string.Empty;

            bool success;
            var response = DatabaseHandler.GetPcbDefinition((uint)pcbItemNr, out success);

            // A failed request returns false with fileName still empty.
            if(!success)
                return false;

            // Exactly one definition per item is expected; none or several both count as not
            // found.
            if (response.Count != 1)
            {
                LogHandler.Log("No PCB definition found for {0}", pcbItemNr);
                return false;
            }

            var cpu = response[0].CpuDefinitions.FirstOrDefault(def => def.CpuId == cpuId);
            if (cpu == null)
            {
                LogHandler.Log("No CPU definition found for {0} {1}", pcbItemNr, cpuId);
                return false;
            }

            fileName = cpu.FileName;
            return true;
        }

        public static bool GetFirmware(ItemNumbers pcbItemNr, uint cpuId, out string filePath)
        {
            string fileName;
            if (!GetFirmwareName(pcbItemNr, cpuId, out fileName))
            {
                filePath = string.Empty;
                return false;
            }

            // The file name comes from the server, so the combined path is checked against the
            // files directory before use; a name such as ..\other.hex resolves outside the
            // directory and is rejected.
            filePath = EnvironmentHandler.FilesDirectory.DirCombine(fileName);
            if (!IsInFilesDirectory(filePath))
            {
                LogHandler.Log("Invalid firmware file name for {0} {1}: {2}", pcbItemNr, cpuId, fileName);
                filePath = string.Empty;
                return false;
            }
            // A file already in the directory is taken as the firmware without contacting the
            // server again.
            if(filePath.FileExists())
                return true;

            //...ask server
            bool success;
            // The CPU-specific PD route returns a definition whose matching CPU entry carries
            // FileData.
            var response = DatabaseHandler.GetCpuHexFile((uint)pcbItemNr, cpuId, out success);

            if (!success)
                return false;

            if (response.Count != 1)
            {
                LogHandler.Log("No PCB definition found for {0}", pcbItemNr);
                return false;
            }

            var cpu = response[0].CpuDefinitions.FirstOrDefault(def => def.CpuId == cpuId);
            if (cpu == null)
            {
                LogHandler.Log("No CPU definition found for {0} {1}", pcbItemNr, cpuId);
                return false;
            }

            // A second, independent download of the same entry; the file is written only if both
            // copies match, which guards against a corrupted or changed answer.
            var response2 = DatabaseHandler.GetCpuHexFile((uint)pcbItemNr, cpuId, out success);

            if (!success)
                return false;

            if (response2.Count != 1)
            {
                LogHandler.Log("No PCB definition found for {0}", pcbItemNr);
                return false;
            }

            var cpu2 = response2[0].CpuDefinitions.FirstOrDefault(def => def.CpuId == cpuId);
            if (cpu2 == null)
            {
                LogHandler.Log("No CPU definition found for {0} {1}", pcbItemNr, cpuId);
                return false;
            }

            // File names are compared ignoring case, and contents element by element with
            // SequenceEqual.
            if (!cpu.FileName.Equals(cpu2.FileName, StringComparison.InvariantCultureIgnoreCase) 
                || !cpu.FileData.SequenceEqual(cpu2.FileData))
            {
                LogHandler.Log("Different CPU definitions downloaded for {0} {1}", pcbItemNr, cpuId);
                return false;
            }

            // The path is rebuilt from the downloaded name, which may differ from the name
            // GetFirmwareName returned, so it is checked again.
            filePath = EnvironmentHandler.FilesDirectory.DirCombine(cpu.FileName);
            if (!IsInFilesDirectory(filePath))
            {
                LogHandler.Log("Invalid firmware file name for {0} {1}: {2}", pcbItemNr, cpuId, cpu.FileName);
                filePath = string.Empty;
                return false;
            }
            filePath.FileWriteText(cpu.FileData, false);
            return true;
        }

        private static bool IsInFilesDirectory(string filePath)
        {
            try
            {
                string baseDir = EnvironmentHandler.FilesDirectory;
                // An empty or null files directory falls back to the current directory.
                string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
                // The trailing separator stops a sibling folder with a longer name from passing:
                // with base C:\Files\, the path C:\FilesOld\a.hex fails while C:\Files\a.hex
                // passes.
                if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    fullBase += Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(filePath);
                // Case is ignored, matching how Windows treats paths.
                return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // GetFullPath throws on malformed paths; those are treated as outside the
                // directory.
                return false;
            }
        }

        public static bool IsProgrammed(uint itemNr, uint serialNr, out bool success, params uint[] cpuIdsToIgnore)
        {
            var response1 = DatabaseHandler.GetPcbDefinition(itemNr, out success);
            // success is forced false when the definition is missing or ambiguous, even if the
            // request itself worked.
            if (!success || response1.Count != 1)
            {
                success = false;
                return false;
            }
            foreach (var cpu in response1[0].CpuDefinitions)
            {
                // For example, CPUs 0, 1 and 2 with cpuIdsToIgnore 1 means only CPUs 0 and 2 are
                // checked.
                if (cpuIdsToIgnore.Contains(cpu.CpuId))
                    continue;

                var response2 = DatabaseHandler.GetFirmwareResult(itemNr, serialNr, cpu.CpuId, false, out success);

                // The first CPU without exactly one latest result, or with a different file name,
                // ends the check; success then tells whether that last request itself worked.
                if (!success || response2.Count != 1 || !response2[0].File.Equals(cpu.FileName, StringComparison.InvariantCultureIgnoreCase))
                    return false;
            }

            // Also reached when the definition lists no CPUs or every CPU is ignored, so such a
            // board counts as programmed.
            return true;
        }
        #endregion
    }
}
