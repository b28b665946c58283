/*
 * Reads a sub-file into a list of SubFileEntry objects by streaming through its XML. An array of
 * element names indexed by depth tracks where the reader is. That path decides what each node
 * becomes: a new entry, a requirement list, a sub-value list, an attribute pair, or a "Value" pair
 * taken from text. Every pair is added to the last entry's last list, so it lands on the most
 * recently opened element. The constructor reads straight away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace MiriRio
{
    [ClassName("SubFileIcs3")]
    public class SubFileIcs3 : AbstractXmlFile
    {
        public List<SubFileEntry> Entries { get; set; }

        public SubFileIcs3(string path)
        {
            FilePath = path;
            Entries = new List<SubFileEntry>();
            Read();
        }

        private void Read()
        {
            // Clearing first leaves only this file's entries; a path that does not exist returns
            // with the list empty and throws nothing.
            Entries.Clear();
            if (!FilePath.FileExists()) { return; }

            StreamReader reader = new StreamReader(FilePath, Encoding.GetEncoding("utf-8"));
            XmlReader xmlReader = XmlReader.Create(reader);
            string[] depths = Enumerable.Repeat("", 20).ToArray(); // make sure this is filled in completely in case of read errors            
            try
            {
                // Every node updates the path before it is handled. Non-empty text becomes a
                // "Value" pair, trimmed of carriage returns, line feeds and tabs but not spaces;
                // this is the key that ChassisType and SeatingType read.
                while (xmlReader.Read())
                {
                    bool isStartElement = xmlReader.IsStartElement();
                    // this is used to verify element locations when placing file values
                    depths[xmlReader.Depth] = xmlReader.Name;
                    // Overwrites every deeper slot with "" so that names left by an earlier,
                    // deeper branch do not survive. For example, after a child of subvalue at
                    // depth 3, the next element at depth 2 clears slot 3 onward. Text nodes have
                    // an empty Name, so they set their own slot to "".
                    Enumerable.Repeat("", depths.Length - xmlReader.Depth - 1).ToArray().CopyTo(depths, xmlReader.Depth + 1);

                    if (isStartElement)
                    {
                        // a new sub-file entry
                        if (VerifyDepths(depths, new string[] { "icssub", "validatevalue" })) { Entries.Add(new SubFileEntry()); }

                        else if (!VerifyDepths(depths, new string[] { "icssub", "validatevalue", "subvalue" }))
                        {
                            // a top level entry (Firmware, Model, UI, Parameter)
                            if (VerifyDepths(depths, new string[] { "icssub", "validatevalue", xmlReader.Name }))
                            {
                                // The element name becomes the "Name" tag that
                                // SubFileEntry.GetRequirements filters on.
                                Entries.Last().Requirements.Add(new List<KeyValuePair<string, string>>());
                                Entries.Last().Requirements.Last().Add(new KeyValuePair<string, string>("Name", xmlReader.Name));
                            }
                            // top level entries' sub-values (Parameter entries only)
                            else if (VerifyDepths(depths, new string[] { "icssub", "validatevalue", "subvalue", xmlReader.Name }))
                            {
                                // The element name becomes the "SubValueType" tag that
                                // SubFileEntry.GetSubValues filters on.
                                Entries.Last().SubValues.Add(new List<KeyValuePair<string, string>>());
                                Entries.Last().SubValues.Last().Add(new KeyValuePair<string, string>("SubValueType", xmlReader.Name));
                            }

                            // handle any attributes of the entries
                            if (xmlReader.HasAttributes)
                            {
                                // Attributes follow the tag pair in document order, in the list
                                // just started for this element.
                                for (int i = 0; i < xmlReader.AttributeCount; i++)
                                {
                                    xmlReader.MoveToAttribute(i);
                                    // top level entries e.g.: Firmware, Control and Parameter
                                    if (VerifyDepths(depths, new string[] { "icssub", "validatevalue", "" })) { Entries.Last().Requirements.Last().Add(new KeyValuePair<string, string>(xmlReader.Name, xmlReader.Value)); }
                                    // sub-entries (Parameter entries only)
                                    else if (VerifyDepths(depths, new string[] { "icssub", "validatevalue", "subvalue", "" })) { Entries.Last().SubValues.Last().Add(new KeyValuePair<string, string>(xmlReader.Name, xmlReader.Value)); }
                                }
                                // Returns from the last attribute to the element node before the
                                // next Read.
                                xmlReader.MoveToElement();
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(xmlReader.Value))
                    {
                        // a top level entry's values (Firmware, Model and UI)
                        if (VerifyDepths(depths, new string[] { "icssub", "validatevalue", "" })) { Entries.Last().Requirements.Last().Add(new KeyValuePair<string, string>("Value", xmlReader.Value.Trim(new char[] { '\r', '\n', '\t' }))); }
                        // top level entries' sub-values (Parameter entries only)
                        else if (VerifyDepths(depths, new string[] { "icssub", "validatevalue", "subvalue", "" })) { Entries.Last().SubValues.Last().Add(new KeyValuePair<string, string>("Value", xmlReader.Value.Trim(new char[] { '\r', '\n', '\t' }))); }
                    }
                }

                reader.Close();
                xmlReader.Close();
            }
            catch (XmlException e)
            {
                reader.Close();
                xmlReader.Close();
                // After both readers are closed, XML errors are rethrown as a FileException
                // carrying the original message, with the XmlException as inner exception.
                throw new FileException(e.Message, e, true);
            }
        }
    }
}
