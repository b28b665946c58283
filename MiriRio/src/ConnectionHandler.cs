/*
 * Tracks which connection the application uses and what hardware is plugged in. The connection
 * choice lives in EnvironmentHandler.PortSettings.Type. The Connected* properties, ConnectionName
 * and RnetCommunicationHandler read it on every access, and RnetCommunicationHandler hands out one
 * of three handlers that are created on first use and then reused. ScanConnectedPorts fills the
 * shared ConnectedPorts list from a WMI query of Win32_PnPEntity. Initialize runs that scan first,
 * then resets the saved type to Undefined when its device is missing, or opens the ICS4 master
 * module. GetComPorts and GetAvrProgrammers run their own WMI queries and leave ConnectedPorts
 * alone.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace MiriRio
{
    [ClassName("ConnectionHandler")]
    public static class ConnectionHandler
    {
        public const String Com = "COM";

        /// <summary>
        /// Selects the device-name pattern in GetComPorts; All, and any value without its own case,
        /// falls through to the pattern that accepts every "(COMn)" name.
        /// </summary>
        public enum ComPortProducts
        {
            All,
            PxaUpdater,
            OmniProgrammer,
            InfraredDongle,
            CoPilot2,
            ZwaveProgrammer,
            OutputDongle,
            ChairCommDongle,
        }

        #region ConnectionProperties
        /// <summary>
        /// The name comes from a different source for each type; any other type, Undefined
        /// included, yields the text "Undefined" from the enum member name.
        /// </summary>
        public static string ConnectionName
        {
            get
            {
                switch (EnvironmentHandler.PortSettings.Type)
                {
                    case ConnectionType.RnetDongle:
                        return EnvironmentHandler.PortSettings.RnetDongleName;
                    case ConnectionType.Ics3:
                        return EnvironmentHandler.PortSettings.SerialPortName;
                    case ConnectionType.Ics4:
                        return FtdiHandler.Ics4MasterModuleHandler.SerialNumber;
                    default:
                        return ConnectionType.Undefined.ToString();
                }
            }
        }
        public static Boolean ConnectedToRnetDongle { get { return EnvironmentHandler.PortSettings.Type == ConnectionType.RnetDongle; } }
        /// <summary>
        /// Besides the type, the stored serial port name must start with "COM" in any case, so an
        /// Ics3 type with a non-COM name reads as not connected.
        /// </summary>
        public static Boolean ConnectedToIcs3 { get { return EnvironmentHandler.PortSettings.Type == ConnectionType.Ics3 && EnvironmentHandler.PortSettings.SerialPortName.StartsWith(Com, StringComparison.InvariantCultureIgnoreCase); } }
        public static Boolean ConnectedToIcs4 { get { return EnvironmentHandler.PortSettings.Type == ConnectionType.Ics4; } }
        public static Boolean Connected { get { return ConnectedToRnetDongle || ConnectedToIcs3 || ConnectedToIcs4; } }

        /// <summary>
        /// Returns the handler for the saved type, or null for Undefined and any other type, so
        /// callers must check for null before using it.
        /// </summary>
        public static IRnetHandler RnetCommunicationHandler
        {
            get
            {
                switch (EnvironmentHandler.PortSettings.Type)
                {
                    case ConnectionType.Ics3:
                        return RnetSerialHandler;
                    case ConnectionType.Ics4:
                        return RnetFtdiHandler;
                    case ConnectionType.RnetDongle:
                        return RnetDongleHandler;
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Backing field for the lazy getter below; the handler is created on the first read and
        /// the same instance is returned afterwards, even after the type changes.
        /// </summary>
        private static RnetSerialHandler _rnetSerialHandler;

        public static RnetSerialHandler RnetSerialHandler { get { return _rnetSerialHandler ?? (_rnetSerialHandler = new RnetSerialHandler()); } }

        private static RnetFtdiHandler _rnetFtdiHandler;

        public static RnetFtdiHandler RnetFtdiHandler { get { return _rnetFtdiHandler ?? (_rnetFtdiHandler = new RnetFtdiHandler()); } }

        private static RnetDongleHandler _rnetDongleHandler;

        public static RnetDongleHandler RnetDongleHandler { get { return _rnetDongleHandler ?? (_rnetDongleHandler = new RnetDongleHandler()); } }
        #endregion

        /// <summary>
        /// Properties to determine whether all kinds of different connections are present
        /// </summary>
        public static Boolean RnetDongleConnected { get { return ConnectedPorts.Any(port => port.Key == -1); } }
        /// <summary>
        /// This and RnetDongleConnected only see the result of the last ScanConnectedPorts call:
        /// key -1 marks a dongle entry, any other key a COM port number.
        /// </summary>
        public static Boolean UsbCableConnected { get { return ConnectedPorts.Any(port => port.Key != -1); } }
        public static Boolean Ics4Connected { get { return FtdiHandler.Ics4MasterModuleHandler.SerialNumber.IsNotNullOrEmpty(); } }

        /// <summary>
        /// Result of ScanConnectedPorts: key -1 with the raw caption for the dongle, otherwise the
        /// COM number with a value such as "COM5 (USB Serial Port)". Each scan clears it, refills
        /// it and sorts it by key.
        /// </summary>
        public static List<KeyValuePair<Int32, String>> ConnectedPorts = new List<KeyValuePair<Int32, String>>();

        /// <summary>
        /// Function that initializes the connection based on the connection type
        /// </summary>
        public static void Initialize()
        {
            // The scan must run first, because the dongle and Ics3 checks below read
            // ConnectedPorts.
            ScanConnectedPorts(EnvironmentHandler.PortSettings.ShowAllPorts);
            switch (EnvironmentHandler.PortSettings.Type)
            {
                case ConnectionType.RnetDongle:
                    // A saved dongle choice with no dongle found in the scan is reset to
                    // Undefined, which also makes Connected false.
                    if (!RnetDongleConnected)
                    {
                        EnvironmentHandler.PortSettings.Type = ConnectionType.Undefined;
                    }
                    break;
                case ConnectionType.Ics3:
                    // Port entries read "COMn (name)", so the name plus " (" is the prefix. With
                    // SerialPortName "COM5", "COM5 (USB Serial Port)" matches but "COM55 (...)"
                    // does not; case is ignored.
                    if (EnvironmentHandler.PortSettings.SerialPortName.IsNullOrEmpty() || !ConnectedPorts.Any(port => port.Value.StartsWith(string.Format("{0} (", EnvironmentHandler.PortSettings.SerialPortName), StringComparison.InvariantCultureIgnoreCase)))
                    {
                        EnvironmentHandler.PortSettings.Type = ConnectionType.Undefined;
                    }
                    break;
                case ConnectionType.Ics4:
                    // Ics4 is not checked against the scan; the master module is opened directly.
                    FtdiHandler.Ics4MasterModuleHandler.Open();
                    break;
            }
        }

        /// <summary>
        /// Function that scans the comports based on products
        /// </summary>
        /// <param name="product">The r-net product to connect to</param>
        /// <returns>Returns a list containing all comport names based on the selected lookup</returns>
        public static List<string> GetComPorts(ComPortProducts product)
        {
            // Only entries whose name holds "(COM" followed later by ")" are returned, each
            // reduced to its name string.
            IEnumerable<string> objects = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Name Like '%(COM%)%'").Get().Cast<ManagementObject>().Select(comPort => comPort.GetName());

            string regex = string.Empty;
            string regexExtra = string.Empty;

            switch (product)
            {
                case ComPortProducts.PxaUpdater:
                    // Each pattern puts \W between words, so any single non-word character such as
                    // a space or hyphen fits. It captures the digits after COM in group port, and
                    // matching is case-sensitive and unanchored.
                    regex = @"Pxa\WUpdater\W\(COM(?<port>[0-9]+)\)";
                    break;
                case ComPortProducts.InfraredDongle:
                    regex = @"Infrared\WUSB\WInterface\W\(COM(?<port>[0-9]+)\)";
                    break;
                case ComPortProducts.OutputDongle:
                    regex = @"6\WChannel\WOutput\WUSB\WInterface\W\(COM(?<port>[0-9]+)\)";
                    // This product has a second pattern; its matches are appended after those of
                    // the first one.
                    regexExtra = @"6\WChannel\WOutput\WInterface\W\(COM(?<port>[0-9]+)\)";
                    break;
                case ComPortProducts.ChairCommDongle:
                    regex = @"Chaircomm\WUSB\WInterface\W\(COM(?<port>[0-9]+)\)";
                    break;
                case ComPortProducts.OmniProgrammer:
                    regex = @"Omni\WProgrammer\W\(COM(?<port>[0-9]+)\)";
                    break;
                case ComPortProducts.ZwaveProgrammer:
                    regex = @"Silicon\WLabs\WCP210x\WUSB\Wto\WUART\WBridge\W\(COM(?<port>[0-9]+)\)";
                    break;
                case ComPortProducts.CoPilot2:
                    regex = @"ATEN\WUSB\Wto\WSerial\WBridge\W\(COM(?<port>[0-9]+)\)";
                    regexExtra = @"USB\WSerial\WPort\W\(COM(?<port>[0-9]+)\)";
                    break;
                default:
                    regex = @"\(COM(?<port>[0-9]+)\)";
                    break;
            }
            // Each name is rebuilt from the captured digits, so "Pxa Updater (COM7)" becomes
            // "COM7". Names with no match are dropped, and the result can be empty.
            List<String> ports = objects.Select(o => Regex.Match(o, regex)).Where(match => match.Success).Select(m => string.Format("COM{0}", m.Groups["port"].Value)).ToList();
            if (regexExtra.IsNotNullOrEmpty())
            {
                ports.AddRange(objects.Select(o => Regex.Match(o, regexExtra)).Where(match => match.Success).Select(m => string.Format("COM{0}", m.Groups["port"].Value)).ToList());
            }
            return ports;
        }

        /// <summary>
        /// Function that returns a list containing all AvrProgrammers
        /// </summary>
        /// <returns>Returns a list containing all AvrProgrammers</returns>
        public static List<string> GetAvrProgrammers()
        {
            List<string> avrProgrammers = new List<string>();
            ManagementObjectSearcher searchProcedure = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Name Like '%AVRISP MKII%'");
            foreach (ManagementObject mo in searchProcedure.Get())
            {
                var id = mo["DeviceId"].ToString();
                // Keeps the text after the last backslash with every ampersand removed, so an id
                // ending in "\AB&12" gives "AB12". An id with no backslash is kept whole, because
                // LastIndexOf gives -1 and Substring then starts at 0.
                avrProgrammers.Add(id.Substring(id.LastIndexOf('\\') + 1).Replace("&", ""));
            }
            return avrProgrammers;
        }

        /// <summary>
        /// Function that scans the connected comports based on caption and regular expression
        /// </summary>
        /// <param name="showAllPorts">Value only used for debugging, to determine wheter all comports need to be added or only serial</param>
        public static void ScanConnectedPorts(bool showAllPorts)
        {
            ConnectedPorts.Clear();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_PnPEntity"))
            {
                using (ManagementObjectCollection objCol = searcher.Get())
                {
                    foreach (var port in objCol)
                    {
                        string deviceId = string.Empty;
                        string caption = string.Empty;
                        // Any failure reading an entry skips it; the entry is disposed on both
                        // paths.
                        try
                        {
                            deviceId = port.GetDeviceId();
                            caption = port.GetCaption();
                            port.Dispose();
                        }
                        catch (Exception)
                        {
                            port.Dispose();
                            continue;
                        }

                        if (caption.IsNullOrEmpty())
                        {
                            continue;
                        }

                        // Entries whose device id contains both VID_0403 and PID_E128 are stored
                        // under key -1 with their full caption. This happens before the COM
                        // pattern and the serial filter, so showAllPorts does not affect them.
                        if (deviceId.IsNotNullOrEmpty() && deviceId.Contains("VID_0403") && deviceId.Contains("PID_E128"))
                        {
                            ConnectedPorts.Add(new KeyValuePair<Int32, String>(-1, caption));
                            continue;
                        }

                        // The caption must end with "(COMn)". The greedy name group takes
                        // everything before it, so "Adapter (X) (COM3)" gives name "Adapter (X) "
                        // and index 3.
                        Match match = Regex.Match(caption, "^(?<name>[\\s\\S]+)\\(COM(?<index>[0-9]+)\\)$", RegexOptions.IgnoreCase);
                        if (!match.Success)
                        {
                            continue;
                        }

                        string captionLower = caption.ToLower();

                        // Unless showAllPorts is set, a port is kept only when its lower-cased
                        // caption contains "serial" and neither "bluetooth" nor "convertor".
                        if (!showAllPorts && !(captionLower.Contains("serial") && !captionLower.Contains("bluetooth") && !captionLower.Contains("convertor")))
                        {
                            continue;
                        }

                        // Only spaces are trimmed, so the example above is stored as "COM3
                        // (Adapter (X))".
                        string name = match.Groups["name"].Value.Trim(' ');
                        Int32 index = match.Groups["index"].Value.ToInt(0);
                        ConnectedPorts.Add(new KeyValuePair<Int32, String>(index, string.Format("{0}{1} ({2})", Com, index, name)));
                    }
                }
            }
            // Dongle entries (-1) sort before COM ports, which follow in ascending number.
            // List.Sort is not stable, so entries with equal keys can end up in any order.
            ConnectedPorts.Sort((x, y) => x.Key.CompareTo(y.Key));
        }
    }
}
