/*
 * FileZip packs a log and a configuration into one archive. FileUnzip extracts the entry with the
 * requested extension into the target folder and returns the extracted path. It returns an empty
 * string when no entry has that extension or when the file is not a zip archive, here a plain text
 * log.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using MiriRio;
using Xunit;

namespace Tests
{
    public class ExtensionMethodsTests
    {
        [Fact]
        public void ZippedFilesUnzipByExtension()
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            var config = Path.Combine(folder, "chair.icscfg");
            var log = Path.Combine(folder, "chair.log");
            File.WriteAllText(config, "<config />");
            File.WriteAllText(log, "log");
            var zip = Path.Combine(folder, "backup.zip");

            zip.FileZip(new List<string> { log, config }, CompressionLevel.Optimal);
            var extracted = zip.FileUnzip(Path.Combine(folder, "out"), ".icscfg");

            Assert.Equal(Path.Combine(folder, "out", "chair.icscfg"), extracted);
            Assert.Equal("<config />", File.ReadAllText(extracted));
            Assert.Equal(string.Empty, zip.FileUnzip(folder, ".icssub"));
            Assert.Equal(string.Empty, log.FileUnzip(folder, ".icscfg"));
            Directory.Delete(folder, true);
        }
    }
}
