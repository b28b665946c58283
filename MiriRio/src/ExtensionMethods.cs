using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace MiriRio
{
    /// <summary>
    /// Small helpers the whole library calls as extension methods.
    /// </summary>
    [ClassName("ExtensionMethods")]
    public static class ExtensionMethods
    {
        /// <summary>
        /// A file or folder older than this counts as old.
        /// </summary>
        private static readonly TimeSpan OldAge = TimeSpan.FromDays(365);

        #region Delegates

        public static void Execute(this Action action)
        {
            action?.Invoke();
        }

        public static void Execute<T>(this Action<T> action, T parameter)
        {
            action?.Invoke(parameter);
        }

        public static void Execute<T1, T2>(this Action<T1, T2> action, T1 parameter1, T2 parameter2)
        {
            action?.Invoke(parameter1, parameter2);
        }

        public static void Execute<T1, T2, T3>(this Action<T1, T2, T3> action, T1 parameter1, T2 parameter2, T3 parameter3)
        {
            action?.Invoke(parameter1, parameter2, parameter3);
        }

        public static void Fire<T1, T2>(this Delegates.Generic<T1, T2> handler, T1 parameter1, T2 parameter2)
        {
            handler?.Invoke(parameter1, parameter2);
        }

        #endregion // Delegates

        #region Strings and collections

        public static bool IsNullOrEmpty(this string text)
        {
            return string.IsNullOrEmpty(text);
        }

        public static bool IsNotNullOrEmpty(this string text)
        {
            return !string.IsNullOrEmpty(text);
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items)
        {
            return items == null || !items.Any();
        }

        public static bool IsNotNullOrEmpty<T>(this IEnumerable<T> items)
        {
            return !items.IsNullOrEmpty();
        }

        /// <summary>
        /// The empty key stands for no text.
        /// </summary>
        public static bool IsNullOrEmpty(this TranslationKeys key)
        {
            return key == TranslationKeys.Empty;
        }

        public static bool IsNotNullOrEmpty(this TranslationKeys key)
        {
            return key != TranslationKeys.Empty;
        }

        /// <summary>
        /// True when the list holds exactly the given number of items.
        /// </summary>
        public static bool Amount<T>(this IEnumerable<T> items, int amount)
        {
            return items != null && items.Count() == amount;
        }

        public static string Format(this string format, params object[] objects)
        {
            return objects == null || objects.Length == 0 ? format : string.Format(format, objects);
        }

        public static List<T> Copy<T>(this List<T> items)
        {
            return new List<T>(items);
        }

        /// <summary>
        /// The items from index on.
        /// </summary>
        public static List<T> CopyFrom<T>(this List<T> items, int index)
        {
            return items.GetRange(index, items.Count - index);
        }

        public static byte[] GetRange(this byte[] bytes, int index, int count)
        {
            var range = new byte[count];
            Array.Copy(bytes, index, range, 0, count);
            return range;
        }

        public static string[] GetRange(this string[] items, int index, int count)
        {
            var range = new string[count];
            Array.Copy(items, index, range, 0, count);
            return range;
        }

        /// <summary>
        /// The items joined by single spaces, so command line arguments split at spaces become one
        /// text again.
        /// </summary>
        public static string ToArrayString(this string[] items)
        {
            return string.Join(" ", items);
        }

        public static bool EqualsIgnoreCase(this string text, string other)
        {
            return string.Equals(text, other, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// string.Format with the invariant culture, so numbers read the same on every PC.
        /// </summary>
        public static string FormatSpecial(this string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }

        /// <summary>
        /// A revision held in hundredths as its decimal text: 3400 gives "34.00".
        /// </summary>
        public static string ToDoubleString(this uint value)
        {
            return (value / 100.0).ToString("0.00", CultureInfo.InvariantCulture);
        }

        public static string ToEnumString<T>(this List<T> items)
        {
            return string.Join(", ", items.Select(item => item.ToString()));
        }

        public static string ToUintString(this List<uint> values)
        {
            return string.Join(", ", values);
        }

        public static uint Average(this IEnumerable<uint> values)
        {
            return values.IsNullOrEmpty() ? 0u : (uint)values.Select(value => (double)value).Average();
        }

        #endregion // Strings and collections

        #region Conversions

        public static int ToInt(this string text, int defaultValue = 0)
        {
            int value;
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public static long ToLong(this string text, long defaultValue = 0)
        {
            long value;
            return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public static uint ToUint(this string text, uint defaultValue = 0)
        {
            uint value;
            return uint.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public static ushort ToUshort(this string text, ushort defaultValue = 0)
        {
            ushort value;
            return ushort.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public static byte ToByte(this string text, byte defaultValue = 0)
        {
            byte value;
            return byte.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        /// <summary>
        /// Accepts a point or a comma as decimal separator.
        /// </summary>
        public static double ToDouble(this string text, double defaultValue = 0)
        {
            double value;
            return double.TryParse(text?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public static long ToLongAsHex(this string text)
        {
            return long.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        public static byte ToByteAsHex(this string text)
        {
            return byte.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The value of one hexadecimal digit character.
        /// </summary>
        public static byte ToHexByte(this char digit)
        {
            return byte.Parse(digit.ToString(), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        public static byte ToHexByte(this byte digit)
        {
            return ((char)digit).ToHexByte();
        }

        /// <summary>
        /// The characters of a string as bytes (Latin-1).
        /// </summary>
        public static byte[] ToByteArray(this string text)
        {
            return text.Select(c => (byte)c).ToArray();
        }

        /// <summary>
        /// Joins the bytes to a number, most significant byte first when bigEndian is set.
        /// </summary>
        public static int ToInt(this List<byte> bytes, bool bigEndian)
        {
            var ordered = bigEndian ? bytes : Enumerable.Reverse(bytes);
            return ordered.Aggregate(0, (value, b) => (value << 8) | b);
        }

        public static string ToHexString(this long value, bool prefix, int digits = 0)
        {
            return (prefix ? "0x" : string.Empty) + value.ToString("X" + digits);
        }

        public static string ToHexString(this uint value, bool prefix, int digits = 0)
        {
            return ((long)value).ToHexString(prefix, digits);
        }

        public static string ToHexString(this int value, bool prefix, int digits = 0)
        {
            return (prefix ? "0x" : string.Empty) + value.ToString("X" + digits);
        }

        public static string ToHexString(this ushort value, bool prefix, int digits = 0)
        {
            return ((long)value).ToHexString(prefix, digits);
        }

        public static string ToHexString(this byte value, bool prefix, int digits = 2)
        {
            return ((long)value).ToHexString(prefix, digits);
        }

        /// <summary>
        /// The bytes as hexadecimal pairs, separated by spaces.
        /// </summary>
        public static string ToByteString(this IEnumerable<byte> bytes)
        {
            return string.Join(" ", bytes.Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// The bytes as text; control characters shown as their hexadecimal value when showControl is set,
        /// and the text quoted where quote is set.
        /// </summary>
        public static string ToCharString(this IEnumerable<byte> bytes, bool showControl, bool quote = false)
        {
            var text = new StringBuilder();
            foreach (var b in bytes)
            {
                if (b < 0x20 || b > 0x7E)
                {
                    if (showControl)
                        text.AppendFormat("<{0:X2}>", b);
                }
                else
                    text.Append((char)b);
            }
            return quote ? $"\"{text}\"" : text.ToString();
        }

        public static string ToCharString(this string text, bool showControl, bool quote = false)
        {
            return text.ToByteArray().ToCharString(showControl, quote);
        }

        #endregion // Conversions

        #region Files and folders

        public static string DirCombine(this string directory, string name, bool isDirectory = true)
        {
            return Path.Combine(directory ?? string.Empty, name ?? string.Empty);
        }

        public static bool FileExists(this string path)
        {
            return path.IsNotNullOrEmpty() && File.Exists(path);
        }

        public static bool DirExists(this string path)
        {
            return path.IsNotNullOrEmpty() && Directory.Exists(path);
        }

        /// <summary>
        /// Creates the folder where it can; false where it could not be made.
        /// </summary>
        public static bool DirCreate(this string path)
        {
            try
            {
                if (path.IsNotNullOrEmpty())
                    Directory.CreateDirectory(path);
                return path.DirExists();
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool DirIsOld(this string path)
        {
            return DateTime.Now - Directory.GetLastWriteTime(path) > OldAge;
        }

        public static bool FileIsOld(this string path)
        {
            return DateTime.Now - File.GetLastWriteTime(path) > OldAge;
        }

        public static string FileGetName(this string path, bool withExtension)
        {
            return withExtension ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path);
        }

        /// <summary>
        /// Writes a new zip (replacing one of that name) holding the files, each under its own name.
        /// </summary>
        public static void FileZip(this string zipPath, List<string> files, CompressionLevel level)
        {
            zipPath.FileDelete();
            using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (var file in files)
                {
                    archive.CreateEntryFromFile(file, Path.GetFileName(file), level);
                }
            }
        }

        /// <summary>
        /// Extracts the first entry with the extension into the folder (replacing a file of that
        /// name) and gives its path; empty when there is none or the zip cannot be read.
        /// </summary>
        public static string FileUnzip(this string zipPath, string folder, string extension)
        {
            try
            {
                using (var archive = ZipFile.OpenRead(zipPath))
                {
                    var entry = archive.Entries.FirstOrDefault(e => e.Name.EndsWith(extension, StringComparison.InvariantCultureIgnoreCase));
                    if (entry == null)
                    {
                        return string.Empty;
                    }
                    folder.DirCreate();
                    var path = folder.DirCombine(entry.Name, false);
                    entry.ExtractToFile(path, true);
                    return path;
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log("Could not unzip {0}: {1}", zipPath, ex.Message);
                return string.Empty;
            }
        }

        public static string FileGetDirectoryName(this string path)
        {
            return Path.GetDirectoryName(path);
        }

        public static string FileChangeExtension(this string path, string extension)
        {
            return Path.ChangeExtension(path, extension);
        }

        public static bool FileHasExtension(this string path, string extension)
        {
            return path.IsNotNullOrEmpty() && Path.GetExtension(path).Equals(extension, StringComparison.InvariantCultureIgnoreCase);
        }

        public static string FileReadText(this string path)
        {
            return File.ReadAllText(path, Encoding.Default);
        }

        /// <summary>
        /// The lines of a text file; empty lines left out unless keepEmpty is set.
        /// </summary>
        public static List<string> FileReadLines(this string path, bool keepEmpty = true)
        {
            return File.ReadAllLines(path, Encoding.Default).Where(line => keepEmpty || line.Trim().Length > 0).ToList();
        }

        public static void FileWriteText(this string path, string text, bool append = false)
        {
            path.FileGetDirectoryName().DirCreate();
            if (append)
                File.AppendAllText(path, text, Encoding.Default);
            else
                File.WriteAllText(path, text, Encoding.Default);
        }

        public static void FileWriteText(this string path, IEnumerable<string> lines, bool append = false)
        {
            path.FileWriteText(string.Join(Environment.NewLine, lines) + Environment.NewLine, append);
        }

        public static List<byte> FileReadAllBytes(this string path)
        {
            return File.ReadAllBytes(path).ToList();
        }

        public static List<byte> FileReadBinary(this string path)
        {
            return path.FileReadAllBytes();
        }

        public static void FileWriteBinary(this string path, IEnumerable<byte> bytes)
        {
            path.FileGetDirectoryName().DirCreate();
            File.WriteAllBytes(path, bytes.ToArray());
        }

        public static void FileWriteBinary(this IEnumerable<byte> bytes, string path)
        {
            path.FileWriteBinary(bytes);
        }

        /// <summary>
        /// Deletes the file; where that fails, the error is logged, and thrown again when throwOnError is set.
        /// </summary>
        public static bool FileDelete(this string path, bool throwOnError = false)
        {
            try
            {
                if (path.FileExists())
                    File.Delete(path);
                return true;
            }
            catch (Exception e)
            {
                LogHandler.Log("Could not delete {0}: {1}", path, e.Message);
                if (throwOnError)
                    throw;
                return false;
            }
        }

        /// <summary>
        /// Copies a file to another file, or into a folder where the destination is one.
        /// </summary>
        public static void FileCopy(this string path, string destination, bool overwrite = true)
        {
            if (destination.DirExists())
                destination = destination.DirCombine(path.FileGetName(true), false);
            destination.FileGetDirectoryName().DirCreate();
            // A file copied onto itself (a backup found in the backup folder) is already in place.
            if (Path.GetFullPath(path) != Path.GetFullPath(destination))
                File.Copy(path, destination, overwrite);
        }

        public static void FileOpenDirectory(this string path)
        {
            path.FileGetDirectoryName().FileOpen();
        }

        /// <summary>
        /// Opens a file or folder with the program the system links to it. Mono starts programs only:
        /// on Linux the desktop's opener (xdg-open) does.
        /// </summary>
        public static void FileOpen(this string path)
        {
            System.Diagnostics.Process.Start(Environment.OSVersion.Platform == PlatformID.Unix ? new System.Diagnostics.ProcessStartInfo("xdg-open", string.Format("\"{0}\"", path)) : new System.Diagnostics.ProcessStartInfo(path));
        }

        /// <summary>
        /// The files of a folder (and its sub folders where recursive), or an empty list where the folder is missing.
        /// </summary>
        public static List<string> DirGetFiles(this string path, bool recursive, string pattern = "*")
        {
            if (!path.DirExists())
                return new List<string>();
            return Directory.GetFiles(path, pattern, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).ToList();
        }

        public static List<string> DirGetDirectories(this string path)
        {
            return path.DirExists() ? Directory.GetDirectories(path).ToList() : new List<string>();
        }

        #endregion // Files and folders

        #region XML

        public static T Deserialize<T>(this T target, string path)
        {
            return Deserialize<T>(path);
        }

        public static T Deserialize<T>(string path)
        {
            using (var reader = new StreamReader(path))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public static void Serialize<T>(this T source, string path)
        {
            path.FileGetDirectoryName().DirCreate();
            using (var writer = new StreamWriter(path, false))
            {
                new XmlSerializer(typeof(T)).Serialize(writer, source);
            }
        }

        #endregion // XML

        #region Other

        public static string Translate(this TranslationKeys key, params object[] objects)
        {
            return Translations.Translate(key, objects);
        }

        public static TranslationObject ToObject(this TranslationKeys key, params object[] textParameters)
        {
            return new TranslationObject(key, textParameters);
        }

        public static TranslationObject ToObject(this TranslationKeys key, bool forceToolTip, params object[] textParameters)
        {
            return new TranslationObject(key, textParameters) { ForceToolTip = forceToolTip };
        }

        /// <summary>
        /// Aborts the thread where it runs; Mono and newer runtimes that refuse Abort leave it running.
        /// </summary>
        public static void TryAbort(this Thread thread)
        {
            try
            {
                if (thread != null && thread.IsAlive)
                    thread.Abort();
            }
            catch (Exception)
            { }
        }

        public static bool IsRightClick(this EventArgs e)
        {
            return (e as MouseEventArgs)?.Button == MouseButtons.Right;
        }

        public static string GetName(this ManagementBaseObject device)
        {
            return device["Name"]?.ToString() ?? string.Empty;
        }

        public static string GetCaption(this ManagementBaseObject device)
        {
            return device["Caption"]?.ToString() ?? string.Empty;
        }

        public static string GetDeviceId(this ManagementBaseObject device)
        {
            return device["DeviceID"]?.ToString() ?? string.Empty;
        }

        #endregion // Other
    }
}
