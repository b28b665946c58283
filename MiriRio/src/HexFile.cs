/*
 * Loads Intel HEX files into a list of parsed records plus a MemoryChunkList holding data at
 * absolute addresses, writes chunk lists back as HEX, and converts them to binary files. The
 * constructor runs ReadFile, which fills Lines and ChunkList. WriteFile and Reformat both merge
 * and re-split the chunks; WriteFile sends the records to a file and Reformat to Lines. The
 * derived classes load a file and then check its address bounds, and UribHexFile also verifies an
 * embedded checksum and reads organization and product IDs. The two system definitions are static
 * and shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace MiriRio
{
    [ClassName("HexFile")]
    public class HexFile
    {
        private static UribSystemDefinition _uribSystemDefinition = new UribSystemDefinition();
        private static Urib2SystemDefinition _urib2SystemDefinition = new Urib2SystemDefinition();

        public string FilePath { get; private set; }

        public string FileName
        {
            get { return FilePath.FileGetName(false); }
        }

        public string FileNameWithExtension
        {
            get { return FilePath.FileGetName(true); }
        }

        public List<HexFileLine> Lines { get; set; }
        public MemoryChunkList ChunkList { get; set; }

        public HexFile(string path)
        {
            FilePath = path;
            ReadFile();
        }

        /// <summary>
        /// The extension and existence check runs outside the try, so "Invalid path" is thrown
        /// unwrapped. Parse errors arrive wrapped twice: first with the line number, then by the
        /// outer catch.
        /// </summary>
        private void ReadFile()
        {
            if (!FilePath.EndsWith(".hex", StringComparison.InvariantCultureIgnoreCase) || !FilePath.FileExists())
                throw new HexFileException("Invalid path");

            Lines = new List<HexFileLine>();
            ChunkList = new MemoryChunkList();
            Int64 fileBaseAddress = 0;

            try
            {
                using (FileStream fileStream = System.IO.File.OpenRead(FilePath))
                using (var streamReader = new StreamReader(fileStream, encoding: System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 128))
                {
                    int lineNr = 0;
                    string line;
                    bool breakFlag = false;

                    // Reading stops at the end of the stream, at the first empty line, or after an
                    // EndOfFile record. Records of other types are kept in Lines but add no data.
                    while (!breakFlag && (line = streamReader.ReadLine()).IsNotNullOrEmpty())
                    {
                        lineNr++;

                        try
                        {
                            var lineData = new HexFileLine(line);
                            Lines.Add(lineData);

                            switch (lineData.RecordType)
                            {
                                case RecordTypes.Data:
                                    // Data addresses are offsets from the last
                                    // ExtendedLinearAddress record; before any such record, the
                                    // base is 0.
                                    ChunkList.Add(new MemoryChunk(fileBaseAddress + lineData.Address, lineData.Data));
                                    break;

                                case RecordTypes.ExtendedLinearAddress:
                                    fileBaseAddress = lineData.Address;
                                    break;

                                case RecordTypes.EndOfFile:
                                    breakFlag = true;
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new HexFileException(string.Format("Error on line {0}: {1}", lineNr, ex.Message), ex);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                throw new HexFileException(string.Format("Exception while reading: {0}", ex.Message), ex);
            }
        }

        public void WriteFile(string fileName, Int64 lineSize = 32)
        {
            try
            {
                // baseAddress starts at 0, so data below 0x10000 is written without an
                // ExtendedLinearAddress record.
                ulong baseAddress = 0;
                var chunkList = new MemoryChunkList(ChunkList);
                // Merging first makes the split follow lineSize rather than the record boundaries
                // of the source file.
                chunkList.MergeAdjacentChunks();

                using (var stream = new StreamWriter(fileName, false))
                {
                    foreach (var chunk in MemoryChunkTools.SplitChunksToBlockSize(chunkList.Chunks, lineSize))
                    {
                        // Example: 0x08081020 gives the offset 0x1020 and the upper part
                        // 0x08080000. The upper part is written as the record bytes 0x08, 0x08,
                        // and only when it differs from the previous block's.
                        var lowAddress = (int)(chunk.Address & 0xFFFF);
                        var highAddress = (ulong)(chunk.Address & 0xFFFF0000);

                        if (baseAddress != highAddress)
                        {
                            stream.WriteLine(new HexFileLine(0, RecordTypes.ExtendedLinearAddress, new List<byte>() { (byte)(highAddress >> 24), (byte)(highAddress >> 16) }).ToString());
                            baseAddress = highAddress;
                        }

                        stream.WriteLine(new HexFileLine(lowAddress, RecordTypes.Data, chunk.Data.ToList()).ToString());
                    }

                    stream.WriteLine(new HexFileLine(0, RecordTypes.EndOfFile, new List<byte>()).ToString());
                }
            }
            catch (Exception ex)
            {
                throw new HexFileException(string.Format("Exception while writing: {0}", ex.Message), ex);
            }
        }

        /// <summary>
        /// Builds Lines with the same record layout WriteFile produces, without writing to disk.
        /// </summary>
        public void Reformat(Int64 lineSize = 32)
        {
            Lines = new List<HexFileLine>();
            ulong baseAddress = 0;
            var chunkList = new MemoryChunkList(ChunkList);
            chunkList.MergeAdjacentChunks();

            foreach (var chunk in MemoryChunkTools.SplitChunksToBlockSize(chunkList.Chunks, lineSize))
            {
                var lowAddress = (int)(chunk.Address & 0xFFFF);
                var highAddress = (ulong)(chunk.Address & 0xFFFF0000);

                if (baseAddress != highAddress)
                {
                    Lines.Add(new HexFileLine(0, RecordTypes.ExtendedLinearAddress, new List<byte>() { (byte)(highAddress >> 24), (byte)(highAddress >> 16) }));
                    baseAddress = highAddress;
                }

                Lines.Add(new HexFileLine(lowAddress, RecordTypes.Data, chunk.Data.ToList()));
            }

            Lines.Add(new HexFileLine(0, RecordTypes.EndOfFile, new List<byte>()));
        }

        /// <summary>
        /// Appends a checksum through the Urib or Urib2 system definition, then overwrites the file
        /// at FilePath and reads it back, so that Lines and ChunkList match what was written. Any
        /// exception, including one from the rewrite or the reread, is logged and reported as
        /// false.
        /// </summary>
        public bool ExtendWithChecksum(bool urib2)
        {
            try
            {
                var chunkList = ChunkList;

                if (urib2)
                {
                    _urib2SystemDefinition.ExtendWithChecksum(ref chunkList);
                }
                else
                {
                    _uribSystemDefinition.ExtendWithChecksum(ref chunkList);
                }

                WriteFile(FilePath);
                ReadFile();

                return true;
            }
            catch (Exception)
            {
                LogHandler.Log("Could not extend hex file with checksum {0}", FilePath);
                return false;
            }
        }

        /// <summary>
        /// Merges ChunkList in place, so this instance keeps the merged layout afterwards. The
        /// output goes to BinFilesDirectory under this file's name, with the extension changed to
        /// .bin.
        /// </summary>
        public string ConvertToBinFile(bool urib2)
        {
            try
            {
                ChunkList.MergeAdjacentChunks();
                var chunkList = ChunkList;

                if (urib2)
                {
                    _urib2SystemDefinition.ConvertToBin(ref chunkList);
                }
                else
                {
                    _uribSystemDefinition.ConvertToBin(ref chunkList);
                }

                var filePath = EnvironmentHandler.BinFilesDirectory.DirCombine(FileNameWithExtension).FileChangeExtension(".bin");

                BinFile.WriteFile(ChunkList, filePath);

                // Test
                var binFile = BinFile.ReadFile(filePath);
                // The read-back list is merged and then discarded. A failure in reading or merging
                // the written file still lands in the catch, and the method returns string.Empty.
                binFile.MergeAdjacentChunks();

                LogHandler.Log("Converted {0}\r\n\tto {1}", this.FilePath, filePath);
                return filePath;
            }
            catch (Exception)
            {
                LogHandler.Log("Could not convert {0}", this.FilePath);
                return string.Empty;
            }
        }

        /// <summary>
        /// Runs the same steps as the instance method on a HexFile loaded from file. Because the
        /// constructor runs inside the try, a load error also ends in an empty-string return.
        /// </summary>
        public static string ConvertToBinFile(bool urib2, string file)
        {
            try
            {
                var tempHexFile = new HexFile(file);
                tempHexFile.ChunkList.MergeAdjacentChunks();
                var chunkList = tempHexFile.ChunkList;

                if (urib2)
                {
                    _urib2SystemDefinition.ConvertToBin(ref chunkList);
                }
                else
                {
                    _uribSystemDefinition.ConvertToBin(ref chunkList);
                }

                var filePath = EnvironmentHandler.BinFilesDirectory.DirCombine(tempHexFile.FileNameWithExtension).FileChangeExtension(".bin");

                BinFile.WriteFile(tempHexFile.ChunkList, filePath);

                // Test
                var binFile = BinFile.ReadFile(filePath);
                binFile.MergeAdjacentChunks();

                LogHandler.Log("Converted {0}\r\n\tto {1}", file, filePath);
                return filePath;
            }
            catch (Exception)
            {
                LogHandler.Log("Could not convert {0}", file);
                return string.Empty;
            }
        }
    }

    [ClassName("CoPilotHexFile")]
    public class CoPilotHexFile : HexFile
    {
        /// <summary>
        /// Merges the chunks, rebuilds Lines with a line size of 128, and rejects any file whose
        /// lowest address is not 0x08000000.
        /// </summary>
        public CoPilotHexFile(string path) : base(path)
        {
            ChunkList.MergeAdjacentChunks();
            Reformat(128);

            if (ChunkList.Bounds.Address != 0x8000000)
                throw new HexFileException("The hex file does not start on address 0x08000000");
        }
    }

    [ClassName("Ics3MasterHexFile")]
    public class Ics3MasterHexFile : HexFile
    {
        /// <summary>
        /// Fails unless WheelchairSystem.MasterVerified is true. When the master is not a
        /// TiArmNode, the file must also start at or above 0x00C00000.
        /// </summary>
        public Ics3MasterHexFile(string path) : base(path)
        {
            ChunkList.MergeAdjacentChunks();
            Reformat(128);

            if (!WheelchairSystem.MasterVerified)
                throw new HexFileException("The Master is not verified !");

            if (!WheelchairSystem.Master.TiArmNode && ChunkList.Bounds.Address < 0xC00000)
                throw new HexFileException("The hex file starts before address 0x00C00000");
        }
    }

    [ClassName("UribHexFile")]
    public class UribHexFile : HexFile
    {
        private List<byte> _data;

        public UInt32 OrganizationId { get; set; }
        public UInt32 ProductId { get; set; }
        public Double VersionAsDouble { get; set; }
        public string Version { get; set; }
        public bool Urib2 { get; set; }

        /// <summary>
        /// Checks run in this order: version in the file name, optional checksum extension, bounds,
        /// single chunk, then checksum and ID extraction. These throw HexFileException, except that
        /// reading the Urib2 header can throw ExecutableException.
        /// </summary>
        public UribHexFile(string path) : base(path)
        {
            // Example: a lowercased path ending in "board_v1_23.hex" gives Version "1.23".
            var regex = new Regex(@"_v(?<high>[0-9]+)_(?<low>[0-9]+).hex");
            var match = regex.Match(path.ToLower());
            if (match.Success)
            {
                this.Version = match.Groups["high"].Value + "." + match.Groups["low"].Value;
                this.VersionAsDouble = this.Version.ToDouble();
            }
            else
                throw new HexFileException("The hex file does not contain the version in the file name");

            ChunkList.MergeAdjacentChunks();

            // A file that starts at 0x8080000 but ends before 0x80C0000 is extended through the
            // Urib definition and merged again. If ExtendWithChecksum returns false, the end stays
            // below 0x80C0000 and the bounds test below rejects the file.
            if (ChunkList.Bounds.Address == 0x8080000 && ChunkList.Bounds.End < 0x80C0000)
            {
                ExtendWithChecksum(false);
                ChunkList.MergeAdjacentChunks();
            }

            // Urib images start at 0 and reach at least 0x1DFE0. Urib2 images must span exactly
            // 0x8080000 to 0x80C0000, or 0x280000 to 0x300000.
            bool uribPass = ChunkList.Bounds.Address == 0x0 && ChunkList.Bounds.End >= 0x1DFE0;
            bool urib2Pass = ChunkList.Bounds.Address == 0x8080000 && ChunkList.Bounds.End == 0x80C0000 ||
                             ChunkList.Bounds.Address == 0x280000 && ChunkList.Bounds.End == 0x300000;

            if (!uribPass && !urib2Pass)
                throw new HexFileException("The hex file bounds are incorrect");

            MemoryChunk chunk;

            try
            {
                chunk = ChunkList.GetSingleChunk;
            }
            catch (MemoryRangeException ex)
            {
                throw new HexFileException(ex.Message);
            }

            if (uribPass)
            {
                // Only the first 0x1DFE0 bytes are kept. Their last two bytes hold the checksum of
                // all the earlier bytes, low byte first. The organization and product IDs sit
                // eight and six bytes from the end, also low byte first.
                _data = chunk.Data.ToList().GetRange(0, 0x1DFE0);

                if (ChecksumMethods.GetFlashChecksum(_data.GetRange(0, _data.Count - 2)) != (_data[_data.Count - 2] | (_data[_data.Count - 1] << 8)))
                    throw new HexFileException("The hex file has an invalid checksum");

                OrganizationId = (uint)(_data[_data.Count - 8] | (_data[_data.Count - 7] << 8));
                ProductId = (uint)(_data[_data.Count - 6] | (_data[_data.Count - 5] << 8));
            }

            if (urib2Pass)
            {
                Urib2 = true;
                _data = chunk.Data.ToList().Copy();
                // The last four bytes hold the CRC of all the earlier bytes, low byte first. For
                // example, 0x80C0000 minus 0x8080000 gives 0x40000 bytes, so 0x3FFFC bytes are
                // hashed.
                uint calcChecksum = ChecksumMethods.GetFlashChecksum32(_data.Copy(), _data.Count - 4);
                uint actualChecksum = (uint)(_data[_data.Count - 4] | (_data[_data.Count - 3] << 8) | (_data[_data.Count - 2] << 16) | (_data[_data.Count - 1] << 24));

                if (calcChecksum != actualChecksum)
                    throw new HexFileException("The hex file has an invalid checksum");

                var executableProperties = new ExecutableProperties(ChunkList);

                OrganizationId = (uint)executableProperties.OrgId;
                ProductId = (uint)executableProperties.ProductId;
            }
        }

        public bool Matches(uint organizationId, uint productId)
        {
            // True only when the stored OrganizationId is nonzero, the productId argument is
            // nonzero, and both stored IDs equal the arguments.
            return OrganizationId > 0 && productId > 0 && OrganizationId == organizationId && ProductId == productId;
        }

        /// <summary>
        /// For Urib images, appends 32 bytes to the copy: 22 bytes of 0xFF, the organization and
        /// product IDs high byte first, a zero byte, the low 24 bits of serialnumber high byte
        /// first, and a checksum of everything before it, low byte first. This grows 0x1DFE0 bytes
        /// to 0x1E000. Urib2 data gets no additions, and serialnumber is ignored.
        /// </summary>
        public List<byte> BytesWithSerialnumber(ulong serialnumber)
        {
            var retValue = this._data.Copy();

            if (!Urib2)
            {
                for (int i = 0; i < 22; i++)
                    retValue.Add(0xFF);

                retValue.Add((byte)(OrganizationId >> 8));
                retValue.Add((byte)(OrganizationId & 0xFF));
                retValue.Add((byte)(ProductId >> 8));
                retValue.Add((byte)(ProductId & 0xFF));
                retValue.Add(0x00);
                retValue.Add((byte)((serialnumber & 0xFF0000) >> 16));
                retValue.Add((byte)((serialnumber & 0x00FF00) >> 8));
                retValue.Add((byte)(serialnumber & 0x0000FF));

                ushort checksum = ChecksumMethods.GetFlashChecksum(retValue);

                retValue.Add((byte)(checksum & 0xFF));
                retValue.Add((byte)(checksum >> 8));
            }

            return retValue;
        }

        public override string ToString()
        {
            return this.FileName;
        }
    }
}
