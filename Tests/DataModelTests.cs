/*
 * Tests of the data model: Intel hex files read into merged address ranges or refused on a bad
 * record, a hex image converted to a padded bin file and read back, 9-bit LZW encoding round
 * trips, and shipped XML settings and a sample configuration loaded. Each test instance creates
 * its own temporary folder in the constructor and deletes it with all its contents in Dispose, so
 * files one test writes never meet another's. Hex input is built with Line, so each record's text,
 * checksum included, is formatted by HexFileLine itself. Shipped files are located from
 * TestSetup.Root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using MiriRio;
using Xunit;

namespace Tests
{
    public class DataModelTests : IDisposable
    {
        /// <summary>
        /// A Guid in "N" form makes the folder name unique per test instance, so tests running in
        /// parallel write to separate folders.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "DataModelTests_" + Guid.NewGuid().ToString("N"));

        public DataModelTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // The recursive delete also removes the hex and bin files the tests leave behind.
            Directory.Delete(_dir, true);
        }

        private static string Line(int address, RecordTypes type, IEnumerable<byte> data)
        {
            return new HexFileLine(address, type, data.ToList()).ToString();
        }

        private string WriteHex(params string[] lines)
        {
            // Every call writes the same file name, so a second call in one test overwrites the
            // first image.
            var path = Path.Combine(_dir, "image.hex");
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// The shipped data files lie in WheelchairBuilder/Files, found upwards from the test
        /// assembly.
        /// </summary>
        private static string FilesDirectory()
        {
            return Path.Combine(TestSetup.Root, "WheelchairBuilder", "Files");
        }

        [Fact]
        public void HexFileIsReadIntoItsMemoryRanges()
        {
            // The extended linear address record sets the upper 16 address bits to 0x0808, so data
            // at 0x0000 lands at 0x08080000. The two 16-byte lines merge into one 32-byte range,
            // while the 2-byte line at 0x0100 stays a range of its own.
            var path = WriteHex(
                Line(0, RecordTypes.ExtendedLinearAddress, new byte[] { 0x08, 0x08 }),
                Line(0x0000, RecordTypes.Data, Enumerable.Range(0, 16).Select(i => (byte)i)),
                Line(0x0010, RecordTypes.Data, Enumerable.Range(16, 16).Select(i => (byte)i)),
                Line(0x0100, RecordTypes.Data, new byte[] { 0xAA, 0xBB }),
                Line(0, RecordTypes.EndOfFile, new byte[0]));

            var hex = new HexFile(path);
            hex.ChunkList.MergeAdjacentChunks();

            var ranges = hex.ChunkList.Ranges.Select(r => (r.Address, r.Size)).ToList();
            Assert.Equal(new[] { (0x08080000L, 32L), (0x08080100L, 2L) }, ranges);
            // Bytes 12 to 15 of the first range hold 0x0C to 0x0F; read little-endian they give
            // 0x0F0E0D0C.
            Assert.Equal(0x0F0E0D0CL, hex.ChunkList.Read(0x0808000C, 4, Endian.LittleEndian));
        }

        [Fact]
        public void HexFileWithBadChecksumIsRefused()
        {
            var good = Line(0x0000, RecordTypes.Data, new byte[] { 1, 2, 3, 4 });
            // Replaces the last two hex characters, the record's checksum byte, with a different
            // pair, so the line no longer checks.
            var bad = good.Substring(0, good.Length - 2) + (good.EndsWith("00") ? "01" : "00");
            var path = WriteHex(bad, Line(0, RecordTypes.EndOfFile, new byte[0]));

            Assert.Throws<HexFileException>(() => new HexFile(path));
        }

        /// <summary>
        /// The image holds its first bytes and the property block (start and size at image start
        /// + 0x1000); the bin file covers the whole executable range, gaps read back as 0xFF and
        /// the checksum at the end is accepted.
        /// </summary>
        [Fact]
        public void HexFileConvertedToBinFileIsPaddedToItsRange()
        {
            const long start = 0x280000;
            const long size = 0x2000;
            // Start and size go in as 32-bit values in BitConverter's byte order, followed by
            // eight further bytes.
            var properties = BitConverter.GetBytes((uint)start).Concat(BitConverter.GetBytes((uint)size))
                .Concat(new byte[] { 1, 0, 2, 0, 3, 0, 0, 0 });
            var path = WriteHex(
                Line(0, RecordTypes.ExtendedLinearAddress, new byte[] { 0x00, 0x28 }),
                Line(0x0000, RecordTypes.Data, new byte[] { 0x11, 0x22, 0x33, 0x44 }),
                Line(0x1000, RecordTypes.Data, properties),
                Line(0, RecordTypes.EndOfFile, new byte[0]));

            var data = new HexFile(path).ChunkList;
            var definition = new Urib2SystemDefinition();
            definition.ConvertToBin(ref data);
            var binPath = Path.Combine(_dir, "image.bin");
            BinFile.WriteFile(data, binPath);

            var bin = BinFile.ReadFile(binPath);
            definition.ValidateBinFile(bin, 2);
            bin.MergeAdjacentChunks();
            var chunk = bin.GetSingleChunk;
            Assert.Equal(start, chunk.Address);
            Assert.Equal(size, chunk.Size);
            // Address start + 4 was never in the hex file, so it reads back as 0xFF padding.
            Assert.Equal(0xFFL, bin.Read(start + 4, 1, Endian.LittleEndian));
            Assert.Equal(0x44332211L, bin.Read(start, 4, Endian.LittleEndian));
        }

        /// <summary>
        /// Zero bytes included (firmware headers are full of them); the longer input needs more
        /// composite codes than the 9-bit table's 254, so both sides start their tables again.
        /// </summary>
        [Fact]
        public void Lzw9BitEncodingRoundTrips()
        {
            foreach (int length in new[] { 200, 5000 })
            {
                // Every fourth byte is zero; others take i % 3 + i / 50, e.g. i = 1 gives 1 and i
                // = 51 gives 1.
                var input = Enumerable.Range(0, length).Select(i => (byte)(i % 4 == 0 ? 0 : i % 3 + i / 50)).ToList();

                var encoded = new Lzw9BitEncode().Encode(input).ToList();
                var decoded = new Lzw9BitDecode().Decode(encoded).ToList();

                Assert.Equal(input, decoded);
            }
        }

        /// <summary>
        /// The shipped SettingsGlobal.xml knows production site 1 and product code 05 with a
        /// four-digit unique part.
        /// </summary>
        [Fact]
        public void SerialNumbersAreCheckedAgainstTheGlobalSettings()
        {
            var settings = ExtensionMethods.Deserialize<GlobalSettings>(Path.Combine(FilesDirectory(), "SettingsGlobal.xml"));

            // 1051234 splits as site 1, product 05, unique part 1234. 9051234 has site 9, and
            // 105123 leaves only three unique digits.
            Assert.True(settings.IsValidSerialNumber(1051234));
            Assert.False(settings.IsValidSerialNumber(9051234));
            Assert.False(settings.IsValidSerialNumber(105123));
        }

        [Fact]
        public void ShippedIdSettingsAndSampleConfigurationLoad()
        {
            var files = FilesDirectory();
            var ids = ExtensionMethods.Deserialize<IdSettings>(Path.Combine(files, "SettingsId.xml"));
            var config = new ConfigurationFileIcs4(Path.Combine(files, "Samples", "Sample.ics4cfg"));

            // Every setting of the sample has a definition.
            Assert.Equal(3, config.AllSettingElements.Count(s => ids.GetIdDefinition(s.Id) != null));
            // Id 260 must be defined with the Uint32 parameter type.
            Assert.Equal(RnetFtdiHandler.ParameterTypes.Uint32, ids.GetIdDefinition(260).Type);
        }
    }
}
