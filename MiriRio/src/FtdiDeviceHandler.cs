using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace MiriRio
{
    /// <summary>
    /// One USB-serial adapter of a fixed vendor and product id. The adapter is reached as the
    /// serial port it presents: it is looked up among the ports that WMI lists, whose FTDI device
    /// id (FTDIBUS\VID_xxxx+PID_xxxx+serial\0000) carries the ids and the serial number. Received
    /// bytes are read on a thread of its own and passed on through ReceivedEvent. Nothing is
    /// touched before Open, so a handler can be created without its device present.
    /// </summary>
    [ClassName("FtdiDeviceHandler")]
    public class FtdiDeviceHandler
    {
        #region Properties

        private const int FlashStartAddress = 0x08000000;

        public FtdiVendorIds VendorId { get; private set; }
        public FtdiProductIds ProductId { get; private set; }
        /// <summary>
        /// The rate the port opens at.
        /// </summary>
        public int Baudrate { get; private set; }
        /// <summary>
        /// The rate WriteUpdateFile runs the bootloader at.
        /// </summary>
        public int BaudrateUpdate { get; private set; }
        /// <summary>
        /// Driven through FTDI's own driver on Windows rather than as a COM port; here every adapter
        /// is a serial port.
        /// </summary>
        public bool IsD2Xx { get; private set; }

        /// <summary>
        /// The adapter's serial number while it is open, otherwise empty: callers take a known
        /// serial number as "connected".
        /// </summary>
        public string SerialNumber { get; private set; }
        /// <summary>
        /// The device revision (REV_xxxx of the device id), 0 where the id has none.
        /// </summary>
        public ushort HardwareRevision { get; private set; }
        public string PortName { get; private set; }

        public bool IsOpen { get { return _port != null && _port.IsOpen; } }

        public event Delegates.Generic<byte[]> ReceivedEvent;
        /// <summary>
        /// Raised after each Reset, once the port is open again (BootloaderHandler starts its
        /// handshake on it).
        /// </summary>
        public event Delegates.Empty ResetEvent;

        private SerialPort _port;
        private Thread _readThread;
        private readonly object _portLock = new object();

        /// <summary>
        /// While the bootloader runs, received bytes are collected here instead of being passed on.
        /// </summary>
        private List<byte> _bootloaderBytes;

        #endregion

        #region Constructor

        public FtdiDeviceHandler(FtdiVendorIds vendorId, FtdiProductIds productId, int baudrate, int baudrateUpdate, bool isD2Xx)
        {
            VendorId = vendorId;
            ProductId = productId;
            Baudrate = baudrate;
            BaudrateUpdate = baudrateUpdate;
            IsD2Xx = isD2Xx;
            SerialNumber = string.Empty;
            PortName = string.Empty;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Looks the adapter up and opens its port; false when it is not present or cannot be opened.
        /// </summary>
        public bool Open()
        {
            return Open(Baudrate, false, false);
        }

        private bool Open(int baudrate, bool pulseDtr, bool samePort)
        {
            lock (_portLock)
            {
                if (IsOpen)
                    return true;

                try
                {
                    if (!samePort)
                        PortName = string.Empty;
                    if (!FindDevice())
                    {
                        LogHandler.Log("{0} not found", this);
                        return false;
                    }

                    _port = new SerialPort(PortName, baudrate, Parity.None, 8, StopBits.One) { ReadTimeout = 50, WriteTimeout = 1000 };
                    _port.Open();
                    if (pulseDtr)
                    {
                        // DTR drives the module's reset line.
                        _port.DtrEnable = true;
                        Thread.Sleep(100);
                        _port.DtrEnable = false;
                    }
                    _port.DiscardInBuffer();

                    SerialPort port = _port;
                    _readThread = new Thread(() => ReadLoop(port)) { Name = "FtdiDeviceHandler " + PortName, IsBackground = true };
                    _readThread.Start();

                    LogHandler.Log("Opened {0} on {1}", this, PortName);
                    return true;
                }
                catch (Exception e)
                {
                    LogHandler.Log("Could not open {0}: {1}", this, e.Message);
                    CloseInternal();
                    return false;
                }
            }
        }

        public void Close()
        {
            lock (_portLock)
            {
                CloseInternal();
            }
        }

        private void CloseInternal()
        {
            SerialPort port = _port;
            _port = null;
            SerialNumber = string.Empty;
            HardwareRevision = 0;
            if (port != null)
            {
                try
                {
                    port.Close();
                }
                catch (Exception e)
                {
                    LogHandler.Log(e.Message);
                }
            }
            // The read loop ends by itself once its port is closed; it is waited for, since a
            // port opened next may get the same descriptor, and two readers of it lose bytes.
            Thread readThread = _readThread;
            _readThread = null;
            if (readThread != null && readThread != Thread.CurrentThread)
                readThread.Join(1000);
        }

        /// <summary>
        /// Closes and reopens the port, which empties the adapter's buffers. A soft reset reopens
        /// the same port; otherwise the adapter is looked up again first. A device reset also
        /// restarts the module through DTR.
        /// </summary>
        public void Reset(bool softResetOnly = false, bool deviceReset = false)
        {
            lock (_portLock)
            {
                int baudrate = _port != null ? _port.BaudRate : Baudrate;
                CloseInternal();
                Open(baudrate, deviceReset, softResetOnly);
            }
            ResetEvent?.Invoke();
        }

        public void Send(byte[] bytes, int offset)
        {
            SerialPort port = _port;
            if (port == null || !port.IsOpen || bytes == null)
                return;
            try
            {
                port.Write(bytes, offset, bytes.Length - offset);
            }
            catch (Exception e)
            {
                LogHandler.Log("Could not send to {0}: {1}", this, e.Message);
            }
        }

        /// <summary>
        /// Flashes an update file (Intel-HEX text; anything else counts as a binary image from
        /// 0x08000000) through the module's bootloader: the module is restarted at BaudrateUpdate,
        /// synchronised, erased, written in blocks of 256 bytes and started. Progress goes out in
        /// percent. Afterwards the port is back at Baudrate.
        /// </summary>
        public bool WriteUpdateFile(List<byte> file, Action<int> progress)
        {
            List<KeyValuePair<uint, List<byte>>> blocks;
            try
            {
                blocks = ToBlocks(file);
            }
            catch (Exception e)
            {
                LogHandler.Log("Invalid update file: {0}", e.Message);
                return false;
            }
            if (blocks.Count == 0)
                return false;

            bool programmed = false;
            try
            {
                lock (_portLock)
                {
                    CloseInternal();
                    Open(BaudrateUpdate, true, true);
                }
                Thread.Sleep(100);

                programmed = BootloaderHandler.WriteBlocks(this, blocks, FlashStartAddress, progress);
                return programmed;
            }
            finally
            {
                lock (_portLock)
                {
                    CloseInternal();
                    Open(Baudrate, !programmed, true);
                }
            }
        }

        public override string ToString()
        {
            return string.Format("VID: 0x{0}, PID: 0x{1}, SN: {2}", ((ushort)VendorId).ToString("X4"), ((ushort)ProductId).ToString("X4"), SerialNumber);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Finds the first listed port of this vendor and product id; fills PortName, SerialNumber
        /// and HardwareRevision. With a port name already set (a soft reset), only that port counts.
        /// </summary>
        private bool FindDevice()
        {
            string ids = string.Format("VID_{0}[+&]PID_{1}", ((ushort)VendorId).ToString("X4"), ((ushort)ProductId).ToString("X4"));
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Name Like '%(COM%)%'"))
            {
                foreach (ManagementObject device in searcher.Get().Cast<ManagementObject>())
                {
                    string deviceId = device.GetDeviceId();
                    Match port = Regex.Match(device.GetName(), @"\((?<port>COM[0-9]+)\)$", RegexOptions.IgnoreCase);
                    if (!port.Success || !Regex.IsMatch(deviceId, ids, RegexOptions.IgnoreCase))
                        continue;
                    if (PortName.IsNotNullOrEmpty() && !PortName.Equals(port.Groups["port"].Value, StringComparison.InvariantCultureIgnoreCase))
                        continue;

                    PortName = port.Groups["port"].Value;
                    // FTDIBUS\VID_xxxx+PID_xxxx+<serial>\0000, or USB\VID_xxxx&PID_xxxx\<serial>.
                    Match serial = Regex.Match(deviceId, ids + @"(&REV_[0-9A-F]+)?(\+|\\)(?<serial>[^\\&+]+)", RegexOptions.IgnoreCase);
                    SerialNumber = serial.Success ? serial.Groups["serial"].Value : PortName;
                    Match revision = Regex.Match(deviceId, @"REV_(?<rev>[0-9A-F]{1,4})", RegexOptions.IgnoreCase);
                    HardwareRevision = revision.Success ? ushort.Parse(revision.Groups["rev"].Value, NumberStyles.HexNumber) : (ushort)0;
                    return true;
                }
            }
            PortName = string.Empty;
            return false;
        }

        /// <summary>
        /// Mono never raises DataReceived, so the port is read here until it is closed.
        /// </summary>
        private void ReadLoop(SerialPort port)
        {
            byte[] buffer = new byte[4096];
            while (port.IsOpen)
            {
                int count;
                try
                {
                    count = port.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception)
                {
                    // Closed underneath the read.
                    break;
                }
                if (count <= 0)
                    continue;

                byte[] bytes = buffer.GetRange(0, count);
                List<byte> bootloaderBytes = _bootloaderBytes;
                if (bootloaderBytes != null)
                {
                    lock (bootloaderBytes)
                    {
                        bootloaderBytes.AddRange(bytes);
                    }
                }
                else
                {
                    ReceivedEvent?.Invoke(bytes);
                }
            }
        }

        /// <summary>
        /// From BootloaderBegin to BootloaderEnd the received bytes are kept for the bootloader
        /// (BootloaderExchange, BootloaderReceive) instead of being passed on.
        /// </summary>
        internal void BootloaderBegin()
        {
            _bootloaderBytes = new List<byte>();
        }

        internal void BootloaderEnd()
        {
            _bootloaderBytes = null;
        }

        /// <summary>
        /// Sends the bytes and waits for the first byte answered; -1 on timeout.
        /// </summary>
        internal int BootloaderExchange(byte[] bytes, int timeout)
        {
            List<byte> received = _bootloaderBytes;
            if (received == null)
                return -1;
            lock (received)
            {
                received.Clear();
            }
            Send(bytes, 0);
            return BootloaderReceive(1, timeout)?[0] ?? -1;
        }

        /// <summary>
        /// Waits for count bytes and takes them; null when fewer came in time.
        /// </summary>
        internal byte[] BootloaderReceive(int count, int timeout)
        {
            List<byte> received = _bootloaderBytes;
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            do
            {
                if (received == null)
                    return null;
                lock (received)
                {
                    if (received.Count >= count)
                    {
                        byte[] bytes = received.GetRange(0, count).ToArray();
                        received.RemoveRange(0, count);
                        return bytes;
                    }
                }
                Thread.Sleep(1);
            }
            while (DateTime.Now < end);
            return null;
        }

        /// <summary>
        /// Splits the file into blocks of at most 256 bytes that do not cross a 256-byte boundary.
        /// </summary>
        private static List<KeyValuePair<uint, List<byte>>> ToBlocks(List<byte> file)
        {
            SortedDictionary<uint, byte> image = new SortedDictionary<uint, byte>();
            string text = Encoding.ASCII.GetString(file.ToArray()).TrimStart();
            if (text.StartsWith(":"))
            {
                uint baseAddress = 0;
                foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.StartsWith(":")))
                {
                    HexFileLine record = new HexFileLine(line);
                    List<byte> data = record.Data;
                    switch (record.RecordType)
                    {
                        case RecordTypes.Data:
                            for (int i = 0; i < data.Count; i++)
                                image[baseAddress + (uint)record.Address + (uint)i] = data[i];
                            break;
                        case RecordTypes.ExtendedSegmentAddress:
                            baseAddress = (uint)(((data[0] << 8) | data[1]) << 4);
                            break;
                        case RecordTypes.ExtendedLinearAddress:
                            baseAddress = (uint)record.Address;
                            break;
                    }
                }
            }
            else
            {
                for (int i = 0; i < file.Count; i++)
                    image[(uint)(FlashStartAddress + i)] = file[i];
            }

            List<KeyValuePair<uint, List<byte>>> blocks = new List<KeyValuePair<uint, List<byte>>>();
            foreach (KeyValuePair<uint, byte> b in image)
            {
                KeyValuePair<uint, List<byte>> last = blocks.LastOrDefault();
                if (last.Value != null && last.Key + last.Value.Count == b.Key && (b.Key & 0xFF) != 0)
                    last.Value.Add(b.Value);
                else
                    blocks.Add(new KeyValuePair<uint, List<byte>>(b.Key, new List<byte> { b.Value }));
            }
            return blocks;
        }

        #endregion
    }
}
