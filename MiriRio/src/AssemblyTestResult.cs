/*
 * Holds one assembly's test record and moves it between a local JSON file and the server. The
 * record holds the item and serial numbers, the parts it is built from, each test point result,
 * who ran the test on which PC, and start and end stamps. Callers construct it, add results
 * through AddTest, then either Write it to disk or Save it to the server. Both Write and Save
 * first recompute Passed from Results and by default stamp End, so Passed is only current after
 * one of them. Read fills an existing instance from a file, and IsTested asks the server for the
 * latest stored record of a serial number.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;
using System.Linq;
using Newtonsoft.Json.Converters;

namespace MiriRio
{
    /// <summary>
    /// Container class for all assembly test results for our server
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "AssemblyTestResult")]
    public class AssemblyTestResult
    {
        /// <summary>
        /// Item number of the tested assembly
        /// </summary>
        public uint ItemNr { get; set; }
        /// <summary>
        /// Serial number of the tested assembly; together with ItemNr it forms the server route
        /// AT/ItemNr/SerialNr used by Save.
        /// </summary>
        public uint SerialNr { get; set; }
        /// <summary>
        /// Item and serial numbers of the parts built into this assembly; the params constructor
        /// copies its array here, so calling it without extra arguments gives an empty list.
        /// </summary>
        public List<ItemNrSerialNr> Assembly { get; set; }

        /// <summary>
        /// Overall verdict; stays false from construction until Write or Save sets it from Results.
        /// </summary>
        public bool Passed { get; set; }

        /// <summary>
        /// Test results
        /// </summary>
        public List<TestResult> Results { get; set; }

        /// <summary>
        /// Execute user login name
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// Execute pc name
        /// </summary>
        public string PcName { get; set; }
        /// <summary>
        /// Execute start
        /// </summary>
        public string Start { get; set; }
        /// <summary>
        /// Execute end
        /// </summary>
        public string End { get; set; }


        #region constructor
        /// <summary>
        /// Xml serializer needs a parameterless constructor
        /// </summary>
        public AssemblyTestResult()
        {
            ItemNr = 0;
            SerialNr = 0;
            Assembly = new List<ItemNrSerialNr>();
            Passed = false;
            Results = new List<TestResult>();
            UserName = Environment.UserName;
            PcName = Environment.MachineName;
            // Start and End both receive the construction time from DateTimeMethods.Now; End is
            // replaced when Write or Save runs with setEnd true.
            Start = DateTimeMethods.Now;
            End = DateTimeMethods.Now;
        }
        public AssemblyTestResult(uint itemNr, uint serialNr, params ItemNrSerialNr[] assembly)
        {
            ItemNr = itemNr;
            SerialNr = serialNr;
            Assembly = assembly.ToList();
            Passed = false;
            Results = new List<TestResult>();
            UserName = Environment.UserName;
            PcName = Environment.MachineName;
            Start = DateTimeMethods.Now;
            End = DateTimeMethods.Now;
        }
        #endregion
        #region serialization
        public void Read(string path)
        {
            try
            {
                string filetext = path.FileReadText();
                // If the file holds JSON null, data is null and the next line throws into the
                // catch; on any failure every field keeps its previous value and only a log line
                // is written.
                AssemblyTestResult data = JsonConvert.DeserializeObject<AssemblyTestResult>(filetext);
                ItemNr = data.ItemNr;
                SerialNr = data.SerialNr;
                Assembly = data.Assembly;
                Passed = data.Passed;
                Results = data.Results;
                UserName = data.UserName;
                PcName = data.PcName;
                Start = data.Start;
                End = data.End;
            }
            catch (Exception)
            {
                LogHandler.Log("Could not read {0}", path);
            }
        }
        public void Write(string path, bool setEnd = true)
        {
            // All is true for an empty list, so a record with no results counts as passed; with
            // three results where one failed, Passed becomes false.
            Passed = Results.All(result => result.Passed);

            if (setEnd)
                End = DateTimeMethods.Now;

            // File output is indented and leaves out null properties, unlike ToString, whose
            // compact text is what the server upload sends.
            JsonSerializer serializer = new JsonSerializer() { NullValueHandling = NullValueHandling.Ignore, Formatting = Newtonsoft.Json.Formatting.Indented };
            serializer.Converters.Add(new JavaScriptDateTimeConverter());

            // Passing false for append means an existing file at path is overwritten, not
            // extended.
            using (StreamWriter sw = new StreamWriter(path, false))
            using(JsonWriter writer = new JsonTextWriter(sw))
                serializer.Serialize(writer, this);
        }
        #endregion
        #region network
        public void Save(Action noConnection, bool setEnd = true)
        {
            Passed = Results.All(result => result.Passed);

            if (setEnd)
                End = DateTimeMethods.Now;

            // Retries without limit: each failed send calls noConnection.Execute and then tries
            // again, so Save only returns once the server has accepted the record.
            while (!DatabaseHandler.SendAssemblyTestResult(this))
                noConnection.Execute();
        }
        #endregion
        #region converter
        /// <summary>
        /// Add new test result
        /// </summary>
        /// <param name="id">test point nr</param>
        /// <param name="result">test result</param>
        /// <param name="passed">test point passed</param>
        /// <param name="info">info</param>
        public void AddTest(uint id, string result, bool passed, string info = "")
        {
            Results.Add(new TestResult(id, result, passed, info));
            LogHandler.Log(string.Format("Testresult stored:  ID={0} Result={1} Passed={2} info={3}", id, result, passed, info));
        }
        #endregion
        #region methods
        public static bool IsTested(uint itemNr, uint serialNr, ref DateTime dateTime, out bool success)
        {
            // Asks only for the latest record (all is false); success reports whether the request
            // itself worked, not whether the assembly passed.
            var response = DatabaseHandler.GetAssemblyTestResult(itemNr, serialNr, false, out success);
            // Zero or several records give no usable verdict; dateTime then keeps the caller's
            // value, which is why it is passed by ref rather than out.
            if (response.Count != 1)
                return false;
            
            // End must be text that DateTime.Parse accepts in the current culture.
            dateTime = DateTime.Parse(response[0].End);
            return response[0].Passed;
        }
        public override string ToString()
        {
            // Compact JSON with default settings, nulls included; this is the body
            // SendAssemblyTestResult posts.
            return JsonConvert.SerializeObject(this);
        }
        #endregion
    }
}
