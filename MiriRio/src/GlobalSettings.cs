/*
 * Holds the program-wide lookup lists read from the global settings file: production sites,
 * products, serial number rules, function, chassis, seat, seat plugin and plug-and-play IDs, and
 * node types with their parameters. It answers queries against those lists. SetDefaults fills in
 * starting values and Read replaces every list with those of a freshly deserialized instance; both
 * override hooks of SettingsHandler. Lookups scan the lists in order, and most of them log a miss
 * and return a fallback ("Undefined", 0, an empty string, null or a new NodeTypeParameter) instead
 * of throwing. The GetParameter overloads first resolve a node type by ID or name and then search
 * its Parameters; the fixed-name helpers at the end call them with set node type IDs and parameter
 * names.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using static MiriRio.EnvironmentHandler;

namespace MiriRio
{
  [System.Serializable, ClassName("GlobalSettings"), XmlRoot("Settings")]
  public class GlobalSettings : SettingsHandler<GlobalSettings>
  {
    public uint Version { get; set; }

    /// <summary>
    /// Cache behind ProductionHistoryDirectory; it stays null until the property is first read.
    /// </summary>
    private string _productionHistoryDirectory;
    /// <summary>
    /// Excluded from XML because it is derived from ProductionHistoryDirectories. Once a non-null
    /// value is cached, later changes to that list (for example by Read) are no longer reflected
    /// here.
    /// </summary>
    [XmlIgnore]
    public string ProductionHistoryDirectory => _productionHistoryDirectory ?? (_productionHistoryDirectory = GetFirst(ProductionHistoryDirectories));
    public List<string> ProductionHistoryDirectories = new List<string>();

    /// <summary>
    /// Text returned by the ID-to-name lookups when no entry has the requested ID.
    /// </summary>
    private string _undefined = "Undefined";

    public List<IdValue> ProductionSites = new List<IdValue>();
    public List<Products> Products = new List<Products>();
    public List<SerialNumberDefinition> SerialNumbers = new List<SerialNumberDefinition>();
    public List<IdValue> Functions = new List<IdValue>();
    public List<IdValue> ChassisTypes = new List<IdValue>();
    public List<IdValue> SeatTypes = new List<IdValue>();
    public List<IdValue> SeatPlugins = new List<IdValue>();
    public List<IdValue> PlugAndPlaySettings = new List<IdValue>();
    public List<NodeType> NodeTypes = new List<NodeType>();

    /// <summary>
    /// Kept private so that outside code must create instances through the bool constructor.
    /// </summary>
    GlobalSettings() { }

    /// <summary>
    /// The bool argument is never used; it only tells this public constructor apart from the
    /// private parameterless one. GlobalSettingsPath and false are handed on to SettingsHandler.
    /// </summary>
    public GlobalSettings(bool dummy) : base(GlobalSettingsPath, false) { }

    /// <summary>
    /// Replaces every list with a new instance, so no defaults list is shared with earlier state. A
    /// new serialized member needs a line here and one in Read, or it keeps whatever value it had
    /// before.
    /// </summary>
    protected override void SetDefaults() {
      Version = 1;
      // The only list that gets entries by default; ProductionHistoryDirectory is derived from it.
      ProductionHistoryDirectories = new List<string> {
        "J:\\Tillv\\ProductionHistory",
        "Q:\\Chair Programs\\ProductionHistory"
      };
      ProductionSites = new List<IdValue>();
      Products = new List<Products>();
      SerialNumbers = new List<SerialNumberDefinition>();
      Functions = new List<IdValue>();
      ChassisTypes = new List<IdValue>();
      SeatTypes = new List<IdValue>();
      SeatPlugins = new List<IdValue>();
      PlugAndPlaySettings = new List<IdValue>();
      NodeTypes = new List<NodeType>();
    }

    /// <summary>
    /// Copies every serialized member from a deserialized instance onto this one, so the object
    /// that callers already hold picks up the file contents.
    /// </summary>
    protected override void Read(string filePath)
    {
      // The returned object's lists are taken over by reference, not copied element by element.
      var dictionary = this.Deserialize(filePath);
      Version = dictionary.Version;
      ProductionHistoryDirectories = dictionary.ProductionHistoryDirectories;
      ProductionSites = dictionary.ProductionSites;
      Products = dictionary.Products;
      SerialNumbers = dictionary.SerialNumbers;
      Functions = dictionary.Functions;
      ChassisTypes = dictionary.ChassisTypes;
      SeatTypes = dictionary.SeatTypes;
      SeatPlugins = dictionary.SeatPlugins;
      PlugAndPlaySettings = dictionary.PlugAndPlaySettings;
      NodeTypes = dictionary.NodeTypes;
    }

    /// <summary>
    /// Convenience overload that discards the description text and the ICS flag.
    /// </summary>
    public bool IsValidSerialNumber(long sn)
    {
      return IsValidSerialNumber(sn, out string dummyString, out bool dummyBool);
    }

    public bool IsValidSerialNumber(long sn, out string info)
    {
      return IsValidSerialNumber(sn, out info, out bool dummyBool);
    }

    /// <summary>
    /// Splits the decimal form of sn into site, product code and unique part, then requires both a
    /// production site with that ID and a serial number definition with that product code and
    /// unique-part length. info always gets a user-facing message, valid or not.
    /// </summary>
    public bool IsValidSerialNumber(long sn, out string info, out bool hasIcs)
    {
      // Stays true whenever validation fails; only a matched definition can set it to false.
      hasIcs = true;
      string snString = sn.ToString();

      // A leading "2" selects the layout with a two-digit site, so the prefix takes 4 digits
      // instead of 3.
      bool extendedYear = snString.StartsWith("2");
      int cutIndex = extendedYear ? 4 : 3;
      int uniqueLength = snString.Length - cutIndex;
      // Catches numbers no longer than their prefix, e.g. 123 (3 digits, cut 3) gives 0 unique
      // digits, which also keeps the Substring calls below within range.
      if (uniqueLength <= 0)
      {
        info = $"The serial number {sn} is invalid.\r\nClick to change the serial number.";
        return false;
      }

      // E.g. 2051234 gives site "20", code "51" and unique "234" (length 3), while 1051234 gives
      // site "1", code "05" = 5 and unique "1234" (length 4).
      int site = extendedYear ? snString.Substring(0, 2).ToInt(0) : snString.Substring(0, 1).ToInt(0);
      int code = extendedYear ? snString.Substring(2, 2).ToInt(0) : snString.Substring(1, 2).ToInt(0);

      string unique = extendedYear ? snString.Substring(4) : snString.Substring(3);

      var productionSite = ProductionSites.FirstOrDefault(ps => ps.Id == site);
      // The unique-part length is part of the match, so one product code can have several
      // definitions that differ only in length.
      var serialnumberDefinition = SerialNumbers.FirstOrDefault(snDef => snDef.ProductCode == code && snDef.UniqueNumberAmount == uniqueLength);

      bool valid = productionSite != null && serialnumberDefinition != null;
      if (valid)
      {
        hasIcs = serialnumberDefinition.HasIcs;
        info = $"The serial number {sn} is valid.\r\n\tProduction site: {productionSite.Value}.\r\n\tProduct code: {serialnumberDefinition.Comment}.\r\n\tUnique code: {unique}.\r\nClick to change the serial number.";
      }
      else
      {
        info = $"The serial number {sn} is invalid.\r\nClick to change the serial number.";
      }
      return valid;
    }

    /// <summary>
    /// Returns false when no product has this organization/product ID pair; otherwise returns Urib2
    /// of the first matching product.
    /// </summary>
    public bool GetProductUrib2(uint orgId, uint prodId)
    {
      return Products.Any(product => product.OrganizationId.Equals(orgId) && product.ProductId.Equals(prodId)) && Products.First(product => product.OrganizationId.Equals(orgId) && product.ProductId.Equals(prodId)).Urib2;
    }

    public string GetProductName(uint orgId, uint prodId)
    {
      // Unknown pairs are shown as two-digit hex values, e.g. orgId 10 and prodId 3 give "0x0A
      // 0x03"; this method logs nothing.
      return !Products.Any(product => product.OrganizationId.Equals(orgId) && product.ProductId.Equals(prodId))
        ? $"0x{orgId:X2} 0x{prodId:X2}" : Products.First(product => product.OrganizationId.Equals(orgId) && product.ProductId.Equals(prodId)).Name;
    }

    /// <summary>
    /// ID-to-name lookups for functions, chassis, seats and seat plugins all follow this pattern:
    /// the first entry with the ID wins, and a miss logs and returns "Undefined".
    /// </summary>
    public string GetFunctionName(uint id)
    {
      if (Functions.Any(function => function.Id.Equals(id)))
      {
        return Functions.First(function => function.Id.Equals(id)).Value;
      }
      LogHandler.Log($"Could not find function with ID {id}");
      return _undefined;
    }

    /// <summary>
    /// Exact, case-sensitive name match; returns 0 on a miss, which IsValidFunctionId rejects.
    /// </summary>
    public uint GetFunctionId(string name)
    {
      if (Functions.Any(function => function.Value.Equals(name)))
      {
        return Functions.First(function => function.Value.Equals(name)).Id;
      }
      LogHandler.Log($"Could not find function with name {name}");
      return 0;
    }

    public bool IsValidFunctionId(uint id)
    {
      // ID 0 is never valid, even if a list entry carries it.
      return id > 0 && Functions.Any(function => function.Id.Equals(id));
    }

    public string GetChassisName(uint id)
    {
      if (ChassisTypes.Any(chassis => chassis.Id.Equals(id)))
      {
        return ChassisTypes.First(chassis => chassis.Id.Equals(id)).Value;
      }
      LogHandler.Log($"Could not find chassis type with ID {id}");
      return _undefined;
    }

    public bool IsValidChassisType(uint id)
    {
      return id > 0 && ChassisTypes.Any(chassis => chassis.Id.Equals(id));
    }

    public string GetSeatName(uint id)
    {
      if (SeatTypes.Any(seat => seat.Id.Equals(id)))
      {
        return SeatTypes.First(seat => seat.Id.Equals(id)).Value;
      }
      LogHandler.Log($"Could not find seat type with ID {id}");
      return _undefined;
    }

    public bool IsValidSeatType(uint id)
    {
      return id > 0 && SeatTypes.Any(seat => seat.Id.Equals(id));
    }

    public string GetSeatPluginName(uint id)
    {
      if (SeatPlugins.Any(plugin => plugin.Id.Equals(id)))
      {
        return SeatPlugins.First(plugin => plugin.Id.Equals(id)).Value;
      }
      LogHandler.Log($"Could not find seat plugin with ID {id}");
      return _undefined;
    }

    public uint GetSeatPluginId(string name)
    {
      if (SeatPlugins.Any(plugin => plugin.Value.Equals(name)))
      {
        return SeatPlugins.First(plugin => plugin.Value.Equals(name)).Id;
      }
      LogHandler.Log($"Could not find seat plugin with name {name}");
      return 0;
    }

    /// <summary>
    /// Unlike the other validity checks, 0 is not excluded here; it counts as valid if a seat
    /// plugin has ID 0.
    /// </summary>
    public bool IsValidSeatPluginId(uint id)
    {
      return SeatPlugins.Any(plugin => plugin.Id.Equals(id));
    }

    public uint GetPlugAndPlaySettingId(string name)
    {
      // The only name-to-ID lookup that ignores case.
      if (PlugAndPlaySettings.Any(par => par.Value.Equals(name, System.StringComparison.InvariantCultureIgnoreCase)))
      {
        return PlugAndPlaySettings.First(par => par.Value.Equals(name, System.StringComparison.InvariantCultureIgnoreCase)).Id;
      }
      LogHandler.Log($"Could not find pnp setting with name {name}");
      return 0;
    }

    /// <summary>
    /// Returns null on a miss, so callers must check before use; the other lookups that take an ID
    /// rely on this.
    /// </summary>
    public NodeType GetNodeType(uint nodeTypeId)
    {
      var nodeType = NodeTypes.FirstOrDefault(n => n.Id.Equals(nodeTypeId));
      if (nodeType == null)
      {
        LogHandler.Log($"Could not find node type with node type ID {nodeTypeId}");
      }
      return nodeType;
    }

    public NodeType GetNodeType(string nodeTypeName, uint nodeTypeId)
    {
      var nodeType = NodeTypes.FirstOrDefault(n => n.Id.Equals(nodeTypeId));
      // Id can only be 0 here when nodeTypeId was 0, so ID 0 falls through to the name search on
      // OldName.
      if (nodeType == null || nodeType.Id == 0)
      {
        // Only OldName is compared in this fallback, not Name.
        nodeType = NodeTypes.FirstOrDefault(n => n.OldName.Equals(nodeTypeName, System.StringComparison.InvariantCultureIgnoreCase));
      }
      if (nodeType == null)
      {
        LogHandler.Log($"Could not find node type with node type name {nodeTypeName} or {nodeTypeId}");
      }
      return nodeType;
    }

    public NodeType GetNodeType(string nodeTypeName)
    {
      // Matches Name or OldName, ignoring case, and collects every hit.
      var nodeType = NodeTypes.Where(n => n.Name.Equals(nodeTypeName, System.StringComparison.InvariantCultureIgnoreCase) || n.OldName.Equals(nodeTypeName, System.StringComparison.InvariantCultureIgnoreCase)).ToList();
      NodeType ret = null;
      // Succeeds only on exactly one hit; no hit or several ambiguous hits both return null.
      if (nodeType.Count == 1)
        ret = nodeType.First();
      LogHandler.Log($"test {ret}");
      if (ret == null)
      {
        LogHandler.Log($"Could not find node type with node type name {nodeTypeName}");
      }
      return ret;
    }

    public uint GetNodeTypeId(string nodeTypeName)
    {
      var nodeType = GetNodeType(nodeTypeName);
      // 0 stands for "not found" because GetNodeType returns null then.
      return nodeType?.Id ?? 0;
    }

    /// <summary>
    /// Returns 0 for an unknown node type; otherwise the node type decides the actuator type for
    /// itemNumber.
    /// </summary>
    public uint GetActuatorType(uint nodeTypeId, uint itemNumber)
    {
      var nodeType = GetNodeType(nodeTypeId);
      if (nodeType == null)
      {
        return 0;
      }
      return nodeType.GetActuatorType(itemNumber);
    }

    public uint GetNodeTypeIdFromFirmwareFileName(string firmwareFileName)
    {
      // The first node type whose non-empty default file name is a case-insensitive prefix of
      // firmwareFileName wins, so list order matters: with defaults "ABC" and "ABCD", the name
      // "ABCD_1.hex" resolves to whichever of them comes first. firmwareFileName must not be null.
      var nodeType = NodeTypes.FirstOrDefault(n => n.DefaultFirmwareFileName.IsNotNullOrEmpty() && firmwareFileName.StartsWith(n.DefaultFirmwareFileName, System.StringComparison.InvariantCultureIgnoreCase));
      if (nodeType == null)
      {
        LogHandler.Log($"Could not find node type ID for firmware file name {firmwareFileName}");
      }
      return nodeType?.Id ?? 0;
    }

    public string GetFirmwareFileNameFromNodeTypeId(uint nodeTypeId)
    {
      // A miss is logged both by GetNodeType and below, and the result is an empty string.
      var nodeType = GetNodeType(nodeTypeId);
      if (nodeType == null)
      {
        LogHandler.Log($"Could not find firmware file name for node type ID {nodeTypeId}");
      }
      return nodeType?.DefaultFirmwareFileName ?? string.Empty;
    }

    /// <summary>
    /// nodeType must not be null. Never returns null: a missing parameter becomes a new
    /// NodeTypeParameter.
    /// </summary>
    public NodeTypeParameter GetParameter(NodeType nodeType, uint parameterId)
    {
      var parameter = nodeType.Parameters.FirstOrDefault(p => p.Id.Equals(parameterId));
      // A parameter that exists but reports IsValid as false is logged, yet still returned.
      if (parameter == null || !parameter.IsValid)
      {
        LogHandler.Log($"Could not find parameter ID {parameterId} of node type ID {nodeType.Id}");
      }
      return parameter ?? new NodeTypeParameter();
    }

    public NodeTypeParameter GetParameter(NodeType nodeType, string parameterName)
    {
      // Accepts either the current or the old parameter name, ignoring case.
      var parameter = nodeType.Parameters.FirstOrDefault(p => p.Name.Equals(parameterName, System.StringComparison.InvariantCultureIgnoreCase) || p.OldName.Equals(parameterName, System.StringComparison.InvariantCultureIgnoreCase));
      // A match with Id 0 is logged as not found, yet still returned.
      if (parameter == null || parameter.Id <= 0)
      {
        LogHandler.Log($"Could not find parameter name {parameterName} of node type ID {nodeType.Id}");
      }
      return parameter ?? new NodeTypeParameter();
    }

    /// <summary>
    /// The node-type overloads below resolve the node type by ID or by name and then delegate; an
    /// unknown node type yields a new NodeTypeParameter without its own log line.
    /// </summary>
    public NodeTypeParameter GetParameter(uint nodeTypeId, uint parameterId)
    {
      var nodeType = GetNodeType(nodeTypeId);
      if (nodeType == null)
      {
        return new NodeTypeParameter();
      }
      return GetParameter(nodeType, parameterId);
    }

    public NodeTypeParameter GetParameter(uint nodeTypeId, string parameterName)
    {
      var nodeType = GetNodeType(nodeTypeId);
      if (nodeType == null)
      {
        return new NodeTypeParameter();
      }
      return GetParameter(nodeType, parameterName);
    }

    public NodeTypeParameter GetParameter(string nodeTypeName, uint parameterId)
    {
      var nodeType = GetNodeType(nodeTypeName);
      if (nodeType == null)
      {
        return new NodeTypeParameter();
      }
      return GetParameter(nodeType, parameterId);
    }

    public NodeTypeParameter GetParameter(string nodeTypeName, string parameterName)
    {
      var nodeType = GetNodeType(nodeTypeName);
      if (nodeType == null)
      {
        return new NodeTypeParameter();
      }
      return GetParameter(nodeType, parameterName);
    }

    /// <summary>
    /// These system parameters are all looked up under node type ID 5 by name; the name match
    /// ignores case, so the lower-case spelling is enough.
    /// </summary>
    public NodeTypeParameter GetParameterSystemStatus()
    {
      return GetParameter(5, "systemstatus");
    }

    public NodeTypeParameter GetParameterUribVersion()
    {
      return GetParameter(5, "uribversion");
    }

    public NodeTypeParameter GetParameterCurrent()
    {
      return GetParameter(5, "lincurrent");
    }

    public NodeTypeParameter GetParameterVoltage()
    {
      return GetParameter(5, "ad_24v_f15a");
    }

    public NodeTypeParameter GetParameterChargeSense()
    {
      return GetParameter(5, "ad_chargesense");
    }

    public NodeTypeParameter GetParameterBrakeRelease()
    {
      return GetParameter(5, "ad_brakerelease");
    }

    public NodeTypeParameter GetParameterInhibitOut()
    {
      return GetParameter(5, "inhibitout");
    }

    public NodeTypeParameter GetParameterLightStatus()
    {
      return GetParameter(5, "lightstatus");
    }
    //Handhelds
    public NodeTypeParameter GetParameterButtons()
    {
      // The "Buttons" parameter of node type ID 4.
      return GetParameter(4, "Buttons");
    }

    public NodeTypeParameter GetParameterAltButtons()
    {
      // The same parameter name, but under node type ID 7.
      return GetParameter(7, "Buttons");
    }

    /// <summary>
    /// Same lookup for any node type given by the caller.
    /// </summary>
    public NodeTypeParameter GetParameterButtons(uint nodeTypeId)
    {
      return GetParameter(nodeTypeId, "Buttons");
    }

    public NodeTypeParameter GetParameterMaxAverageCurrentPeakOut(uint nodeTypeId)
    {
      return GetParameter(nodeTypeId, "MaxAverageCurrentPeakOut");
    }

    public NodeTypeParameter GetParameteMaxCurrentPeakOut(uint nodeTypeId)
    {
      return GetParameter(nodeTypeId, "MaxCurrentPeakOut");
    }

    public NodeTypeParameter GetParameterMaxAverageCurrentPeakIn(uint nodeTypeId)
    {
      return GetParameter(nodeTypeId, "MaxAverageCurrentPeakIn");
    }

    public NodeTypeParameter GetParameterMaxCurrentPeakIn(uint nodeTypeId)
    {
      return GetParameter(nodeTypeId, "MaxCurrentPeakIn");
    }
    //Actuators
    public NodeTypeParameter GetParameterOutputCurrent(uint nodeTypeId)
    {
      // Each helper from here on looks up one fixed parameter name in the node type the caller
      // passes.
      return GetParameter(nodeTypeId, "OutputCurrent");
    }

    public NodeTypeParameter GetParameterMinPosition(uint nodeTypeId)
    {
      return GetParameter(nodeTypeId, "MinPosition");
    }

    public NodeTypeParameter GetParameterActuatorLength(uint nodeTypeId)
    {
      return GetParameter(nodeTypeId, "ActuatorLength");
    }

    public NodeTypeParameter GetParameterHallSensorCalibrationA(uint nodeTypeId)
    {
      return GetParameter(nodeTypeId, "HallSensorCalibrationA");
    }

    public NodeTypeParameter GetParameterHallSensorCalibrationB(uint nodeTypeId)
    {
      return GetParameter(nodeTypeId, "HallSensorCalibrationB");
    }

    public NodeTypeParameter GetParameterHallSensorA(uint nodeTypeId)
    {
      return GetParameter(nodeTypeId, "HallSensorA");
    }

    public NodeTypeParameter GetParameterHallSensorB(uint nodeTypeId)
    {
      return GetParameter(nodeTypeId, "HallSensorB");
    }

    public NodeTypeParameter GetParameterPosition(uint nodeTypeId)
    {
      return GetParameter(nodeTypeId, "Position");
    }

    public NodeTypeParameter GetParameterPosition1(uint nodeTypeId)
    {
      return GetParameter(nodeTypeId, "Position1");
    }
  }
}
