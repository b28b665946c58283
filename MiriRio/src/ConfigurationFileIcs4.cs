/*
 * Holds an ICS4 configuration as a tree of objects that can be written to XML, and moves it
 * between three forms: the XML file at FilePath, an ICS3 configuration that Convert copies in, and
 * a binary TLV stream that ConvertPnp builds and ReadTlv parses. The public constructor creates a
 * default file if none exists, reads it back, then optionally converts from ICS3 and writes the
 * TLV file, in that order. Settings are reached through lazily built flat lists that walk the
 * nested Section tree depth-first and filter by definitions from EnvironmentHandler.IdSettings.
 * The TLV layout is positional, so ConvertPnp and ReadTlv must agree on the order of values inside
 * each node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace MiriRio {
	/// <summary>
	/// The root element is named ICS4. The XmlIgnore members FilePath and RequiredNodes never reach
	/// the XML.
	/// </summary>
	[XmlRoot("ICS4")]
	[ClassName("ConfigurationFileIcs4")]
	public class ConfigurationFileIcs4 : XmlSerializer {
		/// <summary>
		/// Parameterless constructor used by XML deserialization and by ReadTlv. It fills every
		/// member with defaults, so Save can write a complete document and later code never meets
		/// null child objects or collections.
		/// </summary>
		private ConfigurationFileIcs4() {
			RequiredNodes    = new List<uint>();
			Label            = String.Empty;
			View             = "5";
			Edit             = "5";
			Info             = new InfoElement();
			Sections         = new List<SectionElement>();
			Wheelchair       = new WheelchairElement();
		}

		/// <summary>
		/// Order matters: Save first creates a missing file from the defaults, and then the file is
		/// read. Convert and WriteTlv run only after a successful read. Convert changes only the
		/// in-memory values; the XML on disk is rewritten only by a later call to Save.
		/// </summary>
		public ConfigurationFileIcs4(string filePath, ConfigurationFileIcs3 ics3 = null, string tlvFile = null) : this() {
			FilePath = filePath;
			if (!FilePath.FileExists()) Save();
			// Existence is checked again in case Save left no file behind.
			if (FilePath.FileExists()) {
				Read(FilePath);
				if (ics3!=null)
					Convert(ics3);
				if (tlvFile!=null)
					WriteTlv(tlvFile);
			}
			else throw new FileException("Could not find file.", true);
		}

		[XmlIgnore]
		public string FilePath { get; private set; }
		[XmlIgnore]
		public List<uint> RequiredNodes { get; set; }

		/// <summary>
		/// Written as the xsi:noNamespaceSchemaLocation attribute on the root element. As a public
		/// field with an initializer, it is emitted on every Save.
		/// </summary>
		[XmlAttribute("noNamespaceSchemaLocation", Namespace = "http://www.w3.org/2001/XMLSchema-instance")]
		public string Schema = @"C:\SVN\EL-1231_ICS_NG\0000_Specifications\Part_0100_ConfigFileSchema\ConfigFile.xsd";
		[XmlAttribute]
		public string Label { get; set; }
		[XmlAttribute]
		public string View { get; set; }
		[XmlAttribute]
		public string Edit { get; set; }
		[XmlElement]
		public InfoElement Info { get; set; }
		[XmlElement("Section")]
		public List<SectionElement> Sections { get; set; }
		[XmlElement]
		public WheelchairElement Wheelchair { get; set; }

		#region Member(s)
		/// <summary>
		/// Built lazily from Sections by GetAllSettings and then reused by GetSettingByName.
		/// </summary>
		private List<SettingElement> _allSettingElements;
		public List<SettingElement> AllSettingElements {
			get {
				if (_allSettingElements.IsNullOrEmpty()) {
					_allSettingElements = new List<SettingElement>();
					GetAllSettings(Sections, _allSettingElements);
				}
				return _allSettingElements;
			}
		}
		/// <summary>
		/// Holds settings that have an id definition. Live ones are included because true is
		/// passed. It is the source of the SettingsToRead enumerator.
		/// </summary>
		private List<SettingElement> _settingsToReadElements;
		public List<SettingElement> SettingsToReadElements {
			get {
				if (_settingsToReadElements.IsNullOrEmpty()) {
					_settingsToReadElements = new List<SettingElement>();
					GetAllReadSettings(Sections, _settingsToReadElements, true);
				}
				return _settingsToReadElements;
			}
		}
		/// <summary>
		/// One enumerator shared by all callers. It is created once and never reset, so every
		/// caller advancing it with MoveNext consumes the same sequence.
		/// </summary>
		private IEnumerator<SettingElement> _settingsToRead;
		public IEnumerator<SettingElement> SettingsToRead {
			get { return _settingsToRead??(_settingsToRead = SettingsToReadElements.GetEnumerator()); }
		}
		/// <summary>
		/// Holds only settings whose id definition exists and is not marked ReadOnly.
		/// </summary>
		private List<SettingElement> _settingsToWriteElements;
		public List<SettingElement> SettingsToWriteElements {
			get {
				if (_settingsToWriteElements.IsNullOrEmpty()) {
					_settingsToWriteElements = new List<SettingElement>();
					GetAllWriteSettings(Sections, _settingsToWriteElements);
				}
				return _settingsToWriteElements;
			}
		}
		/// <summary>
		/// Shared like SettingsToRead: one enumerator over SettingsToWriteElements, created on
		/// first access and never reset.
		/// </summary>
		private IEnumerator<SettingElement> _settingsToWrite;
		public IEnumerator<SettingElement> SettingsToWrite {
			get { return _settingsToWrite??(_settingsToWrite = SettingsToWriteElements.GetEnumerator()); }
		}
		#endregion
		#region Method (Public)
		/// <summary>
		/// Matches Id case-insensitively with invariant culture over all settings. Returns the
		/// first match in depth-first order, or null when none matches.
		/// </summary>
		public SettingElement GetSettingByName(string name) {
			return AllSettingElements.FirstOrDefault(setting => setting.Id.Equals(name, StringComparison.InvariantCultureIgnoreCase));
		}
		#endregion
		#region Method (Private)
		/// <summary>
		/// Depth-first walk: a section's own settings are added before those of its subsections, so
		/// a parent's settings come before its children's in the result.
		/// </summary>
		private void GetAllSettings(List<SectionElement> sections, List<SettingElement> settings) {
			foreach (var section in sections) {
				foreach (var setting in section.Settings)
					settings.Add(setting);
				GetAllSettings(section.Sections, settings);
			}
		}
		/// <summary>
		/// Settings whose id is unknown to IdSettings are dropped. With liveValues false, those
		/// marked Live would also be dropped.
		/// </summary>
		private void GetAllReadSettings(List<SectionElement> sections, List<SettingElement> settings, bool liveValues) {
			foreach (var section in sections) {
				foreach (var setting in section.Settings) {
					var idDefinition = EnvironmentHandler.IdSettings.GetIdDefinition(setting.Id);
					if (idDefinition != null) {
						if (liveValues || !idDefinition.Live)
							settings.Add(setting);
					}
				}
				GetAllReadSettings(section.Sections, settings, liveValues);
			}
		}
		/// <summary>
		/// Skips settings with no id definition and those marked ReadOnly, recursing into
		/// subsections in the same depth-first order.
		/// </summary>
		private void GetAllWriteSettings(List<SectionElement> sections, List<SettingElement> settings) {
			foreach (var section in sections) {
				foreach (var setting in section.Settings) {
					var idDefinition = EnvironmentHandler.IdSettings.GetIdDefinition(setting.Id);
					if (idDefinition != null && !idDefinition.ReadOnly)
						settings.Add(setting);
				}
				GetAllWriteSettings(section.Sections, settings);
			}
		}
		#endregion

		#region Read / Save
		/// <summary>
		/// Deserializes into a separate instance and copies the XML-backed members across. FilePath
		/// and RequiredNodes keep their current values.
		/// </summary>
		public void Read(string filePath) {
			var icsRead = this.Deserialize<ConfigurationFileIcs4>(filePath);
			Label       = icsRead.Label;
			View        = icsRead.View;
			Edit        = icsRead.Edit;
			Info        = icsRead.Info;
			Sections    = icsRead.Sections;
			Wheelchair  = icsRead.Wheelchair;
		}
		/// <summary>
		/// Stamps LastChanged with the current user, machine and time before writing, so each save
		/// records who made it. An empty file argument means FilePath. Any exception, including one
		/// raised while stamping, is rethrown as FileException carrying the original message.
		/// </summary>
		public void Save(string file = "") {
			try {
				Info.LastChanged.Name.Value   = Environment.UserName;
				Info.LastChanged.Device.Value = Environment.MachineName;
				Info.LastChanged.Time.Value   = DateTimeMethods.DateTimeShort;
				this.Serialize<ConfigurationFileIcs4>(file.IsNullOrEmpty() ? FilePath : file);
			}
			catch (Exception ex) { throw new FileException(string.Format("Could not save file: {0}", ex.Message), true); }
		}
		#endregion
		#region Convert
		/// <summary>
		/// Copies root, info and wheelchair data from an ICS3 configuration, overwriting the
		/// matching values here. Sections and settings are not touched.
		/// </summary>
		public void Convert(ConfigurationFileIcs3 configFile) {
			SetIcs4(configFile);
			SetInfo(configFile);
			SetWheelchair(configFile);
		}
		private void SetIcs4(ConfigurationFileIcs3 configFile) {
			var ics = configFile.GetEntry("ics");
			Label = ics.Label;
			View  = ics.GetStringAttribute("viewlevel", null);
			Edit  = ics.GetStringAttribute("editlevel", null);
		}
		private void SetInfo(ConfigurationFileIcs3 configFile) {
			var info = configFile.GetEntry("ics","info");
			
			Info.Label = info.Label.Trim();
			// Missing viewlevel or editlevel attributes in the ICS3 entries fall back to 5, the
			// same default the element constructors use.
			Info.View  = info.GetByteAttribute("viewlevel", 5);
			Info.Edit  = info.GetByteAttribute("editlevel", 5);

			var version = info.GetEntry("version");
			Info.Version.Label = version.Label.Trim();
			Info.Version.View  = version.GetByteAttribute("viewlevel", 5);
			Info.Version.Edit  = version.GetByteAttribute("editlevel", 5);
			Info.Version.Value = version.Value;

			var lastchangedby   = info.GetEntry("lastchangedby");
			// ICS3 stores a single value that may have the form user@host. Both parts start as the
			// whole trimmed value, so without an '@' the name and the device are equal.
			string lastChangedByName = lastchangedby.Value.Trim();
			string lastChangedByDev  = lastchangedby.Value.Trim();
			if (lastChangedByName.Contains("@")) {
				// Splits at the first '@': "user@host" gives the name "user" and the device
				// "host".
				lastChangedByName = lastChangedByName.Substring(0, lastChangedByName.IndexOf("@"));
				lastChangedByDev  = lastChangedByDev.Substring(lastChangedByDev.IndexOf("@") + 1);
			}
			// Labels for the three last-changed children are fixed strings, not taken from ICS3.
			Info.LastChanged.Name.Label   = "Name";
			Info.LastChanged.Name.View    = lastchangedby.GetByteAttribute("viewlevel", 5);
			Info.LastChanged.Name.Edit    = lastchangedby.GetByteAttribute("editlevel", 5);
			Info.LastChanged.Name.Value   = lastChangedByName;
			Info.LastChanged.Device.Label = "Device";
			Info.LastChanged.Device.View  = lastchangedby.GetByteAttribute("viewlevel", 5);
			Info.LastChanged.Device.Edit  = lastchangedby.GetByteAttribute("editlevel", 5);
			Info.LastChanged.Device.Value = lastChangedByDev;

			var lastchanged   = info.GetEntry("lastchanged");
			Info.LastChanged.Time.Label = "Time";
			Info.LastChanged.Time.View  = lastchanged.GetByteAttribute("viewlevel", 5);
			Info.LastChanged.Time.Edit  = lastchanged.GetByteAttribute("editlevel", 5);
			Info.LastChanged.Time.Value = lastchanged.Value;
			
			var chassieid = info.GetEntry("chassieid");
			
			Info.ChassieId.Label = chassieid.Label.Trim();
			Info.ChassieId.View  = chassieid.GetByteAttribute("viewlevel", 5);
			Info.ChassieId.Edit  = chassieid.GetByteAttribute("editlevel", 5);
			Info.ChassieId.Value = chassieid.Value;

			// ICS3 history sub-entries become History elements in their original order, replacing
			// the existing list.
			var log = info.GetEntry("history");
			Info.Log.Label      = log.Label.Trim();
			Info.Log.View       = log.GetByteAttribute("viewlevel", 5);
			Info.Log.Edit       = log.GetByteAttribute("editlevel", 5);
			Info.Log.Histories  = log.SubEntries.Select(history => new HistoryElement {
				Label = history.Label.Trim(),
				View  = history.GetByteAttribute("viewlevel", 5),
				Edit  = history.GetByteAttribute("editlevel", 5),
				Value = history.Value
			}).ToList();
		}
		private void SetWheelchair(ConfigurationFileIcs3 configFile) {
			var wheelchairDefinition   = configFile.GetEntry("ics","wheelchairdefinition");
			Wheelchair.Label = wheelchairDefinition.Label.Trim();
			Wheelchair.View  = wheelchairDefinition.GetByteAttribute("viewlevel", 5);
			Wheelchair.Edit  = wheelchairDefinition.GetByteAttribute("editlevel", 5);
			// A master element is set only when the ICS3 wheelchair definition has a master
			// function and its first node is non-null. Otherwise the Master from the defaults or
			// from the read file stays.
			var masterFunction = configFile.WheelchairDefinition.Master;
			if (masterFunction != null) {
				var masterNode = masterFunction.Nodes[0];
				if (masterNode != null) {
					// SeatPluginType is fixed at 1, and SeatPlugin takes the node's model
					// revision.
					Wheelchair.Master = new WheelchairMasterElement {
						Label           = masterNode.Label.Trim(),
						NodeTypeId      = (ushort)masterNode.NodeTypeId,
						ItemNr          = masterNode.ItemNumber,
						Firmware        = (ushort)masterNode.FirmwareRevision,
						FirmwareFile    = masterNode.FirmwareFileName,
						SeatPlugin      = (ushort)masterNode.ModelRevision,
						SeatPluginType  = 1,
						SeatPluginFile  = masterNode.ModelFileName
					};
				}
			}
			// Nodes are rebuilt from scratch, so repeated Convert calls do not duplicate them.
			// Each node of each non-master function yields one element, with NodeIndex taken from
			// the function's SystemId and FunctionType from the node's Index.
			Wheelchair.Nodes.Clear();
			configFile.WheelchairDefinition.FunctionsExcludingMaster.ForEach(function => { 
				Wheelchair.Nodes.AddRange(function.Nodes.Select(node => {
					// MinFirmware and MaxFirmware both take the single ICS3 firmware revision, and
					// IdleCurrent is set to 0.
					return new WheelchairNodeElement {
						Label = node.Label.Trim(),
						NodeIndex = function.SystemId,
						FunctionId = (ushort)function.FunctionId.Value,
						FunctionType = (ushort)node.Index,
						NodeType = (ushort)node.NodeTypeId,
						ItemNr = node.ItemNumber,
						MinFirmware = (ushort)node.FirmwareRevision,
						MaxFirmware = (ushort)node.FirmwareRevision,
						FirmwareFile = node.FirmwareFileName,
						Calibration = new WheelchairNodeCalibrationElement {
							CurrentIn  = node.CalibrationCurrentIn,
							CurrentOut = node.CalibrationCurrentOut,
							Type       = (ushort)node.CalibrationType
						},
						General = new WheelchairNodeGeneralElement {
							ErrorsMask  = (uint)node.ActErrorsMask,
							IdleCurrent = 0
						},
						Specific = new WheelchairNodeSpecificElement {
							Default  = node.ActDefault,
							Min      = node.ActMin,
							Max      = node.ActMax,
							SpeedIn  = (ushort)node.ActSpeedIn,
							SpeedOut = (ushort)node.ActSpeedOut
						},
						Parameters = node.Parameters.Select(parameter => {
							// An empty target label becomes null, so XmlSerializer omits the
							// Target element. The text value is converted with ToInt, passing 0 as
							// the default.
							return new ParameterElement {
								Target = parameter.TargetLabel.IsNullOrEmpty() ? null : parameter.TargetLabel,
								Signed = parameter.Signed,
								Id     = parameter.Label,
								Value  = parameter.Value.ToInt(0)
							};
						}).ToList()
					};
				}).ToList());
			});
		}
		#endregion
		#region Get
		/// <summary>
		/// Returns the first node matching all three keys, or null if none matches.
		/// </summary>
		public WheelchairNodeElement GetNode(uint nodeIndex, uint functionId, uint nodeType) {
			return Wheelchair.Nodes.FirstOrDefault(node => node.NodeIndex == nodeIndex && node.FunctionId == functionId && node.NodeType == nodeType);
		}
		#endregion

		#region Write TLV
		/// <summary>
		/// Builds the TLV bytes with ConvertPnp and writes them to path.
		/// </summary>
		public void WriteTlv(string path, List<uint> requiredNodes = null) {
			path.FileWriteBinary(ConvertPnp(requiredNodes));
		}
		/// <summary>
		/// Emits top-level composites in a fixed order: tag 0x00 for the master, tag 0x01 for
		/// required nodes, then one tag 0x02 per wheelchair node. A null requiredNodes list becomes
		/// empty and still produces an empty 0x01 composite. The list used is kept in
		/// RequiredNodes.
		/// </summary>
		public List<byte> ConvertPnp(List<uint> requiredNodes = null) {
			if (requiredNodes == null)
				requiredNodes = new List<uint>();

			RequiredNodes = requiredNodes;

			List<byte> bytes = new List<byte>();
			List<byte> bytesMasterTlv = new List<byte>();
			// The master composite holds firmware, seat plugin type and seat plugin, in that
			// order. ReadTlv skips this composite.
			bytesMasterTlv.AddRange(TlvEntry.CreateUnsignedIntTlv(Wheelchair.Master.Firmware).ToBytes());
			bytesMasterTlv.AddRange(TlvEntry.CreateUnsignedIntTlv(Wheelchair.Master.SeatPluginType).ToBytes());
			bytesMasterTlv.AddRange(TlvEntry.CreateUnsignedIntTlv(Wheelchair.Master.SeatPlugin).ToBytes());
			bytes.AddRange(new TlvEntry(TlvIdentifierClass.ContextSpecific, TlvIdentifierMeaning.Composite, 0x00, bytesMasterTlv).ToBytes());
			List<byte> bytesRequiredNodes = new List<byte>();
			requiredNodes.ForEach(node => {
				bytesRequiredNodes.AddRange(TlvEntry.CreateUnsignedIntTlv(node).ToBytes());
			});
			bytes.AddRange(new TlvEntry(TlvIdentifierClass.ContextSpecific, TlvIdentifierMeaning.Composite, 0x01, bytesRequiredNodes).ToBytes());
			foreach (var node in Wheelchair.Nodes) {
				List<byte> bytesNodeList = new List<byte>();
				// The node index keeps its low five bits and has the top three set. NodeIndex 3
				// gives 0xE0 | 0x03 = 0xE3, and ReadTlv masks with 0x1F to recover 3. An index of
				// 35 is also written as 0xE3.
				bytesNodeList.AddRange(TlvEntry.CreateUnsignedIntTlv(((uint)0xE0) | ((uint)(node.NodeIndex & ((uint)0x1F)))).ToBytes());
				bytesNodeList.AddRange(TlvEntry.CreateUnsignedIntTlv(node.FunctionId).ToBytes());
				bytesNodeList.AddRange(TlvEntry.CreateUnsignedIntTlv(node.FunctionType).ToBytes());
				bytesNodeList.AddRange(TlvEntry.CreateUnsignedIntTlv(node.NodeType).ToBytes());
				// The fifth value is the actuator type looked up from NodeType and ItemNr. ReadTlv
				// skips this position.
				bytesNodeList.AddRange(TlvEntry.CreateUnsignedIntTlv(EnvironmentHandler.GlobalSettings.GetActuatorType(node.NodeType, node.ItemNr)).ToBytes());
				// These seven primitive values are read back by position, so their order must not
				// change.
				bytesNodeList.AddRange(TlvEntry.CreateUnsignedIntTlv(node.MinFirmware).ToBytes());
				bytesNodeList.AddRange(TlvEntry.CreateUnsignedIntTlv(node.MaxFirmware).ToBytes());

				List<byte> bytesNodeGeneral = new List<byte>();
				bytesNodeGeneral.AddRange(TlvEntry.CreateUnsignedIntTlv(node.General.ErrorsMask).ToBytes());
				bytesNodeGeneral.AddRange(TlvEntry.CreateUnsignedIntTlv(node.General.IdleCurrent).ToBytes());
				bytesNodeList.AddRange(new TlvEntry(TlvIdentifierClass.ContextSpecific, TlvIdentifierMeaning.Composite, 0x03, bytesNodeGeneral).ToBytes());

				List<byte> bytesNodeSpecific = new List<byte>();
				// Specific values are written signed in the order Min, Max, Default, SpeedIn,
				// SpeedOut, which is the order ReadTlv reads them by position.
				bytesNodeSpecific.AddRange(TlvEntry.CreateSignedIntTlv(node.Specific.Min).ToBytes());
				bytesNodeSpecific.AddRange(TlvEntry.CreateSignedIntTlv(node.Specific.Max).ToBytes());
				bytesNodeSpecific.AddRange(TlvEntry.CreateSignedIntTlv(node.Specific.Default).ToBytes());
				bytesNodeSpecific.AddRange(TlvEntry.CreateSignedIntTlv(node.Specific.SpeedIn).ToBytes());
				bytesNodeSpecific.AddRange(TlvEntry.CreateSignedIntTlv(node.Specific.SpeedOut).ToBytes());
				bytesNodeList.AddRange(new TlvEntry(TlvIdentifierClass.ContextSpecific, TlvIdentifierMeaning.Composite, 0x04, bytesNodeSpecific).ToBytes());

				List<byte> bytesParameters = new List<byte>();
				foreach (var parameter in node.Parameters) {
					// Each parameter is three values: the numeric parameter id looked up by node
					// type and name, the constant 2, and the value cast to uint. ReadTlv groups
					// them in threes and ignores the middle one.
					bytesParameters.AddRange(TlvEntry.CreateUnsignedIntTlv(EnvironmentHandler.GlobalSettings.GetParameter((uint)node.NodeType, parameter.Id).Id).ToBytes());
					bytesParameters.AddRange(TlvEntry.CreateUnsignedIntTlv(2u).ToBytes());
					bytesParameters.AddRange(TlvEntry.CreateUnsignedIntTlv((uint)parameter.Value).ToBytes());
				}
				bytesNodeList.AddRange(new TlvEntry(TlvIdentifierClass.ContextSpecific, TlvIdentifierMeaning.Composite, 0x05, bytesParameters).ToBytes());
				bytes.AddRange(new TlvEntry(TlvIdentifierClass.ContextSpecific, TlvIdentifierMeaning.Composite, 0x02, bytesNodeList).ToBytes());
			}
			return bytes;
		}
		/// <summary>
		/// Parses a TLV file into a new configuration built by the private constructor, so FilePath
		/// is null and members not in the TLV keep their defaults. Every top-level entry must be a
		/// context-specific composite. Tag 0x01 fills RequiredNodes, tag 0x02 adds one wheelchair
		/// node, and tag 0x00 and any other tag are skipped.
		/// </summary>
		public static ConfigurationFileIcs4 ReadTlv(string path) {
			ConfigurationFileIcs4 configFile = new ConfigurationFileIcs4();
			List<byte> bytes = path.FileReadBinary();
			bool error = false;
			List<TlvEntry> entries = TlvEntry.ConstructEntries(bytes,ref error);
			if (error) throw new FileException("TLV file is invalid", true);
			foreach (TlvEntry entry in entries) {
				if (entry.Class != TlvIdentifierClass.ContextSpecific || !entry.IsComposit) {
					throw new FileException(string.Format("TLV required nodes contains invalid data: {0}", entry), true);
				}
				List<TlvEntry> entriesTlv = entry.Entries(ref error);
				if (error) throw new FileException("TLV contains invalid data", true);
				switch (entry.Tag) {
					case 0x01:
						foreach (var entryTlv in entriesTlv) {
							// Each required node must be a primitive private-class entry with tag
							// 0 and exactly one value byte, so only values 0 to 255 can be read
							// back.
							if (entryTlv.Class != TlvIdentifierClass.Private || entryTlv.IsComposit || entryTlv.Tag != 0 || entryTlv.Value.Count != 1) throw new FileException(string.Format("TLV required nodes contains invalid data: {0}", entryTlv), true);
							configFile.RequiredNodes.Add((uint)entryTlv.Value[0]);
						}
						break;
					case 0x02:
						var wchn = new WheelchairNodeElement();
						// Positions 0 to 6 are the primitive node values in the order ConvertPnp
						// writes them, and position 4 is skipped. The continue statements advance
						// the for loop, so only entries from position 7 on reach the composite
						// handling below.
						for (int i=0; i < entriesTlv.Count; i++) {
							var entryTlv = entriesTlv[i];
							switch (i) {
								case 0:
									// The mask drops the high bits that ConvertPnp sets, so 0xE3
									// gives 3.
									wchn.NodeIndex = (ushort)(TlvEntry.CreateUnsignedIntValue(entryTlv) & ((uint)0x1F));
									continue;
								case 1:
									wchn.FunctionId = (ushort)TlvEntry.CreateUnsignedIntValue(entryTlv);
									continue;
								case 2:
									wchn.FunctionType = (ushort)TlvEntry.CreateUnsignedIntValue(entryTlv);
									continue;
								case 3:
									wchn.NodeType = (ushort)TlvEntry.CreateUnsignedIntValue(entryTlv);
									continue;
								case 4:
									continue;
								case 5:
									wchn.MinFirmware = (ushort)TlvEntry.CreateUnsignedIntValue(entryTlv);
									continue;
								case 6:
									wchn.MaxFirmware = (ushort)TlvEntry.CreateUnsignedIntValue(entryTlv);
									continue;
							}
							// Entries after position 6 must be context-specific composites. Tags
							// other than 0x03, 0x04 and 0x05 are ignored.
							if (entryTlv.Class != TlvIdentifierClass.ContextSpecific || !entryTlv.IsComposit) {
								throw new FileException(string.Format("TLV required nodes contains invalid data: {0}", entryTlv), true);
							}
							var innerEntriesTlev = entryTlv.Entries(ref error);
							switch (entryTlv.Tag) {
								case 0x03:
									// General values are positional: the errors mask first, then
									// the idle current. Any further entries are ignored.
									for (int j=0; j < innerEntriesTlev.Count; j++) {
										var iEntryTlev = innerEntriesTlev[j];
										switch (j) {
											case 0:
												wchn.General.ErrorsMask = TlvEntry.CreateUnsignedIntValue(iEntryTlev);
												continue;
											case 1:
												wchn.General.IdleCurrent = TlvEntry.CreateUnsignedIntValue(iEntryTlev);
												continue;
										}
									}
									continue;
								case 0x04:
									for (int j=0; j < innerEntriesTlev.Count; j++) {
										TlvEntry iEntryTlev = innerEntriesTlev[j];
										switch (j) {
											case 0:
												wchn.Specific.Min = TlvEntry.CreateSignedIntValue(iEntryTlev);
												continue;
											case 1:
												wchn.Specific.Max = TlvEntry.CreateSignedIntValue(iEntryTlev);
												continue;
											case 2:
												wchn.Specific.Default = TlvEntry.CreateSignedIntValue(iEntryTlev);
												continue;
											case 3:
												// Speeds are read as signed values and cast to
												// ushort to fit the ushort properties.
												wchn.Specific.SpeedIn = (ushort)TlvEntry.CreateSignedIntValue(iEntryTlev);
												continue;
											case 4:
												wchn.Specific.SpeedOut = (ushort)TlvEntry.CreateSignedIntValue(iEntryTlev);
												continue;
										}
									}
									continue;
								case 0x05:
									var parameter = new ParameterElement();
									// Entries come in triples of id, constant and value. A triple
									// is stored when the next one starts, at j = 3, 6 and so on,
									// and the last one after the loop, so six entries give two
									// parameters. The id is turned back into a name through
									// GlobalSettings, using the node type read earlier.
									for (int j=0; j < innerEntriesTlev.Count; j++) {
										TlvEntry iEntryTlev = innerEntriesTlev[j];
										switch (j % 3) {
											case 0:
												if (j > 0) {
													wchn.Parameters.Add(parameter);
													parameter = new ParameterElement();
												}
												parameter.Id = EnvironmentHandler.GlobalSettings.GetParameter((uint)wchn.NodeType, TlvEntry.CreateUnsignedIntValue(iEntryTlev)).Name;
												continue;
											case 2:
												parameter.Value = (int)TlvEntry.CreateUnsignedIntValue(iEntryTlev);
												continue;
										}
									}
									// The final parameter is added even when the composite is
									// empty, which gives one ParameterElement with its defaults.
									wchn.Parameters.Add(parameter);
									continue;
							}
						}
						configFile.Wheelchair.Nodes.Add(wchn);
						break;
					case 0x00:
						break;
				}
			}
			return configFile;
		}
		#endregion
	}

	/// <summary>
	/// A history entry. Label, View and Edit are attributes and Value is the element text. View and
	/// Edit default to 5, like the other elements here.
	/// </summary>
	[ClassName("HistoryElement")]
	public class HistoryElement {
		public HistoryElement() {
			Label = string.Empty;
			View  = 5;
			Edit  = 5;
			Value = string.Empty;
		}

		[XmlAttribute]
		public string Label { get; set; }
		[XmlAttribute]
		public byte View { get; set; }
		[XmlAttribute]
		public byte Edit { get; set; }
		[XmlText]
		public string Value { get; set; }
	}

	/// <summary>
	/// Groups the version, chassis id, last-changed and log children. The constructor creates all
	/// of them, so SetInfo and Save can assign into them without null checks.
	/// </summary>
	[ClassName("InfoElement")]
	public class InfoElement {
		public InfoElement() {
			Label       = String.Empty;
			View        = 5;
			Edit        = 5;
			Version     = new StringAttElement();
			ChassieId   = new StringAttElement();
			LastChanged = new LastChangedElement();
			Log         = new LogElement();
		}

		[XmlAttribute]
		public string Label { get; set; }
		[XmlAttribute]
		public byte View { get; set; }
		[XmlAttribute]
		public byte Edit { get; set; }
		[XmlElement]
		public StringAttElement Version { get; set; }
		[XmlElement]
		public StringAttElement ChassieId { get; set; }
		[XmlElement]
		public LastChangedElement LastChanged { get; set; }
		[XmlElement]
		public LogElement Log { get; set; }
	}

	/// <summary>
	/// Same layout as the string elements, but the text value is an int that defaults to 0.
	/// </summary>
	[ClassName("IntAttElement")]
	public class IntAttElement {
		public IntAttElement() {
			Label = string.Empty;
			View  = 5;
			Edit  = 5;
			Value = 0;
		}

		[XmlAttribute]
		public string Label { get; set; }
		[XmlAttribute]
		public byte View { get; set; }
		[XmlAttribute]
		public byte Edit { get; set; }
		[XmlText]
		public int Value { get; set; }
	}

	/// <summary>
	/// Splits the last change into Name, Device and Time children, which Save refreshes on each
	/// write.
	/// </summary>
	[ClassName("LastChangedElement")]
	public class LastChangedElement {
		public LastChangedElement() {
			Label  = String.Empty;
			View   = 5;
			Edit   = 5;
			Name   = new StringAttElement();
			Device = new StringAttElement();
			Time   = new StringAttElement();
		}

		[XmlAttribute]
		public string Label { get; set; }
		[XmlAttribute]
		public byte View { get; set; }
		[XmlAttribute]
		public byte Edit { get; set; }
		[XmlElement]
		public StringAttElement Name { get; set; }
		[XmlElement]
		public StringAttElement Device { get; set; }
		[XmlElement]
		public StringAttElement Time { get; set; }
	}

	/// <summary>
	/// Each entry in Histories is serialized as a repeated History element.
	/// </summary>
	[ClassName("LogElement")]
	public class LogElement {
		public LogElement() {
			Label     = String.Empty;
			View      = 5;
			Edit      = 5;
			Histories = new List<HistoryElement>();
		}

		[XmlAttribute]
		public string Label { get; set; }
		[XmlAttribute]
		public byte View { get; set; }
		[XmlAttribute]
		public byte Edit { get; set; }
		[XmlElement("History")]
		public List<HistoryElement> Histories { get; set; }
	}

	/// <summary>
	/// The default Target is an empty string, while SetWheelchair uses null for an empty target.
	/// ToString formats as "Id: Value".
	/// </summary>
	[ClassName("ParameterElement")]
	public class ParameterElement {
		public ParameterElement() {
			Target = string.Empty;
			Signed = true;
			Id     = string.Empty;
			Value  = 0;
		}

		public override string ToString() {
			return string.Format("{0}: {1}", Id, Value);
		}

		[XmlElement]
		public string Target { get; set; }
		[XmlElement]
		public bool Signed { get; set; }
		[XmlElement]
		public string Id { get; set; }
		[XmlElement]
		public int Value { get; set; }
	}

	/// <summary>
	/// Sections nest recursively through Sections, and the setting walks in ConfigurationFileIcs4
	/// traverse this tree. Notes and Tables are serialized but not read by those walks.
	/// </summary>
	[ClassName("SectionElement")]
	public class SectionElement {
		public SectionElement() {
			Label    = String.Empty;
			View     = 5;
			Edit     = 5;
			Notes    = new List<AttributesElement>();
			Settings = new List<SettingElement>();
			Sections = new List<SectionElement>();
			Tables   = new List<TableElement>();
		}

		public override string ToString() {
			return string.Format("{0} ({1} settings and {2} sections)", Label, Settings.Count, Sections.Count);
		}

		[XmlAttribute]
		public string Label { get; set; }
		[XmlAttribute]
		public byte View { get; set; }
		[XmlAttribute]
		public byte Edit { get; set; }
		[XmlElement("Note")]
		public List<AttributesElement> Notes { get; set; }
		[XmlElement("Setting")]
		public List<SettingElement> Settings { get; set; }
		[XmlElement("Section")]
		public List<SectionElement> Sections { get; set; }
		[XmlElement("Table")]
		public List<TableElement> Tables { get; set; }
	}

	/// <summary>
	/// One labelled bit of a setting. Unlike the other elements, its View and Edit are uint, and
	/// its Label defaults to "Label".
	/// </summary>
	public class SettingBitmask {
		public SettingBitmask() {
			Bit   = 0;
			Label = "Label";
			View  = 5;
			Edit  = 5;
		}

		public override string ToString() {
			return string.Format("{0}: {1}", Bit, Label);
		}

		[XmlAttribute]
		public int Bit { get; set; }
		[XmlAttribute]
		public string Label { get; set; }
		[XmlAttribute]
		public uint View { get; set; }
		[XmlAttribute]
		public uint Edit { get; set; }
	}
}
