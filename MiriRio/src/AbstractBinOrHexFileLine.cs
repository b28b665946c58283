/*
 * Holds one record as a byte list laid out as count, two address bytes, record type, data and
 * checksum, without the leading ':' mark, and reads every field from its fixed position in that
 * list. Subclasses fill Bytes in one of two ways: by parsing input into it, or through the
 * protected constructor, which builds the record and appends its checksum. The Valid properties
 * compare the stored bytes with that layout so subclasses can reject bad records. ToString and
 * ToBytes put the ':' mark back, as text or as byte 0x3a.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MiriRio {
  [ClassName("AbstractBinOrHexFileLine")]
  public abstract class AbstractBinOrHexFileLine {

    #region Properties

    public List<byte> Bytes { get; private set; }
    public int DataLength { get { return Bytes[0]; } }
    public long Address {
      get {
        // For extended linear address records the first two data bytes are the upper 16 bits, so
        // data 0x12 0x34 gives 0x12340000; any other record uses its two address bytes as a 16-bit
        // offset.
        return (RecordType == RecordTypes.ExtendedLinearAddress) ? (Data[0] << 24) +
                                                                   (Data[1] << 16) 
                                                                 : (Bytes[1] << 8) + Bytes[2];
      }
    }
    public long AddressEnd {
      // For data records the end is exclusive, so address 0x0100 with 16 bytes ends at 0x0110.
      get { return (RecordType == RecordTypes.ExtendedLinearAddress) ? Address : Address + DataLength; }
    }
    public byte RecordTypeByte { get { return Bytes[3]; } }
    public RecordTypes RecordType { get { return (RecordTypes)RecordTypeByte; } }
    public List<byte> Data { get { return Bytes.GetRange(4, DataLength); } }
    public byte Checksum { get { return Bytes[Bytes.Count - 1]; } }

    /// <summary>
    /// Count, two address bytes, type and checksum make 5 bytes around the data, so 16 data bytes
    /// need 21.
    /// </summary>
    public bool ValidLength { get { return Bytes.Count == DataLength + 5; } }
    public bool ValidAddress { get {
      return (RecordType == RecordTypes.ExtendedLinearAddress) ? ((Address >= 0) && (Address <= 0xffff0000)) : ((Address >= 0) && (Address <= 0xffff));
    } }
    public bool ValidRecordType { get { return Enum.IsDefined(typeof(RecordTypes), RecordTypeByte); } }
    /// <summary>
    /// At least 5 bytes must exist, or the checksum range and the last byte could not be read.
    /// </summary>
    public bool ValidChecksum { get { return (Bytes.Count >= 5) && Checksum == CalculateChecksum(); } }
    #endregion

    #region Constructors

    protected AbstractBinOrHexFileLine() {
      Bytes = new List<byte>();
    }

    /// <summary>
    /// Only the low 16 bits of address are stored, and the data must fit a one-byte count.
    /// </summary>
    protected AbstractBinOrHexFileLine(int address, RecordTypes recordType, List<byte> data) {
      Bytes = new List<byte>() {
        (byte)data.Count,
        (byte)(address >> 8),
        (byte)address,
        (byte)recordType
      };
      Bytes.AddRange(data);
      // A placeholder is added first because CalculateChecksum sums every byte except the last
      // one.
      Bytes.Add(0);
      Bytes[Bytes.Count - 1] = CalculateChecksum();
    }
    #endregion

    #region Methods

    public override string ToString() {
      StringBuilder sb = new StringBuilder(":");
      foreach (var b in Bytes) {
        sb.Append(b.ToHexString(false));
      }
        return sb.ToString();
    }

    public byte[] ToBytes() {
      List<byte> temp = new List<byte>() { 0x3a };
      temp.AddRange(Bytes);
      return temp.ToArray();
    }

    protected byte CalculateChecksum() {
      // Two's complement of the byte sum: for 02 00 00 04 FF FF the sum is 516, and 0x100 - 516 =
      // -260, which becomes 0xFC as a byte.
      return (byte)(0x100 - Bytes.GetRange(0, Bytes.Count - 1).Sum(b => b));
    }
    #endregion
  }
}
