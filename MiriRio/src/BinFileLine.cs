/*
 * Parses or builds one binary record and throws unless its length, address, type and checksum all
 * hold. The list constructor expects the 0x3a mark, stores the bytes after it and then validates.
 * The field constructor builds the record through the base and runs the same checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiriRio {
  [ClassName("BinFileLine")]
  public class BinFileLine : AbstractBinOrHexFileLine {
    public BinFileLine(List<byte> bytes) {
      if (bytes.Count < 1 || bytes[0] != 0x3a) { 
        throw new BinFileException("Invalid start code");
      }
      // Six bytes is the smallest record: mark, count, two address bytes, type and checksum, with
      // no data.
      if (bytes.Count < 6) { 
        throw new BinFileException(string.Format("Invalid length {0}", bytes.Count));
      } 
      Bytes.AddRange(bytes.GetRange(1, bytes.Count - 1));

      VerifyConstruction();
    }

    public BinFileLine(int address, RecordTypes recordType, List<byte> data) : base(address, recordType, data) {
      VerifyConstruction();
    }

    /// <summary>
    /// Length is checked first because Address reads data bytes for extended address records and
    /// Checksum reads the last byte.
    /// </summary>
    private void VerifyConstruction() {
      if (!ValidLength) { 
        throw new BinFileException(string.Format("Invalid length {0}", DataLength)); 
      }
      if (!ValidAddress) { 
        throw new BinFileException(string.Format("Invalid address {0}", Address)); 
      }
      if (!ValidRecordType) { 
        throw new BinFileException(string.Format("Invalid type {0}", RecordType)); 
      }
      if (!ValidChecksum) { 
        throw new BinFileException(string.Format("Invalid checksum {0}", Checksum)); 
      }
    }
  }
}
