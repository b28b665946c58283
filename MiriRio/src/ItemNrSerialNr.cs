using System.Xml.Serialization;

namespace MiriRio
{
  /// <summary>
  /// One part of a tested assembly: its item number and serial number.
  /// </summary>
  [ClassName("ItemNrSerialNr")]
  public class ItemNrSerialNr
  {
    [XmlAttribute]
    public uint ItemNr { get; set; }

    [XmlAttribute]
    public uint SerialNr { get; set; }

    public ItemNrSerialNr() { }

    public ItemNrSerialNr(uint itemNr, uint serialNr)
    {
      ItemNr = itemNr;
      SerialNr = serialNr;
    }
  }
}
