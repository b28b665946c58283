/*
 * Represents one node of a parsed configuration tree: raw key/value pairs in Attributes become
 * typed properties in Initialize, which inherits view and edit levels from the parent. For
 * position, bitmask, range, scale and unit, an absent attribute falls back to the parent's own
 * stored setting. Values are kept as strings, and DisplayedValue with the Calculate methods
 * converts between a raw register word and a scaled, optionally signed number picked out by a
 * bitmask. That word is either this entry's Value or, when ToTargetLabel is set, another entry
 * found through the owning ConfigurationFileIcs3. Fill Attributes, then call Initialize, then
 * Initialize2, which reads DisplayedValue and resolves copy links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MiriRio
{
    [ClassName("ConfigurationFileEntry")]
    public class ConfigurationFileEntry
    {
        /// <summary>
        /// Guards Initialize so its body runs once per entry, even though every child also
        /// initializes its parent before itself.
        /// </summary>
        private bool Initialized { get; set; }
        private ConfigurationFileIcs3 _configurationFile;
        public ConfigurationFileEntry Parent { get; set; }
        public List<ConfigurationFileEntry> SubEntries { get; set; }
        public List<string> Level { get; private set; }
        public LorvatixLabel UiLabel { get; set; }
        public string LevelString { get; private set; }
        public string IcsSubGroup { get; private set; }
        public string Name { get; private set; }
        public string Value { get; set; }
        public string NoteValue
        {
            get
            {
                // Flattens the value onto one line by trimming it and turning carriage returns,
                // line feeds and tabs into spaces; a null or empty Value gives an empty string.
                var prepared = Value.IsNullOrEmpty() ? String.Empty : Value.Trim().Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
                return prepared.IsNullOrEmpty() ? String.Empty : prepared;
            }
        }
        public List<KeyValuePair<string, string>> ComboOptions { get; set; }
        public NodeTypeParameter GetAsParameter { get; private set; }

        public string OriginalValue { get; set; }
        /// <summary>
        /// Without ToTargetLabel this is this entry's own Value. With it, the value is decoded from
        /// the target entry's raw word using this entry's Bitmask, Signed and Scale, so several
        /// entries can each show one bit field of the same target.
        /// </summary>
        public string DisplayedValue
        {
            get
            { 
                var tt = ToTargetLabel;
                if (tt.IsNullOrEmpty())
                {
                    // An untyped entry whose Value is exactly "32000" (the IgnoreValue key) is
                    // shown as IgnoreValue's text instead.
                    return (Type.IsNullOrEmpty() && Value.Equals(IgnoreValue.Key.ToString())) ? IgnoreValue.Value : Value;
                }
                else
                {
                    var targetEntry = _configurationFile.FindTargetEntryValue(tt);
                    if (targetEntry == null)
                        return String.Empty;
                    var targetValueValue = (uint)targetEntry.Value.ToInt();
                    var nodeTypeParameter = targetEntry.GetAsParameter;
                    if (nodeTypeParameter != null)
                    {
                        // Narrows the target word to the width of the target's parameter type: 8
                        // bits for byte or char, 24 bits for byte3, and 16 bits for any other type
                        // or when the target is not a parameter.
                        switch (nodeTypeParameter.Type)
                        {
                            case "byte" :
                            case "char" :
                                targetValueValue = targetValueValue & 0x000000FF;
                                break;
                            case "byte3":
                                targetValueValue = targetValueValue & 0x00FFFFFF;
                                break;
                            default :
                                targetValueValue = targetValueValue & 0x0000FFFF;
                                break;
                        }
                    }
                    else
                    {
                        targetValueValue = targetValueValue & 0x0000FFFF;
                    }
                    return CalculateValue(targetValueValue, Bitmask, Signed, Scale).ToString();
                }
            }
            set
            {
                var tt = ToTargetLabel;
                if (tt.IsNullOrEmpty())
                {
                    Value = value;
                }
                else
                {
                    var targetEntry = _configurationFile.FindTargetEntryValue(tt);
                    if (targetEntry == null)
                        return;
                    // Encodes the new number into the target's existing word, so the target bits
                    // outside this entry's Bitmask keep their current values.
                    targetEntry.Value = CalculateNewTargetValue(targetEntry.Value.ToInt(), value.ToInt(), Bitmask, Signed, Scale).ToString();
                }
            }
        }
        public ushort LastReadValue { get; set; }
        public List<KeyValuePair<string, string>> Attributes { get; set; }
        public string Default { get; private set; }
        public string Label { get; private set; }
        public string ButtonLabel { get; private set; }
        public string LabelToDisplay { get; private set; }
        public string CopyId { get; private set; }
        public string CopyFrom { get; private set; }
        public string CopyTo { get; private set; }
        public List<ConfigurationFileEntry> CopyFromEntry { get; private set; }
        public List<ConfigurationFileEntry> CopyToEntry { get; private set; }
        public string TargetLabel { get; private set; }
        public string ToTargetLabel { get; private set; }
        public List<string> TableLabels { get; private set; }
        public int ViewLevel { get; private set; }
        public int EditLevel { get; private set; }
        public uint Id { get; private set; }
        public uint IdOrParameterId { get; private set; }
        public int SystemId { get; private set; }
        public string NodeType { get; private set; }
        public uint NodeTypeId { get; private set; }
        /// <summary>
        /// These Defined/This pairs implement the fallback: the public getter uses the parent's
        /// stored value, not the parent's own inherited result, so it looks up only one level. An
        /// absent attribute needs a non-null Parent.
        /// </summary>
        private bool XDefined { get; set; }
        private Int32 XThis { get; set; }
        public Int32 X
        {
            get { return (XDefined ? XThis : Parent.XThis); }
        }
        private bool YDefined { get; set; }
        private Int32 YThis { get; set; }
        public Int32 Y
        {
            get { return (YDefined ? YThis : Parent.YThis); }
        }
        private bool BitmaskDefined { get; set; }
        private UInt16 BitmaskThis { get; set; }
        public UInt16 Bitmask
        {
            get { return (BitmaskDefined ? BitmaskThis : Parent.BitmaskThis); }
        }
        private bool MinDefined { get; set; }
        private Int32 MinThis { get; set; }
        public Int32 Min
        {
            get { return (MinDefined ? MinThis : Parent.MinThis); }
        }
        private bool MaxDefined { get; set; }
        private Int32 MaxThis { get; set; }
        public Int32 Max
        {
            get { return (MaxDefined ? MaxThis : Parent.MaxThis); }
        }
        private bool ScaleDefined { get; set; }
        private double ScaleThis { get; set; }
        public double Scale
        {
            get { return (ScaleDefined ? ScaleThis : Parent.ScaleThis); }
        }
        public bool Signed { get; private set; }
        private bool UnitDefined { get; set; }
        private String UnitThis { get; set; }
        public String Unit
        {
            get { return (UnitDefined ? UnitThis : Parent.UnitThis); }
        }
        public bool LiveValue { get; private set; }
        public bool LiveValueRead { get; set; }
        public bool IsTable { get; set; }
        public bool IsRowOfTable { get; private set; }
        public string Type { get; private set; }
        public Int32 ItemNumber { get; private set; }
        /// <summary>
        /// Shared marker pair: the calculation methods pass the raw number 32000 through unscaled,
        /// and DisplayedValue shows it as "--".
        /// </summary>
        public static KeyValuePair<long, string> IgnoreValue = new KeyValuePair<long,string>(32000, "--");

        /// <summary>
        /// Example: level ["A","B","C"] gives LevelString "ABC" and IcsSubGroup "B"; a one-element
        /// level uses that element, and an empty level gives an empty IcsSubGroup.
        /// </summary>
        public ConfigurationFileEntry(ConfigurationFileIcs3 configurationFile, string name, List<string> level, ConfigurationFileEntry parent)
        {
            _configurationFile = configurationFile;
            Name = name;
            Value = string.Empty;
            Level = level;
            var stringBuilder = new StringBuilder();
            foreach (var l in Level)
                stringBuilder.Append(l);
            LevelString = stringBuilder.ToString();
            IcsSubGroup = Level.Count > 0 ? Level[Level.Count > 1 ? 1 : 0] : string.Empty;
            ComboOptions = new List<KeyValuePair<string, string>>();
            Attributes = new List<KeyValuePair<string, string>>();
            SubEntries = new List<ConfigurationFileEntry>();
            Parent = parent;
        }

        public string GetStringAttribute(string name, string defaultValue)
        {
            // Returns the value of the first attribute whose key matches case-insensitively, after
            // two character replacements, or defaultValue when no key matches.
            return !Attributes.Any(a => a.Key.Equals(name, StringComparison.InvariantCultureIgnoreCase)) ? defaultValue : Attributes.First(a => a.Key.Equals(name, StringComparison.InvariantCultureIgnoreCase)).Value.Replace("°", "°").Replace("Â", string.Empty);
        }

        public Int32 GetIntAttribute(string name, Int32 defaultValue)
        {
            // When no key matches, FirstOrDefault yields a default pair whose Value is null, which
            // goes to the conversion helper together with the fallback. With duplicate keys, the
            // first one wins.
            return Attributes.FirstOrDefault(a => a.Key.Equals(name, StringComparison.InvariantCultureIgnoreCase)).Value.ToInt(defaultValue);
        }

        public Byte GetByteAttribute(string name, Byte defaultValue)
        {
            return Attributes.FirstOrDefault(a => a.Key.Equals(name, StringComparison.InvariantCultureIgnoreCase)).Value.ToByte(defaultValue);
        }

        public UInt32 GetUintAttribute(string name, UInt32 defaultValue)
        {
            return Attributes.FirstOrDefault(a => a.Key.Equals(name, StringComparison.InvariantCultureIgnoreCase)).Value.ToUint(defaultValue);
        }

        public UInt16 GetUshortAttribute(string name, UInt16 defaultValue)
        {
            return Attributes.FirstOrDefault(a => a.Key.Equals(name, StringComparison.InvariantCultureIgnoreCase)).Value.ToUshort(defaultValue);
        }

        public Double GetDoubleAttribute(string name, Double defaultValue)
        {
            return Attributes.FirstOrDefault(a => a.Key.Equals(name, StringComparison.InvariantCultureIgnoreCase)).Value.ToDouble(defaultValue);
        }
        
        /// <summary>
        /// Parents are initialized first because the level defaults, IsRowOfTable and the parameter
        /// lookup read values from Parent and Parent.Parent.
        /// </summary>
        public void Initialize()
        {
            if (Initialized) return;
            if (Parent != null && !Parent.Initialized)
                Parent.Initialize();

            // Without the attribute, levels come from the parent; a root entry defaults to 5.
            ViewLevel = GetIntAttribute("viewlevel", Parent != null ? Parent.ViewLevel : 5);
            EditLevel = GetIntAttribute("editlevel", Parent != null ? Parent.EditLevel : 5);
            Default = GetStringAttribute("Default", string.Empty);
            Label = GetStringAttribute("label", Name);
            ButtonLabel = GetStringAttribute("bLabel", Name);
            CopyId = GetStringAttribute("CopyID", string.Empty);
            CopyFrom = GetStringAttribute("cFrom", string.Empty);
            CopyTo = GetStringAttribute("cTo", string.Empty);
            TargetLabel = GetStringAttribute("targetlabel", string.Empty);
            ToTargetLabel = GetStringAttribute("totargetlabel", string.Empty);

            // Sorted by key as strings, so clabel1, clabel10 and clabel2 come out in that order,
            // not numerically.
            TableLabels = Attributes.Any(a => a.Key.StartsWith("clabel", StringComparison.InvariantCultureIgnoreCase)) ? 
                Attributes.Where(a => a.Key.StartsWith("clabel", StringComparison.InvariantCultureIgnoreCase)).OrderBy(b => b.Key).Select(c => c.Value).ToList() 
                : new List<string>();
            // Uses "id" first, then "savedbyid", then 0.
            Id = GetUintAttribute("id", GetUintAttribute("savedbyid", 0));
            SystemId = GetIntAttribute("systemid", 0);
            NodeType = GetStringAttribute("nodetype", string.Empty);
            NodeTypeId = GetUintAttribute("nodetypeid", 0);
            // The Defined flags record whether the attribute is present, which the inheriting
            // getters need, because the This value already holds a default either way.
            XDefined = Attributes.Any(a => a.Key.Equals("x", StringComparison.InvariantCultureIgnoreCase));
            XThis = GetIntAttribute("x", 0);
            YDefined = Attributes.Any(a => a.Key.Equals("y", StringComparison.InvariantCultureIgnoreCase));
            YThis = GetIntAttribute("y", 0);
            BitmaskDefined = Attributes.Any(a => a.Key.Equals("bitmask", StringComparison.InvariantCultureIgnoreCase));
            BitmaskThis = GetUshortAttribute("bitmask", 0xFFFF);
            MinDefined = Attributes.Any(a => a.Key.Equals("min", StringComparison.InvariantCultureIgnoreCase));
            MinThis = GetIntAttribute("min", -32767);
            MaxDefined = Attributes.Any(a => a.Key.Equals("max", StringComparison.InvariantCultureIgnoreCase));
            MaxThis = GetIntAttribute("max", 0xFFFF);
            ScaleDefined = Attributes.Any(a => a.Key.Equals("scale", StringComparison.InvariantCultureIgnoreCase));
            ScaleThis = GetDoubleAttribute("scale", 1);
            UnitDefined = Attributes.Any(a => a.Key.Equals("unit", StringComparison.InvariantCultureIgnoreCase));
            UnitThis = GetStringAttribute("unit", "");
            LiveValue = GetIntAttribute("live", 0) == 1;
            Type = GetStringAttribute("type", string.Empty);
            IsTable = Type.Equals("table", StringComparison.InvariantCultureIgnoreCase);
            // Only a non-table child of a table is a row.
            IsRowOfTable = !IsTable && Parent != null && Parent.IsTable;
            ItemNumber = GetIntAttribute("itemnr", 0);
            // Item numbers of 999999 or more are treated as unset.
            if (ItemNumber >= 999999)
                ItemNumber = 0;
            // Only an entry named Parameter inside Parameters inside Node is looked up in the
            // global parameter list. The lookup uses the node's NodeTypeId when it lies between 1
            // and 998, and the NodeType string otherwise.
            if (Name.Equals("Parameter", StringComparison.InvariantCultureIgnoreCase)
                && Parent != null && Parent.Name.Equals("Parameters", StringComparison.InvariantCultureIgnoreCase) 
                && Parent.Parent != null && Parent.Parent.Name.Equals("Node", StringComparison.InvariantCultureIgnoreCase))
            {
                var type = Parent.Parent.NodeTypeId;
                if (type > 0 && type < 999)
                    GetAsParameter = EnvironmentHandler.GlobalSettings.GetParameter(type, Label);
                else
                    GetAsParameter = EnvironmentHandler.GlobalSettings.GetParameter(Parent.Parent.NodeType, Label);
            }
            else
            {
                GetAsParameter = null;
            }

            LabelToDisplay = Label;
            if (GetAsParameter != null)
            {
                var name = GetAsParameter.Name;
                if (name.IsNotNullOrEmpty())
                    LabelToDisplay = name;
            }

            // Example: Id 0 or 1200 falls outside 1..998, so the parameter's Id is used if a
            // parameter was found; otherwise Id stays.
            IdOrParameterId = Id;
            if (Id <= 0 || Id >= 999)
            {
                if (GetAsParameter != null)
                    IdOrParameterId = GetAsParameter.Id;
            }

            // An explicit "signed" attribute of 1 always wins. With no target, the default is
            // unsigned only for a non-parameter entry with its own bitmask. With a found target,
            // the default is unsigned when a bitmask is defined or the target's value is not
            // negative.
            var tt = ToTargetLabel;
            if (tt.IsNullOrEmpty())
            {
                Signed = GetIntAttribute("signed", (GetAsParameter == null && BitmaskDefined) ? 0 : 1) == 1;
            }
            else
            {
                var targetEntry = _configurationFile.FindTargetEntryValue(tt);
                if (targetEntry == null)
                {
                    Signed = GetIntAttribute("signed", (GetAsParameter == null && BitmaskDefined) ? 0 : 1) == 1;
                }
                else
                {
                    Signed = GetIntAttribute("signed", (BitmaskDefined || targetEntry.Value.ToInt() >= 0) ? 0 : 1) == 1;
                }
            }

            Initialized = true;   
        }

        /// <summary>
        /// Must follow Initialize, since DisplayedValue needs ToTargetLabel, Bitmask, Signed and
        /// Scale; OriginalValue snapshots the value shown at load time.
        /// </summary>
        public void Initialize2()
        {
            OriginalValue = DisplayedValue;
            CopyFromEntry = _configurationFile.FindCopyIdEntry(CopyFrom);
            CopyToEntry = _configurationFile.FindCopyIdEntry(CopyTo);
        }

        public Int32 CalculateValueFromReadSetting(UInt16 value)
        {
            return CalculateValue(value, Bitmask, Signed, Scale);
        }

        /// <summary>
        /// Decodes the bits of targetValue selected by bitmask. A zero bitmask gives 0. In signed
        /// mode, the highest set bit of the mask is taken as the sign bit.
        /// </summary>
        public static Int32 CalculateValue(UInt32 targetValue, UInt32 bitmask, bool signed, double scale)
        {
          if (bitmask == 0) return 0;
          var __ReadValue = (UInt32)(targetValue & bitmask);
          if (signed)
          {
            string bin1 = Convert.ToString(__ReadValue, 2).TrimStart(new[] { '0' });
            string bin2 = Convert.ToString(bitmask, 2).TrimStart(new[] { '0' });
            // The sign bit is clear when the masked value has fewer binary digits than the mask.
            // Example: mask 0xFF, value 5 has 3 digits against 8, so it returns round(5 × scale),
            // away from zero; a zero value also lands here.
            if (bin1.Length < bin2.Length)// binaryValue starts with a 0
            {
              if (__ReadValue != 32000)
                  return (int)Math.Round(__ReadValue * scale, MidpointRounding.AwayFromZero);
              else
                  return (int)__ReadValue;
            }
            else
            {
              // Example: mask 0xFF and value 0x85 give sign bit 128; the bits after the top one
              // give 5, and 5 − 128 = −123, times scale, truncated toward zero.
              UInt32 _signBit = (UInt32)Math.Pow(2, bin2.Length - 1);
              var _value = (int)((bin1.Length > 1 ? Convert.ToInt32(bin1.Substring(1, bin1.Length - 1), 2) : 0) - _signBit) * scale;
              return (int)_value;
            }
          }
          // The unsigned path scales and truncates toward zero, except for 32000, which is
          // returned unchanged.
          return (__ReadValue != 32000 ? (int)(__ReadValue * scale) : (int)__ReadValue);
        }

        /// <summary>
        /// Builds the word to write back: it keeps readValue's bits outside Bitmask and inserts
        /// Value divided by Scale. Example: read 0xAB12, mask 0x00FF, Value −10, Scale 1 gives
        /// 0xAB00 | 0xF6 = 0xABF6.
        /// </summary>
        public UInt16 CalculateValueToWriteFromReadSetting(UInt16 readValue)
        {
            UInt16 bitmask = this.Bitmask;
            ushort val = ((UInt16)(readValue & ~bitmask));
            int value = Value.ToInt();
            if (value != 32000)
              value = (int)Math.Round(value / Scale, MidpointRounding.AwayFromZero);
            return (ushort)(val | (Signed ? (int)((Int16)(value & bitmask)) : (int)((UInt16)(value & bitmask))));
        }

        /// <summary>
        /// Same encoding as the method above, but with explicit parameters and the target's current
        /// word; the result is always cut to 16 bits.
        /// </summary>
        public Int32 CalculateNewTargetValue(Int32 originalTargetValue, Int32 newValue, UInt16 bitmask, bool signed, double scale)
        {
            UInt16 val = ((UInt16)(originalTargetValue & ~bitmask));
            if (newValue != 32000)
                newValue = (int)Math.Round(newValue / scale, MidpointRounding.AwayFromZero);
            return (UInt16)(val | (signed ? (int)((Int16)(newValue & bitmask)) : (int)((UInt16)(newValue & bitmask))));
        }

        /// <summary>
        /// Walks SubEntries by the given names, matching case-insensitively and taking the first
        /// match at each level. Returns null for an empty path, an empty name or any missing step.
        /// </summary>
        public ConfigurationFileEntry GetEntry(params string[] depth)
        {
            if (depth.Length == 0 || depth.Any(d => d.IsNullOrEmpty()) || !SubEntries.Any(e => e.Name.Equals(depth[0], StringComparison.InvariantCultureIgnoreCase)))
                return null;
            var entry = SubEntries.First(e => e.Name.Equals(depth[0], StringComparison.InvariantCultureIgnoreCase));
            for (var i = 1; i < depth.Length; i++)
            {
                if (!entry.SubEntries.Any(e => e.Name.Equals(depth[i], StringComparison.InvariantCultureIgnoreCase)))
                    return null;
                entry = entry.SubEntries.First(e => e.Name.Equals(depth[i], StringComparison.InvariantCultureIgnoreCase));
            }
            return entry;
        }

        /// <summary>
        /// Gives a one-line summary with the level path, value, label, levels and the counts of
        /// attributes, sub-entries and combo options.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} [{1}] (Label {2}, ViewLevel {3}, EditLevel {4}, {5} attributes, {6} entries and {7} options)", LevelString, Value, Label, ViewLevel, EditLevel, Attributes.Count, SubEntries.Count, ComboOptions.Count);
        }
    }
}
