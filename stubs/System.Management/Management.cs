// Stand-in for System.Management (WMI, Win32_PnPEntity) under Mono, whose
// ManagementObjectSearcher.Get() throws NotImplementedException. Only the members the library
// calls exist. Answers come from this machine, i.e. from the working directory, where Mono
// opens a port name such as "COM3" as a relative path:
//
//   COM<n>            a serial port the program can open (a file, usually a symlink to a pty).
//                     Without a descriptor it is listed as
//                       Name/Caption "USB Serial Port (COM<n>)",
//                       DeviceID     "FTDIBUS\VID_0403+PID_6001+COM<n>\0000".
//   COM<n>.wmi        optional descriptor of that port (only listed while COM<n> exists):
//                       line 1: the description, e.g. "ICS4 Master Module"; the caption becomes
//                               "<description> (COM<n>)"
//                       line 2: the device id; FTDI form FTDIBUS\VID_xxxx+PID_xxxx+<serial>\0000,
//                               e.g. "FTDIBUS\VID_20C7+PID_A0FC+ICS40001&REV_0003\0000"
//                               (&REV_xxxx: optional hardware revision)
//   <name>.wmi        any other descriptor is a USB device without a port (e.g. the R-net
//                     dongle: line 1 "R-net USB Dongle", line 2 "USB\VID_0403&PID_E128\RNET0001").
//
// The start command and tests bring their stand-in devices up by creating these entries.
// Queries: "SELECT * FROM Win32_PnPEntity [WHERE <property> LIKE '<pattern>']" (% and _ wildcards,
// case ignored), which is all the library asks.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject : IDisposable
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject(string caption, string deviceId)
        {
            _properties["Name"] = caption;
            _properties["Caption"] = caption;
            _properties["Description"] = caption;
            _properties["DeviceID"] = deviceId;
            _properties["PNPDeviceID"] = deviceId;
        }

        /// <summary>
        /// Property names are case-insensitive, as in WMI; unknown ones give null.
        /// </summary>
        public object this[string propertyName]
        {
            get { return _properties.TryGetValue(propertyName, out object value) ? value : null; }
        }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string caption, string deviceId) : base(caption, deviceId) { }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        private readonly List<ManagementBaseObject> _objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            _objects = objects;
        }

        public int Count { get { return _objects.Count; } }

        public IEnumerator<ManagementBaseObject> GetEnumerator() { return _objects.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            IEnumerable<ManagementBaseObject> devices = Devices(Environment.CurrentDirectory);
            Match where = Regex.Match(_query, @"\bwhere\s+(?<property>\w+)\s+like\s+'(?<pattern>[^']*)'", RegexOptions.IgnoreCase);
            if (where.Success)
            {
                string pattern = "^" + string.Concat(where.Groups["pattern"].Value.Select(c => c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString()))) + "$";
                devices = devices.Where(d => Regex.IsMatch(d[where.Groups["property"].Value]?.ToString() ?? string.Empty, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline));
            }
            return new ManagementObjectCollection(devices.ToList());
        }

        private static IEnumerable<ManagementBaseObject> Devices(string directory)
        {
            foreach (string path in Directory.GetFileSystemEntries(directory).OrderBy(p => p, StringComparer.Ordinal))
            {
                string name = Path.GetFileName(path);
                if (Regex.IsMatch(name, "^COM[0-9]+$", RegexOptions.IgnoreCase))
                {
                    string[] descriptor = ReadDescriptor(path + ".wmi");
                    yield return new ManagementObject(string.Format("{0} ({1})", descriptor?[0] ?? "USB Serial Port", name.ToUpperInvariant()),
                                                      descriptor?[1] ?? string.Format(@"FTDIBUS\VID_0403+PID_6001+{0}\0000", name.ToUpperInvariant()));
                }
                else if (name.EndsWith(".wmi", StringComparison.OrdinalIgnoreCase) && !Regex.IsMatch(name, "^COM[0-9]+\\.wmi$", RegexOptions.IgnoreCase))
                {
                    string[] descriptor = ReadDescriptor(path);
                    if (descriptor != null)
                        yield return new ManagementObject(descriptor[0], descriptor[1]);
                }
            }
        }

        /// <summary>
        /// Description and device id, or null where the file is missing or has fewer than two lines.
        /// </summary>
        private static string[] ReadDescriptor(string path)
        {
            if (!File.Exists(path))
                return null;
            string[] lines = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            return lines.Length >= 2 ? new[] { lines[0], lines[1] } : null;
        }

        public void Dispose() { }
    }
}
