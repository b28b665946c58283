/*
 * Reads and writes the same record layout as raw bytes, where each record starts with 0x3a instead
 * of being hex text. ReadFile consumes the byte list one record at a time, using the count stored
 * in the second byte. It turns data records into MemoryChunks placed at the current base address
 * and takes a new base from each extended linear address record. WriteFile splits chunks into
 * 32-byte blocks. It writes an extended address record whenever the upper 16 bits change, then
 * each data record, and finally an end-of-file record. Every failure is logged and rethrown as
 * BinFileException.
 */
using MiriRio;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace MiriRio {
  [ClassName("BinFile")]
  public class BinFile {
    public static MemoryChunkList ReadFile(string fileName) {
      if (!fileName.FileHasExtension(".bin") || !fileName.FileExists()) {
        var message = "Invalid file path";
        LogHandler.Log(message);
        throw new BinFileException(message);
      }
      var data = new MemoryChunkList();
      long baseAddress = 0;
      try {
        var lineNo = 0;
        // Records are removed from the front of this list as they are parsed, so the loop ends
        // once every byte has been used.
        var bytes = fileName.FileReadAllBytes();
        while (bytes.Any()) {
          lineNo++;
          try {
            if (bytes.Count < 2) {
              var message = string.Format("Not enough bytes on line {0}", lineNo);
              LogHandler.Log(message);
              throw new BinFileException(message);
            }
            // Index 0 holds the 0x3a mark, so the count sits at index 1. A whole record is mark,
            // count, two address bytes, type, data and checksum, which is dataLength + 6; 16 data
            // bytes take 22.
            var dataLength = bytes[1];
            if (bytes.Count < dataLength + 6) {
              var message = string.Format("Incorrect data length on line {0}", lineNo);
              LogHandler.Log(message);
              throw new BinFileException(message);
            }
            var line = new BinFileLine(bytes.GetRange(0, dataLength + 6));
            bytes.RemoveRange(0, dataLength + 6);
            // Other record types are consumed and ignored; an end-of-file record does not stop the
            // loop.
            if (line.RecordType == RecordTypes.Data) {
              // Base 0x00010000 plus offset 0x0200 places the chunk at 0x00010200.
              data.Add(new MemoryChunk(baseAddress + line.Address, line.Data));
            } else if (line.RecordType == RecordTypes.ExtendedLinearAddress) {
              baseAddress = line.Address;
            }
          } catch (Exception err) {
            // This adds the record number; the outer catch wraps the exception again, so callers
            // get a nested message.
            var message = string.Format("Exception on file line {0}: {1}", lineNo, err.Message);
            LogHandler.Log(message);
            throw new BinFileException(message, err);
          }
        }

      } catch (Exception err) {
        var message = string.Format("Exception while reading: {0}", err.Message);
        LogHandler.Log(message);
        throw new BinFileException(message, err);
      }
      return data;
    }

    public static void WriteFile(MemoryChunkList data, string fileName) {
      try {
        long baseAddress = 0;
        using (BinaryWriter outFile = new BinaryWriter(File.Open(fileName, FileMode.Create))) {
          foreach (var chunk in MemoryChunkTools.SplitChunksToBlockSize(data.Chunks, 32)) {
            // The address is split into a 16-bit offset and an upper part: 0x00012345 gives offset
            // 0x2345 and noff 0x00010000. Because baseAddress starts at 0, chunks below 0x10000
            // need no extended record.
            var offset = (int)chunk.Address & 0xffff;
            var noff = (int)(chunk.Address & 0xffff0000);
            if (baseAddress != noff) {
              // The upper 16 bits are written high byte first, so 0x00010000 becomes 0x00, 0x01.
              outFile.Write(new BinFileLine(0, RecordTypes.ExtendedLinearAddress, new List<byte>() { (byte)(noff >> 24), (byte)(noff >> 16) }).ToBytes());
              baseAddress = noff;
            }

            outFile.Write(new BinFileLine(offset, RecordTypes.Data, chunk.Data.ToList()).ToBytes());
          }
          outFile.Write(new BinFileLine(0, RecordTypes.EndOfFile, new List<byte>()).ToBytes());
        }
      } catch (Exception err) {
        var message = string.Format("Exception while writing: {0}", err.Message);
        LogHandler.Log(message);
        throw new BinFileException(message, err);
      }
    }
  }
}
