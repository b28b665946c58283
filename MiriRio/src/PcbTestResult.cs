/*
 * Holds the outcome of a PCB test run: item and serial numbers, the individual results, the
 * operator and machine names, and start and end times as strings. AddTest appends results. Write
 * stores the record as a JSON file and Save sends it to the database, and both first recompute
 * Passed from the results. Read loads a JSON file into an existing instance, and the static
 * IsTested overloads ask the database about an earlier run.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace MiriRio
{
    [Serializable]
    [XmlRoot("PcbTestResult")]
    public class PcbTestResult
    {
        public uint ItemNr { get; set; }
        public uint SerialNr { get; set; }
        public bool Passed { get; set; }
        public List<TestResult> Results { get; set; }
        public string UserName { get; set; }
        public string PcName { get; set; }
        public string Start { get; set; }
        public string End { get; set; }

        public PcbTestResult()
        {
            ItemNr = 0;
            SerialNr = 0;
            Passed = false;
            Results = new List<TestResult>();
            UserName = Environment.UserName;
            PcName = Environment.MachineName;
            Start = DateTimeMethods.Now;
            End = DateTimeMethods.Now;
        }

        public PcbTestResult(uint itemNr, uint serialNr)
        {
            ItemNr = itemNr;
            SerialNr = serialNr;
            Passed = false;
            Results = new List<TestResult>();
            UserName = Environment.UserName;
            PcName = Environment.MachineName;
            Start = DateTimeMethods.Now;
            End = DateTimeMethods.Now;
        }

        /// <summary>
        /// Copies every field from the deserialized object into this one. If reading or parsing
        /// fails, or the file holds a JSON null so that copying throws, the failure is only logged
        /// and the fields keep their earlier values.
        /// </summary>
        public void Read(string path)
        {
            try
            {
                string json = path.FileReadText();
                PcbTestResult testResult = JsonConvert.DeserializeObject<PcbTestResult>(json);
                ItemNr = testResult.ItemNr;
                SerialNr = testResult.SerialNr;
                Passed = testResult.Passed;
                Results = testResult.Results;
                UserName = testResult.UserName;
                PcName = testResult.PcName;
                Start = testResult.Start;
                End = testResult.End;
            }
            catch (Exception)
            {
                LogHandler.Log("Could not read {0}", path);
            }
        }

        public void Write(string path, bool setEnd = true)
        {
            // All returns true on an empty list, so a record with no results is written as passed.
            Passed = Results.All(result => result.Passed);
            if (setEnd) End = DateTimeMethods.Now;

            var serializer = new JsonSerializer();
            serializer.Converters.Add(new JavaScriptDateTimeConverter());
            // Null properties are left out of the file, and the output is indented.
            serializer.NullValueHandling = NullValueHandling.Ignore;
            serializer.Formatting = Formatting.Indented;

            using (var stream = new System.IO.StreamWriter(path, false))
            using (JsonWriter writer = new JsonTextWriter(stream))
            {
                serializer.Serialize(writer, this);
            }
        }

        public void Save(Action noConnection, bool setEnd = true)
        {
            Passed = Results.All(result => result.Passed);
            if (setEnd) End = DateTimeMethods.Now;
            // Retries until the database accepts the record, calling noConnection before each new
            // attempt. The call does not return while sending keeps failing.
            while (!DatabaseHandler.SendPcbTestResult(this))
            {
                noConnection.Execute();
            }
        }

        public void AddTest(uint id, string result, bool passed, string info = "")
        {
            Results.Add(new TestResult(id, result, passed, info));
            LogHandler.Log(string.Format("Testresult stored:  ID={0} Result={1} Passed={2} info={3}", id, result, passed, info));
        }

        public static bool IsTested(uint itemNr, uint serialNr, ref DateTime dateTime, out bool success)
        {
            var results = DatabaseHandler.GetPcbTestResult(itemNr, serialNr, false, out success);
            // Zero matches and more than one match both count as not tested, and dateTime then
            // keeps its incoming value. Otherwise End is parsed with DateTime.Parse, which throws
            // on text it cannot parse.
            if (results.Count != 1)
                return false;
            else
            {
                dateTime = DateTime.Parse(results[0].End);
                return results[0].Passed;
            }
        }

        public static bool IsTested(uint itemNr, uint serialNr, ref DateTime dateTime, out bool success, out bool testedAtAll)
        {
            // testedAtAll is false whenever the query does not return exactly one result, which
            // separates "no single record" from "a record that failed".
            testedAtAll = true;
            var results = DatabaseHandler.GetPcbTestResult(itemNr, serialNr, false, out success);
            if (results.Count != 1)
            {
                testedAtAll = false;
                return false;
            }
            else
            {
                dateTime = DateTime.Parse(results[0].End);
                return results[0].Passed;
            }
        }

        public override string ToString()
        {
            // Uses the Json.NET defaults, so unlike Write the text is not indented and null
            // properties are included.
            return JsonConvert.SerializeObject(this);
        }
    }
}
