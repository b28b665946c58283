using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace MiriRio
{
    /// <summary>
    /// The ICS3 configuration file (.icscfg): an XML tree read element by element into
    /// ConfigurationFileEntry objects (name, attributes, text value, sub-entries). The root is
    /// "ics"; below it "info" (version, lastchangedby, lastchanged, chassieid, history), the
    /// setting sections, and "WheelchairDefinition" with its functions (FuncID, Node, Node/
    /// Parameters/Parameter). Child elements named "option" are the choices of their parent
    /// (label attribute shown, text stored) and go to its ComboOptions, not to its sub-entries.
    /// </summary>
    [ClassName("ConfigurationFileIcs3")]
    public class ConfigurationFileIcs3 : AbstractXmlFile
    {
        private const string OptionName = "option";

        /// <summary>
        /// Node type ids of the R-net modules a chair can carry besides its own nodes (the ids
        /// 2 to 14 are the chair's own node types). The verification asks an R-net module whether
        /// it is required except for the FT and SFM, and offers the error read of the JSM, ICM,
        /// ECU, SCM and ACCM.
        /// </summary>
        public enum NodeTypes
        {
            RNET_JSM = 20,
            RNET_ICM = 21,
            RNET_ECU = 22,
            RNET_SCM = 23,
            RNET_ACCM = 24,
            RNET_FT = 25,
            RNET_SFM = 26
        }

        #region Constructors
        /// <summary>
        /// Reads the file at once. initializeEntries runs Initialize and Initialize2 on every entry
        /// (levels, parameter definitions, links, copy groups, original values), which display and
        /// writing need and a summary scan does not: the wheelchair definition and Type are read
        /// from the attributes either way. log writes a line about the file read. A missing file or
        /// malformed XML throws FileException.
        /// </summary>
        public ConfigurationFileIcs3(string filePath, bool initializeEntries = true, bool log = true)
        {
            FilePath = filePath;
            Entries = new List<ConfigurationFileEntry>();
            Read();
            ReadWheelchairDefinition();
            if (initializeEntries)
            {
                // Every entry is initialised before any Initialize2, because Initialize2 reads
                // linked targets and copy groups across the whole file.
                AllEntries.ForEach(entry => entry.Initialize());
                AllEntries.ForEach(entry => entry.Initialize2());
            }
            ReadType();
            if (log)
                LogHandler.Log("Read {0}: {1} entries, {2} functions, {3}", FilePath, AllEntries.Count, WheelchairDefinition.Functions.Count, Type);
        }
        #endregion

        #region Properties
        /// <summary>
        /// The top-level elements of the file, normally the single "ics" entry.
        /// </summary>
        public List<ConfigurationFileEntry> Entries { get; private set; }
        public WheelchairType Type { get; private set; }
        public WheelchairDefinition WheelchairDefinition { get; private set; }
        /// <summary>
        /// The "WDFN" attribute of the root: the wheelchair definition file the file was made from.
        /// </summary>
        public string WheelchairDefinitionFileName { get; private set; }
        /// <summary>
        /// True when the file holds a WheelchairDefinition section and it was read.
        /// </summary>
        public bool WheelchairDefinitionHasBeenRead { get; private set; }

        private List<ConfigurationFileEntry> _allEntries;
        /// <summary>
        /// Every entry, depth first: a parent comes before its sub-entries.
        /// </summary>
        public List<ConfigurationFileEntry> AllEntries
        {
            get
            {
                if (_allEntries == null)
                {
                    _allEntries = new List<ConfigurationFileEntry>();
                    GetAllEntries(Entries, _allEntries);
                }
                return _allEntries;
            }
        }

        /// <summary>
        /// The entries shown as the top tabs of the settings panel: the sub-entries of the root.
        /// </summary>
        public List<ConfigurationFileEntry> SectionsToDiplay
        {
            get { return Entries.SelectMany(entry => entry.SubEntries).ToList(); }
        }

        private List<ConfigurationFileHistoryEntry> _historyEntries;
        /// <summary>
        /// The entries of ics/info/history (LastSavedBy1..8), indexed by their position.
        /// </summary>
        public List<ConfigurationFileHistoryEntry> HistoryEntries
        {
            get
            {
                if (_historyEntries == null)
                {
                    var history = GetEntry("ics", "info", "history");
                    _historyEntries = history == null
                        ? new List<ConfigurationFileHistoryEntry>()
                        : history.SubEntries.Select((entry, index) => new ConfigurationFileHistoryEntry(index, entry)).ToList();
                }
                return _historyEntries;
            }
        }

        private List<ConfigurationFileEntry> _settingsToReadEntries;
        /// <summary>
        /// The settings read from the chair, live values included.
        /// </summary>
        public List<ConfigurationFileEntry> SettingsToReadEntries
        {
            get { return _settingsToReadEntries ?? (_settingsToReadEntries = AllEntries.Where(IsSetting).ToList()); }
        }
        private IEnumerator<ConfigurationFileEntry> _settingsToRead;
        /// <summary>
        /// Created once and shared, like the ICS4 file's: callers Reset it before a pass.
        /// </summary>
        public IEnumerator<ConfigurationFileEntry> SettingsToRead
        {
            get { return _settingsToRead ?? (_settingsToRead = SettingsToReadEntries.GetEnumerator()); }
        }

        private List<ConfigurationFileEntry> _settingsToWriteEntries;
        /// <summary>
        /// The settings written to the chair: live values are only read.
        /// </summary>
        public List<ConfigurationFileEntry> SettingsToWriteEntries
        {
            get { return _settingsToWriteEntries ?? (_settingsToWriteEntries = AllEntries.Where(entry => IsSetting(entry) && !entry.LiveValue).ToList()); }
        }
        private IEnumerator<ConfigurationFileEntry> _settingsToWrite;
        public IEnumerator<ConfigurationFileEntry> SettingsToWrite
        {
            get { return _settingsToWrite ?? (_settingsToWrite = SettingsToWriteEntries.GetEnumerator()); }
        }

        private List<ConfigurationFileEntry> _liveSettingsEntries;
        private IEnumerator<ConfigurationFileEntry> _liveSettings;
        public IEnumerator<ConfigurationFileEntry> LiveSettings
        {
            get
            {
                if (_liveSettingsEntries == null)
                    _liveSettingsEntries = AllEntries.Where(entry => IsSetting(entry) && entry.LiveValue).ToList();
                return _liveSettings ?? (_liveSettings = _liveSettingsEntries.GetEnumerator());
            }
        }

        private List<FunctionNodeToHandle> _parametersList;
        /// <summary>
        /// One parameter list entry per node of every function but the master, in file order. Built
        /// once, so the Node and NodeChanged kept on each stay between reads and writes.
        /// </summary>
        public List<FunctionNodeToHandle> ParametersList
        {
            get
            {
                if (_parametersList == null)
                {
                    _parametersList = new List<FunctionNodeToHandle>();
                    foreach (var function in WheelchairDefinition.FunctionsExcludingMaster)
                        _parametersList.AddRange(function.Nodes.Where(node => node.Entry != null).Select(node => new FunctionNodeToHandle(function, node)));
                }
                return _parametersList;
            }
        }
        private IEnumerator<FunctionNodeToHandle> _parameters;
        public IEnumerator<FunctionNodeToHandle> Parameters
        {
            get { return _parameters ?? (_parameters = ParametersList.GetEnumerator()); }
        }
        #endregion

        #region Method (Public)
        public ConfigurationFileEntry GetEntry(params string[] depth)
        {
            // Same rules as ConfigurationFileEntry.GetEntry, starting from the top-level entries.
            if (depth.Length == 0 || depth.Any(d => d.IsNullOrEmpty()))
                return null;
            var entry = Entries.FirstOrDefault(e => e.Name.Equals(depth[0], StringComparison.InvariantCultureIgnoreCase));
            if (entry == null || depth.Length == 1)
                return entry;
            return entry.GetEntry(depth.Skip(1).ToArray());
        }

        /// <summary>
        /// The entry whose "targetlabel" is the given label: the one holding the value that linked
        /// entries ("totargetlabel") show a bit field of. The attribute is read directly, so this
        /// works before the target has been initialised.
        /// </summary>
        public ConfigurationFileEntry FindTargetEntryValue(string targetLabel)
        {
            if (targetLabel.IsNullOrEmpty())
                return null;
            return AllEntries.FirstOrDefault(entry => entry.GetStringAttribute("targetlabel", string.Empty).Equals(targetLabel, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// The entries of a copy group ("CopyID"); an empty id gives an empty list.
        /// </summary>
        public List<ConfigurationFileEntry> FindCopyIdEntry(string copyId)
        {
            if (copyId.IsNullOrEmpty())
                return new List<ConfigurationFileEntry>();
            return AllEntries.Where(entry => entry.GetStringAttribute("CopyID", string.Empty).Equals(copyId, StringComparison.InvariantCultureIgnoreCase)).ToList();
        }

        /// <summary>
        /// True when the chair's master firmware suits the file. With exactRevision (update or
        /// downgrade to the required revision), and for a file below WheelchairSystem.OldVersion,
        /// only the file's revision itself; otherwise that revision or any later one.
        /// </summary>
        public bool ValidFirmware(ushort firmwareRevision, bool exactRevision)
        {
            var required = Type.FirmwareRevision;
            if (exactRevision || required < WheelchairSystem.OldVersion)
                return firmwareRevision == required;
            return firmwareRevision >= required;
        }

        /// <summary>
        /// Writes the tree with its current values to the given file (FilePath is left as it is).
        /// Like the ICS4 file's Save, it first stamps info/lastchangedby ("user@machine") and
        /// info/lastchanged with the current user, machine and time.
        /// </summary>
        public void WriteEntries(string file)
        {
            var lastChangedBy = GetEntry("ics", "info", "lastchangedby");
            if (lastChangedBy != null)
                lastChangedBy.Value = string.Format("{0}@{1}", Environment.UserName, Environment.MachineName);
            var lastChanged = GetEntry("ics", "info", "lastchanged");
            if (lastChanged != null)
                lastChanged.Value = DateTimeMethods.DateTimeShort;

            file.FileGetDirectoryName().DirCreate();
            var settings = new XmlWriterSettings { Indent = true, IndentChars = "  ", Encoding = new UTF8Encoding(false) };
            using (var writer = XmlWriter.Create(file, settings))
            {
                writer.WriteStartDocument();
                foreach (var entry in Entries)
                    WriteEntry(writer, entry);
                writer.WriteEndDocument();
            }
        }
        #endregion

        #region Method (Private)
        private void Read()
        {
            if (!FilePath.FileExists())
                throw new FileException(string.Format("Could not find file {0}.", FilePath), true);

            var document = new XmlDocument();
            try
            {
                document.Load(FilePath);
            }
            catch (XmlException e)
            {
                throw new FileException(e.Message, e, true);
            }
            if (document.DocumentElement != null)
                Entries.Add(ReadEntry(document.DocumentElement, null));
        }

        /// <summary>
        /// Level is the path of element names from the root down to and including this entry. The
        /// value is the element's own text, trimmed.
        /// </summary>
        private ConfigurationFileEntry ReadEntry(XmlElement element, ConfigurationFileEntry parent)
        {
            var level = parent == null ? new List<string>() : new List<string>(parent.Level);
            level.Add(element.Name);
            var entry = new ConfigurationFileEntry(this, element.Name, level, parent);
            foreach (XmlAttribute attribute in element.Attributes)
                entry.Attributes.Add(new KeyValuePair<string, string>(attribute.Name, attribute.Value));
            var text = new StringBuilder();
            foreach (XmlNode node in element.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Text || node.NodeType == XmlNodeType.CDATA)
                    text.Append(node.Value);
                else if (node.NodeType == XmlNodeType.Element && node.Name.Equals(OptionName, StringComparison.InvariantCultureIgnoreCase))
                    entry.ComboOptions.Add(new KeyValuePair<string, string>(((XmlElement)node).GetAttribute("label"), node.InnerText.Trim()));
                else if (node.NodeType == XmlNodeType.Element)
                    entry.SubEntries.Add(ReadEntry((XmlElement)node, entry));
            }
            entry.Value = text.ToString().Trim();
            return entry;
        }

        private void WriteEntry(XmlWriter writer, ConfigurationFileEntry entry)
        {
            writer.WriteStartElement(entry.Name);
            foreach (var attribute in entry.Attributes)
            {
                // A prefixed attribute (xmlns:xsi, xsi:noNamespaceSchemaLocation) is written with
                // its prefix and the namespace its xmlns attribute declares on this entry or above.
                var colon = attribute.Key.IndexOf(':');
                if (colon < 0)
                {
                    writer.WriteAttributeString(attribute.Key, attribute.Value);
                }
                else
                {
                    var prefix = attribute.Key.Substring(0, colon);
                    writer.WriteAttributeString(prefix, attribute.Key.Substring(colon + 1), prefix == "xmlns" ? null : LookupNamespace(entry, prefix), attribute.Value);
                }
            }
            if (entry.Value.IsNotNullOrEmpty())
                writer.WriteString(entry.Value);
            foreach (var option in entry.ComboOptions)
            {
                writer.WriteStartElement(OptionName);
                writer.WriteAttributeString("label", option.Key);
                writer.WriteString(option.Value);
                writer.WriteEndElement();
            }
            foreach (var subEntry in entry.SubEntries)
                WriteEntry(writer, subEntry);
            writer.WriteEndElement();
        }

        private static string LookupNamespace(ConfigurationFileEntry entry, string prefix)
        {
            for (var e = entry; e != null; e = e.Parent)
            {
                var ns = e.GetStringAttribute("xmlns:" + prefix, null);
                if (ns != null)
                    return ns;
            }
            return null;
        }

        private void GetAllEntries(List<ConfigurationFileEntry> entries, List<ConfigurationFileEntry> allEntries)
        {
            foreach (var entry in entries)
            {
                allEntries.Add(entry);
                GetAllEntries(entry.SubEntries, allEntries);
            }
        }

        /// <summary>
        /// A setting is an entry with a setting id (1 to 998) and a value of its own. Linked
        /// entries live in their target, the history entries are read and written as the history,
        /// and what lies inside a Node goes to the chair through the parameter list.
        /// </summary>
        private bool IsSetting(ConfigurationFileEntry entry)
        {
            if (entry.Id <= 0 || entry.Id >= 999 || entry.Value.IsNullOrEmpty() || entry.ToTargetLabel.IsNotNullOrEmpty())
                return false;
            if (HistoryEntries.Any(history => history.Entry == entry))
                return false;
            for (var e = entry; e != null; e = e.Parent)
            {
                if (e.Name.Equals("Node", StringComparison.InvariantCultureIgnoreCase))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Every sub-entry of WheelchairDefinition is a function (label, systemid, defaulting to
        /// its position), with a FuncID entry and its Node entries. A node's index defaults to its
        /// position in the function, counted from 1.
        /// </summary>
        private void ReadWheelchairDefinition()
        {
            var root = Entries.FirstOrDefault();
            WheelchairDefinitionFileName = root == null ? string.Empty : root.GetStringAttribute("WDFN", string.Empty);
            var definition = GetEntry("ics", "WheelchairDefinition");
            WheelchairDefinitionHasBeenRead = definition != null;
            if (definition == null)
            {
                WheelchairDefinition = new WheelchairDefinition();
                return;
            }

            WheelchairDefinition = new WheelchairDefinition(definition.GetStringAttribute("label", definition.Name));
            for (var f = 0; f < definition.SubEntries.Count; f++)
            {
                var functionEntry = definition.SubEntries[f];
                var function = new WheelchairFunction(functionEntry.GetStringAttribute("label", functionEntry.Name), functionEntry.GetUintAttribute("systemid", (uint)f));
                var functionIdEntry = functionEntry.SubEntries.FirstOrDefault(e => e.Name.Equals("FuncID", StringComparison.InvariantCultureIgnoreCase));
                if (functionIdEntry != null)
                {
                    function.FunctionId = new WheelchairFunctionId(
                        functionIdEntry.GetStringAttribute("label", functionIdEntry.Name),
                        functionIdEntry.GetIntAttribute("id", 0),
                        functionIdEntry.GetIntAttribute("x", 0),
                        functionIdEntry.GetIntAttribute("y", 0),
                        functionIdEntry.GetIntAttribute("viewlevel", 5),
                        functionIdEntry.GetIntAttribute("editlevel", 5)) { Value = functionIdEntry.Value.ToUint() };
                }
                var nodeEntries = functionEntry.SubEntries.Where(e => e.Name.Equals("Node", StringComparison.InvariantCultureIgnoreCase)).ToList();
                for (var n = 0; n < nodeEntries.Count; n++)
                {
                    var nodeEntry = nodeEntries[n];
                    function.Nodes.Add(new WheelchairFunctionNode(
                        nodeEntry.GetUintAttribute("index", (uint)(n + 1)),
                        nodeEntry.GetStringAttribute("label", nodeEntry.Name),
                        nodeEntry.GetStringAttribute("nodetype", string.Empty),
                        nodeEntry.GetUintAttribute("nodetypeid", 0),
                        nodeEntry.GetStringAttribute("firmwarefile", string.Empty),
                        nodeEntry.GetUintAttribute("itemnr", 0))
                    {
                        Entry = nodeEntry,
                        ModelFileName = nodeEntry.GetStringAttribute("modelfile", string.Empty),
                        UiFileName = nodeEntry.GetStringAttribute("uifile", string.Empty),
                        FirmwareRevision = nodeEntry.GetIntAttribute("firmwarerevision", 0),
                        ModelRevision = nodeEntry.GetUintAttribute("modelrevision", 0),
                        UiRevision = nodeEntry.GetUintAttribute("uirevision", 0),
                        CalibrationCurrentIn = nodeEntry.GetUintAttribute("calibrationcurrentin", 5000),
                        CalibrationCurrentOut = nodeEntry.GetUintAttribute("calibrationcurrentout", 5000),
                        CalibrationType = nodeEntry.GetUintAttribute("calibrationtype", 0)
                    });
                }
                WheelchairDefinition.Functions.Add(function);
            }
        }

        /// <summary>
        /// The revisions come from the master's first node (function with SystemId 0, node index
        /// 1); chassis, seat and latched drive from the settings with those ids (86, 85, 104).
        /// Type describes the file as read and does not follow later edits.
        /// </summary>
        private void ReadType()
        {
            Type = new WheelchairType { WrittenConfigFile = FilePath.FileGetName(false) };
            var master = WheelchairDefinition.Master;
            var masterNode = master == null ? null : master.GetNode(1);
            if (masterNode != null)
            {
                Type.NodeTypeId = (ushort)masterNode.NodeTypeId;
                Type.FirmwareRevision = (ushort)masterNode.FirmwareRevision;
                Type.ModelRevision = (ushort)masterNode.ModelRevision;
                Type.UiRevision = (ushort)masterNode.UiRevision;
            }
            Type.ChassisType = GetSettingValue(SettingId.ChassisType);
            Type.SeatType = GetSettingValue(SettingId.SeatingSystem);
            Type.LatchedDrive = GetSettingValue(SettingId.IdLatchedDrive);
        }

        /// <summary>
        /// The value of the first entry with the given id and a value; the id attribute is read
        /// directly so this works on entries that were not initialised.
        /// </summary>
        private ushort GetSettingValue(SettingId id)
        {
            var entry = AllEntries.FirstOrDefault(e => e.GetUintAttribute("id", e.GetUintAttribute("savedbyid", 0)) == (uint)id && e.Value.IsNotNullOrEmpty());
            return entry == null ? (ushort)0 : entry.Value.ToUshort();
        }
        #endregion
    }

    /// <summary>
    /// One line of the chair's write history (LastSavedBy1..8) as held in ics/info/history; Index
    /// is the line number, counted from 0, and Value reads and writes the entry's value.
    /// </summary>
    [ClassName("ConfigurationFileHistoryEntry")]
    public class ConfigurationFileHistoryEntry
    {
        public int Index { get; private set; }
        public ConfigurationFileEntry Entry { get; private set; }
        public string Value
        {
            get { return Entry.Value; }
            set { Entry.Value = value; }
        }

        public ConfigurationFileHistoryEntry(int index, ConfigurationFileEntry entry)
        {
            Index = index;
            Entry = entry;
        }
    }
}
