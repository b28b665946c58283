/*
 * Holds a USB serial device's identity and its configuration settings, which can be loaded from an
 * XML file. The class derives from XmlSerializer. The file constructor deserializes a temporary
 * instance and then copies each persisted setting into this one. NodeLocId and NodeSerialNumber
 * are not stored in XML and are not copied, so they keep their defaults after loading. IsOfType
 * matches a device by vendor and product id.
 */
using System;

namespace MiriRio {
  [Serializable, ClassName("FtdiDevice")]
  public class FtdiDevice : System.Xml.Serialization.XmlSerializer {

    #region Properties

    /// <summary>
    /// XmlIgnore keeps these two values out of the file, so the file constructor never sets them.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public uint NodeLocId { get; set; }
    [System.Xml.Serialization.XmlIgnore]
    public string NodeSerialNumber { get; set; }

    /// <summary>
    /// VendorId and ProductId together identify the device type tested by IsOfType.
    /// </summary>
    public int    VendorId         { get; set; }
    public int    ProductId        { get; set; }
    public string SerialNumber     { get; set; }
    public string Description      { get; set; }
    public string Manufacturer     { get; set; }
    public string ManufacturerId   { get; set; }
    public bool   SerNumEnable     { get; set; }
    public int    MaxPower         { get; set; }
    public bool   SelfPowered      { get; set; }
    public bool   RemoteWakeup     { get; set; }

    public byte   Cbus0            { get; set; }
    public byte   Cbus1            { get; set; }
    public byte   Cbus2            { get; set; }
    public byte   Cbus3            { get; set; }
    public byte   Cbus4            { get; set; }
    public bool   UseExtOsc        { get; set; }
    public bool   HighDriveIOs     { get; set; }
    public bool   PullDownEnable   { get; set; }
    public bool   InvertTxd        { get; set; }
    public bool   InvertRxd        { get; set; }
    public bool   InvertRts        { get; set; }
    public bool   InvertCts        { get; set; }
    public bool   InvertDtr        { get; set; }
    public bool   InvertDsr        { get; set; }
    public bool   InvertDcd        { get; set; }
    public bool   InvertRi         { get; set; }
    public bool   IsD2Xx           { get; set; }
    #endregion

    #region Constructors

    /// <summary>
    /// XML deserialization needs this public parameterless constructor to create instances.
    /// </summary>
    public FtdiDevice() { }

    /// <summary>
    /// A new persisted property must also be copied here, or its loaded value is lost.
    /// </summary>
    public FtdiDevice(string file) {
      // A constructor cannot replace this, so a separate instance is read and its values are
      // copied in.
      var temp = this.Deserialize<FtdiDevice>(file);
      VendorId       = temp.VendorId;
      ProductId      = temp.ProductId;
      SerialNumber   = temp.SerialNumber;
      Description    = temp.Description;
      Manufacturer   = temp.Manufacturer;
      ManufacturerId = temp.ManufacturerId;
      SerNumEnable   = temp.SerNumEnable;
      MaxPower       = temp.MaxPower;
      SelfPowered    = temp.SelfPowered;
      RemoteWakeup   = temp.RemoteWakeup;
      Cbus0          = temp.Cbus0;
      Cbus1          = temp.Cbus1;
      Cbus2          = temp.Cbus2;
      Cbus3          = temp.Cbus3;
      Cbus4          = temp.Cbus4;
      UseExtOsc      = temp.UseExtOsc;
      HighDriveIOs   = temp.HighDriveIOs;
      PullDownEnable = temp.PullDownEnable;
      InvertTxd      = temp.InvertTxd;
      InvertRxd      = temp.InvertRxd;
      InvertRts      = temp.InvertRts;
      InvertCts      = temp.InvertCts;
      InvertDtr      = temp.InvertDtr;
      InvertDsr      = temp.InvertDsr;
      InvertDcd      = temp.InvertDcd;
      InvertRi       = temp.InvertRi;
      IsD2Xx         = temp.IsD2Xx;
    }

    #endregion

    #region Methods

    public bool IsOfType(int vendorId, int productId) {
      return (VendorId.Equals(vendorId) && ProductId.Equals(productId));
    }

    public override string ToString() {
      // Ids are shown as four hex digits, so a VendorId of 255 prints as "0x00FF".
      return string.Format("VID: 0x{0}, PID: 0x{1}, SN: {2}", VendorId.ToString("X4"), ProductId.ToString("X4"), SerialNumber);
    }
    #endregion
  }
}
