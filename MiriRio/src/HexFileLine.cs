/*
 * Parses one text record, or builds one from fields, and keeps the decoded bytes in the base list.
 * It also stores the line as lowercase and uppercase ASCII byte lists. Both paths finish with the
 * same checks on length, address, type and checksum.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiriRio {
  [ClassName("HexFileLine")]
  public class HexFileLine : AbstractBinOrHexFileLine {

    public List<byte> ArrayLowerCase { get; private set; }
    public List<byte> ArrayUpperCase { get; private set; }

    public HexFileLine(string line) {

      if (line.IsNullOrEmpty()) { throw new HexFileException("Empty line");}
      line = line.TrimEnd('\r', '\n');
      // The check is repeated because a line holding only line breaks is empty once they are
      // trimmed.
      if (line.IsNullOrEmpty()) { throw new HexFileException("Empty line"); }
      if ((line.Length < 1) || (line[0] != ':')) { throw new HexFileException("Invalid start"); }
      // Eleven characters is ':' plus five bytes as ten hex digits, which is a record with no
      // data.
      if (line.Length < 11) { 
        throw new HexFileException(string.Format("Invalid length {0}", line.Length)); 
      } 
      // Digits are read in pairs from index 1, stopping so that i + 1 stays in range. An odd
      // trailing digit is skipped here, and the length check below then rejects the line.
      for (int i = 1; i < (line.Length - 1); i += 2) {
        try {
          // The first digit becomes the high nibble, so "1F" gives (1 << 4) + 15 = 0x1F. The
          // number in the error is the character position, not a line number.
          Bytes.Add((byte)((((byte)line[i]).ToHexByte() << 4) + ((byte)line[i + 1]).ToHexByte()));
        } catch (BusinessException) { 
          throw new HexFileException(string.Format("Invalid char at line {0}", i)); 
        }
      }

      // The line must be ':' plus two digits per record byte; a count of 0x10 needs 2 * 21 + 1 =
      // 43 characters.
      if (line.Length != (2 * (DataLength + 5) + 1)) {
        throw new HexFileException(string.Format("Invalid length {0}", DataLength));
      }

      // Each character is stored as one byte, in both cases.
      ArrayLowerCase = line.ToLower().ToCharArray().Select(c => (byte)c).ToList();
      ArrayUpperCase = line.ToUpper().ToCharArray().Select(c => (byte)c).ToList();

      VerifyConstruction();
    }

    public HexFileLine(int address, RecordTypes recordType, List<byte> data) : base(address, recordType, data) {
      // Both text forms are taken from the built record's own string, so they match its bytes.
      string temp = ToString();
      ArrayLowerCase = temp.ToLower().Select(a => (byte)a).ToList();
      ArrayUpperCase = temp.ToUpper().Select(a => (byte)a).ToList();
      VerifyConstruction();
    }

    /// <summary>
    /// Length is checked first because the address and checksum checks read bytes that only exist
    /// when the length is right.
    /// </summary>
    private void VerifyConstruction() {
      if (!ValidLength) { 
        throw new HexFileException(string.Format("Invalid length {0}", DataLength)); 
      }
      if (!ValidAddress) { 
        throw new HexFileException(string.Format("Invalid address {0}", Address)); 
      }
      if (!ValidRecordType) { 
        throw new HexFileException(string.Format("Invalid type {0}", RecordType)); 
      }
      if (!ValidChecksum) { 
        throw new HexFileException(string.Format("Invalid checksum {0}", Checksum)); 
      }
    }
  }
}
