using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace MiriRio
{
  /// <summary>
  /// A numbered name in the global settings (production sites, functions, chassis and seat types,
  /// seat plugins, plug and play settings), e.g. &lt;IdValue Id="1" Value="Sweden" /&gt;.
  /// </summary>
  [ClassName("IdValue")]
  public class IdValue
  {
    [XmlAttribute]
    public uint Id { get; set; }

    [XmlAttribute]
    public string Value { get; set; } = "";

    public override string ToString()
    {
      return $"{Id}: {Value}";
    }
  }

  /// <summary>
  /// A product known by its organization and product id (the ids a URIB firmware carries).
  /// </summary>
  [ClassName("Products")]
  public class Products
  {
    [XmlAttribute]
    public uint OrganizationId { get; set; }

    [XmlAttribute]
    public uint ProductId { get; set; }

    [XmlAttribute]
    public string Name { get; set; } = "";

    [XmlAttribute]
    public bool Urib2 { get; set; }
  }

  /// <summary>
  /// The two-digit product code of a serial number, with the number of digits of its unique part.
  /// </summary>
  [ClassName("SerialNumberDefinition")]
  public class SerialNumberDefinition
  {
    [XmlAttribute]
    public int ProductCode { get; set; }

    [XmlAttribute]
    public int UniqueNumberAmount { get; set; }

    /// <summary>
    /// False for products that carry no ICS electronics.
    /// </summary>
    [XmlAttribute]
    public bool HasIcs { get; set; } = true;

    [XmlAttribute]
    public string Comment { get; set; } = "";
  }

  /// <summary>
  /// One item (article) number of a node type with the actuator types valid for it; the first one
  /// is the item's own actuator type.
  /// </summary>
  [ClassName("NodeTypeItem")]
  public class NodeTypeItem
  {
    [XmlAttribute]
    public uint ItemNr { get; set; }

    [XmlAttribute]
    public string Name { get; set; } = "";

    [XmlElement("ActuatorType")]
    public List<uint> ActuatorTypes { get; set; } = new List<uint>();
  }

  /// <summary>
  /// A parameter of a node type; Id is the parameter number read on the bus (1-based), Type its
  /// width: byte or char (1 byte), byte3 (3 bytes), long (4 bytes), anything else 2 bytes.
  /// </summary>
  [ClassName("NodeTypeParameter")]
  public class NodeTypeParameter
  {
    [XmlAttribute]
    public uint Id { get; set; }

    [XmlAttribute]
    public string Name { get; set; } = "";

    [XmlAttribute]
    public string OldName { get; set; } = "";

    [XmlAttribute]
    public string Type { get; set; } = "";

    /// <summary>
    /// A new parameter (what the lookups return when nothing is found) is not valid.
    /// </summary>
    [XmlIgnore]
    public bool IsValid { get { return Id > 0 && Name.IsNotNullOrEmpty(); } }

    [XmlIgnore]
    public int Length
    {
      get
      {
        switch (Type)
        {
          case "byte":
          case "char":
            return 1;
          case "byte3":
            return 3;
          case "long":
            return 4;
          default:
            return 2;
        }
      }
    }

    public override string ToString()
    {
      return $"{Id}: {Name}";
    }
  }

  /// <summary>
  /// A kind of node on the bus: its id, names, default firmware, parameters and item numbers.
  /// </summary>
  [ClassName("NodeType")]
  public class NodeType
  {
    [XmlAttribute]
    public uint Id { get; set; }

    [XmlAttribute]
    public string Name { get; set; } = "";

    [XmlAttribute]
    public string OldName { get; set; } = "";

    [XmlAttribute]
    public string DefaultFirmwareFileName { get; set; } = "";

    [XmlAttribute]
    public uint DefaultFirmwareRevision { get; set; }

    [XmlArrayItem("Parameter")]
    public List<NodeTypeParameter> Parameters { get; set; } = new List<NodeTypeParameter>();

    [XmlArrayItem("Item")]
    public List<NodeTypeItem> Items { get; set; } = new List<NodeTypeItem>();

    public bool IsValidItemNumber(uint itemNumber)
    {
      return Items.Any(item => item.ItemNr == itemNumber);
    }

    /// <summary>
    /// 0 when the item is unknown or has no actuator type.
    /// </summary>
    public uint GetActuatorType(uint itemNumber)
    {
      var item = Items.FirstOrDefault(i => i.ItemNr == itemNumber);
      return item?.ActuatorTypes.FirstOrDefault() ?? 0;
    }

    public bool IsValidActuatorType(uint actuatorType, uint itemNumber)
    {
      var item = Items.FirstOrDefault(i => i.ItemNr == itemNumber);
      return item != null && item.ActuatorTypes.Contains(actuatorType);
    }

    public override string ToString()
    {
      return Name;
    }
  }
}
