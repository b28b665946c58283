/*
 * Builds firmware package descriptions from a list of hex file names, stores them as XML, and
 * turns a stored package into a binary TLV file. CreatePackage takes the version from each file
 * name and the node type from the global settings, then gives each firmware one fixed address
 * range for its node type. The TLV path reads every firmware's hex file and pads its bytes to each
 * range. It writes each range as an address, size, block size and data record, with a zero
 * terminator after the last one. That stream is LZW-compressed and wrapped with the node type,
 * hardware limits, version and case flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace MiriRio
{
    [ClassName("Firmware")]
    public class Firmware
    {
        /// <summary>
        /// Written as an attribute of the Firmware element; it starts at 0 and nothing in this file
        /// sets it.
        /// </summary>
        [XmlAttribute]
        public ushort FormatVersion { get; set; }
        /// <summary>
        /// Read again during TLV conversion, so the path must still point to an existing hex file
        /// when the package is converted.
        /// </summary>
        public string HexPath { get; set; }
        public uint Version { get; set; }
        public uint NodeTypeId { get; set; }
        public uint MinHardware { get; set; }
        public uint MaxHardware { get; set; }
        /// <summary>
        /// Becomes the 1 or 0 flag entry of the node firmware TLV; CreatePackage sets it only for
        /// node type 8.
        /// </summary>
        public bool UpperCase { get; set; }
        public List<FirmwareRange> Ranges { get; set; }

        public Firmware()
        {
            FormatVersion = 0;
            HexPath = string.Empty;
            Version = 0;
            NodeTypeId = 0;
            MinHardware = 0;
            // CreatePackage sets neither hardware limit, so every generated firmware covers
            // hardware 0 through 0xFF.
            MaxHardware = 0xFF;
            UpperCase = false;
            Ranges = new List<FirmwareRange>();
        }

        public override string ToString()
        {
            return HexPath;
        }
    }

    [ClassName("FirmwarePackage")]
    public partial class FirmwarePackage
    {
        /// <summary>
        /// Each firmware is serialized as a repeated Firmware element directly under the root, with
        /// no wrapping list element.
        /// </summary>
        [XmlElement("Firmware")]
        public List<Firmware> Firmwares { get; set; }

        public FirmwarePackage()
        {
            Firmwares = new List<Firmware>();
        }

        public FirmwarePackage(string path)
        {
            Firmwares = new List<Firmware>();
            // Deserialization errors are not caught here and reach the caller of the constructor.
            Read(path);
        }

        public void Save(string path)
        {
            this.Serialize(path);
        }

        public void Read(string path)
        {
            FirmwarePackage firmwarePackage = this.Deserialize<FirmwarePackage>(path);
            // Only the firmware list is taken from the deserialized copy, and it replaces the
            // current list rather than merging with it.
            this.Firmwares = firmwarePackage.Firmwares;
        }

        /// <summary>
        /// Returns null, not a partial package, if any single file fails, for example when its node
        /// type cannot be resolved.
        /// </summary>
        public static FirmwarePackage CreatePackage(List<String> files)
        {
            FirmwarePackage package = new FirmwarePackage();
            foreach (string hexFile in files)
            {
                try
                {
                    // The name is lowercased first so an upper-case extension still matches, e.g.
                    // "Node_12.HEX" gives version 12; a name with no such suffix gets version 0.
                    Match m = Regex.Match(hexFile.ToLower(), @"_(?<version>[0-9]+).hex");
                    uint version = (uint)(m.Success ? m.Groups["version"].Value.ToUint() : 0);
                    uint nodetype = EnvironmentHandler.GlobalSettings.GetNodeTypeIdFromFirmwareFileName(hexFile.FileGetName(false));
                    List<FirmwareRange> ranges = new List<FirmwareRange>();
                    // Each node type gets exactly one range; the default, for instance, spans
                    // 0x0080 to 0x7680 (0x7600 bytes) with record length and alignment 0x40 and
                    // pad byte 0x00.
                    switch (nodetype)
                    {
                        case 8:
                            ranges.Add(new FirmwareRange(0x0000, 0x010000, 0x40, 0x40, 0xFF));
                            break;
                        case 9:
                            ranges.Add(new FirmwareRange(0x0000, 0x010000, 0x10, 0x01, 0xFF));
                            break;
                        default:
                            ranges.Add(new FirmwareRange(0x0080, 0x007680, 0x40, 0x40, 0x00));
                            break;
                    }
                    package.Firmwares.Add(new Firmware
                    {
                        HexPath = hexFile,
                        Version = version,
                        NodeTypeId = nodetype,
                        UpperCase = (nodetype == 8) ? true : false,
                        Ranges =  ranges
                    });
                    LogHandler.Log("Handled {0}", hexFile);
                }
                catch (Exception)
                {
                    LogHandler.Log("Could not handle {0}", hexFile);
                    return null;
                }
            }
            return package;
        }

        /// <summary>
        /// Writes the TLV beside the package file with a .tlv extension and returns that path, or
        /// an empty string if reading, encoding or writing throws.
        /// </summary>
        public static string ConvertPackageToTlv(string file)
        {
            try
            {
                string tlvPath = file.FileChangeExtension(".tlv");
                FirmwarePackage package = new FirmwarePackage(file);
                List<byte> tlvData = ConvertPackageToTlv(package);
                tlvData.FileWriteBinary(tlvPath);
                LogHandler.Log("Converted {0}\r\n\tto {1}", file, tlvPath);

                return tlvPath;
            }
            catch (Exception)
            {
                LogHandler.Log("Could not convert {0}", file);
                return string.Empty;
            }
        }

        #region TLV
        /// <summary>
        /// One node firmware TLV per firmware of the package, back to back. Each range of a
        /// firmware becomes one chunk: the hex file's bytes inside the range, gaps filled with the
        /// range's padding byte, sent in blocks of the range's record length.
        /// </summary>
        public static List<byte> ConvertPackageToTlv(FirmwarePackage package)
        {
            List<byte> tlv = new List<byte>();
            foreach (Firmware firmware in package.Firmwares)
            {
                // The hex file is parsed once per firmware, and every range of that firmware is
                // cut from the same parsed chunks.
                HexFile hexFile = new HexFile(firmware.HexPath);
                var programData = new List<KeyValuePair<MemorySector, MemoryChunk>>();
                foreach (FirmwareRange range in firmware.Ranges)
                {
                    var sector = new MemorySector(MemoryType.Flash, range.StartValue, range.Size, range.AlignmentValue, range.RecordLengthValue) { PadValue = range.PaddingValue };
                    // Each range builds its own chunk list from the hex file, pads it to the
                    // sector with the range's pad byte and collapses it to one chunk.
                    var chunks = new MemoryChunkList(hexFile.ChunkList);
                    chunks.PadToRange(sector, range.PaddingValue);
                    programData.Add(new KeyValuePair<MemorySector, MemoryChunk>(sector, chunks.GetSingleChunk));
                }
                tlv.AddRange(CreateNodeFirmwareTlv(programData, firmware.UpperCase, firmware.NodeTypeId, firmware.Version, firmware.MinHardware, firmware.MaxHardware));
            }
            return tlv;
        }

        /// <summary>
        /// The seven entries inside the composite tag-0 TLV form the record layout: a leading 0,
        /// node type, min and max hardware, firmware version, case flag, then tag 4 holding the
        /// 9-bit LZW output of EncodeFirmware.
        /// </summary>
        private static List<byte> CreateNodeFirmwareTlv(IEnumerable<KeyValuePair<MemorySector, MemoryChunk>> programData, bool upperCase, uint nodeType, uint firmwareVersion, uint minHwVersion, uint maxHwVersion)
        {
            return new TlvEntry(TlvIdentifierClass.ContextSpecific, TlvIdentifierMeaning.Composite, (byte)0, GeneralMethods.Concat(new TlvEntry[]{
                    TlvEntry.CreateUnsignedIntTlv(0), 
                    TlvEntry.CreateUnsignedIntTlv(nodeType),
                    TlvEntry.CreateUnsignedIntTlv(minHwVersion),
                    TlvEntry.CreateUnsignedIntTlv(maxHwVersion),
                    TlvEntry.CreateUnsignedIntTlv(firmwareVersion),
                    TlvEntry.CreateUnsignedIntTlv(upperCase ? (uint)1 : (uint)0),
                    new TlvEntry(TlvIdentifierClass.Universal, TlvIdentifierMeaning.Primitive, (byte)4, new Lzw9BitEncode().Encode(EncodeFirmware(programData)).ToList(), false)
                }), false).ToBytes();
        }

        /// <summary>
        /// Record layout per range: 4-byte address, 4-byte size, 1-byte block size, then the data
        /// bytes; e.g. the default range yields address 0x80 and size 0x7600.
        /// </summary>
        private static List<byte> EncodeFirmware(IEnumerable<KeyValuePair<MemorySector, MemoryChunk>> programData)
        {
            List<byte> data = new List<byte>();
            foreach (KeyValuePair<MemorySector, MemoryChunk> chunk in programData)
            {
                // The end address, not only the size, must fit in 32 bits, and the block size must
                // fit in one byte, e.g. 0x40 passes while 0x100 throws.
                TestRangeUnsigned(chunk.Value.Address, 4, "Address out of bounds for node firmware format");
                TestRangeUnsigned(chunk.Value.Address + chunk.Value.Size, 4, "Size out of bounds for node firmware format");
                TestRangeUnsigned(chunk.Key.BlockSize, 1, "Blocksize too large for node firmware format");
                AddDwToList(data, (uint)chunk.Value.Address);
                AddDwToList(data, (uint)chunk.Value.Size);
                data.Add((byte)chunk.Key.BlockSize);
                data.AddRange(chunk.Value.Data);
            }
            // Two zero double words, an address of 0 with a size of 0, mark the end of the record
            // list.
            AddDwToList(data, 0);
            AddDwToList(data, 0);
            return data;
        }

        /// <summary>
        /// The limit is 1 shifted left by 8 times bytes, so 1 byte allows 0 to 255 and 4 bytes
        /// allow 0 to 0xFFFFFFFF; values outside that range are logged and thrown as a
        /// BusinessException.
        /// </summary>
        private static void TestRangeUnsigned(long data, int bytes, string errorText)
        {
            if (data < 0 || data >= (1L << bytes * 8))
            {
                LogHandler.Log(errorText);
                throw new BusinessException(errorText, true);
            }
        }

        /// <summary>
        /// Writes the value least significant byte first, e.g. 0x00007680 becomes 80 76 00 00.
        /// </summary>
        private static void AddDwToList(List<byte> data, uint dw)
        {
            for (int ii = 0; ii < 4; ii++)
            {
                data.Add((byte)((dw >> (ii * 8)) & 0xFF));
            }
        }
        #endregion
    }

    [ClassName("FirmwareRange")]
    public class FirmwareRange
    {
        /// <summary>
        /// Serialized as "0x" plus eight upper-case hex digits, e.g. StartValue 0x80 gives
        /// "0x00000080".
        /// </summary>
        [XmlAttribute]
        public string Start
        {
            get
            {
                return string.Format("0x{0}", StartValue.ToString("X8"));
            }
            set
            {
                // The setter drops the first two characters whatever they are, so the XML value
                // must carry a two-character prefix such as "0x".
                StartValue = value.Substring(2, value.Length - 2).ToLongAsHex();
            }
        }
        [XmlIgnore]
        public long StartValue { get; set; }
        [XmlAttribute]
        public string End
        {
            get
            {
                return string.Format("0x{0}", this.EndValue.ToString("X8"));
            }
            set
            {
                this.EndValue = value.Substring(2, value.Length - 2).ToLongAsHex();
            }
        }
        [XmlIgnore]
        public long EndValue { get; set; }
        /// <summary>
        /// End minus Start, e.g. 0x7680 - 0x0080 = 0x7600; this is the sector size passed to
        /// MemorySector during conversion.
        /// </summary>
        [XmlIgnore]
        public long Size { get { return this.EndValue - this.StartValue; } }
        [XmlAttribute]
        public string RecordLength 
        {
            get
            {
                return this.RecordLengthValue.ToHexString(true);
            }
            set 
            {
                this.RecordLengthValue = value.Substring(2, value.Length - 2).ToLongAsHex(); 
            } 
        }
        [XmlIgnore]
        public long RecordLengthValue { get; set; }
        [XmlAttribute]
        public string Alignment
        {
            get
            {
                return this.AlignmentValue.ToHexString(true);
            }
            set
            {
                this.AlignmentValue = value.Substring(2, value.Length - 2).ToLongAsHex();
            }
        }
        [XmlIgnore]
        public long AlignmentValue { get; set; }
        [XmlAttribute]
        public string Padding
        {
            get
            {
                return this.PaddingValue.ToHexString(true);
            }
            set
            {
                // Parsed as a single byte, because it is the fill value for gaps in the range.
                this.PaddingValue = value.Substring(2, value.Length - 2).ToByteAsHex();
            }
        }
        [XmlIgnore]
        public byte PaddingValue { get; set; }

        public FirmwareRange()
        {
            StartValue = 0;
            EndValue = 0;
            RecordLengthValue = 0;
            AlignmentValue = 0;
            PaddingValue = 0;
        }

        /// <summary>
        /// Arguments follow the attribute order used in CreatePackage: start, end, record length,
        /// alignment, pad byte.
        /// </summary>
        public FirmwareRange(long start, long end, long recordLength, long alignment, byte padding)
        {
            this.StartValue = start;
            this.EndValue = end;
            this.RecordLengthValue = recordLength;
            this.AlignmentValue = alignment;
            this.PaddingValue = padding;
        }
    }
}
