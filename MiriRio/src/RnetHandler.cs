/*
 * Runs a request and reply link to a master unit over a byte transport that subclasses supply.
 * Public calls build framed byte packets and queue them with success and failure callbacks. A send
 * loop moves queued packets to an in-flight list and requeues or fails those left unanswered. A
 * receive loop cuts incoming bytes into frames, pairs each frame with the oldest in-flight packet,
 * validates it and runs that packet's callback. The queues and the raw byte log are static, so all
 * instances share them, and multi-step operations chain further requests inside callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using FENLANEX.RNetInterface;

namespace MiriRio
{
    /// <summary>
    /// Every request built here is a frame that starts with 0x02, and its second byte counts the
    /// bytes after the first two, so a frame is that value plus 2 long; the 22-byte setting and
    /// parameter requests, for instance, carry 0x14 (20). The last byte is left zero when a frame
    /// is built, and SendPacket calls CalculateChecksums on the packet just before each send.
    /// </summary>
    [ClassName("RnetHandler")]
    public abstract class RnetHandler: IRnetHandler
    {
        #region Constants

        /// <summary>
        /// Above this many bytes in the raw log, and only while KeepReceiving is off,
        /// ReceivePackets drops the oldest AllReceivedBytesRemoveCount bytes. The same value also
        /// serves as the poll count in WaitForRunning and as a 100 ms pause after the erase ack in
        /// EraseMaster.
        /// </summary>
        private const int AllReceivedBytesMaxCount = 100;
        /// <summary>
        /// Number of bytes cut from the front of the raw log per trim; e.g. a 130-byte log becomes
        /// 80 bytes before the new input is appended. The same value is also used as a 50 ms pause
        /// in the node handshake of ProgramNode.
        /// </summary>
        private const int AllReceivedBytesRemoveCount = 50;

        #endregion

        #region Static properties

        /// <summary>
        /// Packets to send to master
        /// </summary>
        private static List<PacketIcs3> _toSendPackets = new List<PacketIcs3>();

        /// <summary>
        /// Packets sent to be ackonwledged by master
        /// </summary>
        private static List<PacketIcs3> _sentPackets = new List<PacketIcs3>();

        /// <summary>
        /// Valid packets received from master
        /// </summary>
        private static List<PacketIcs3> _receivedPackets = new List<PacketIcs3>();

        /// <summary>
        /// Incomplete packets received from master that need to be handled
        /// </summary>
        private static List<byte> _receivedBytes = new List<byte>();

        /// <summary>
        /// All characters received from master
        /// </summary>
        protected static List<byte> _allReceivedBytes = new List<byte>();

        #endregion

        #region Public events and properties

        /// <summary>
        /// Read before a packet is queued, before each send and each receive pass, and in Close to
        /// decide whether the disconnected event is raised.
        /// </summary>
        public abstract bool Connected { get; }

        /// <summary>
        /// Connection event
        /// <para>Arguments: connected, error</para>
        /// </summary>
        public event Delegates.Generic<bool, bool> ConnectionEvent;

        /// <summary>
        /// Program progress event
        /// <para>Arguments: numberOfLines, lineNumber</para>
        /// </summary>
        public event Delegates.Generic<int, int> ProgramProgressEvent;

        /// <summary>
        /// Name of ICS3 handler
        /// </summary>
        protected string Name { get; set; }

        /// <summary>
        /// Maximum number of packets sent to master without acknowledgement
        /// </summary>
        public int MaxSentPackets { get; set; }

        /// <summary>
        /// Maximum number of packet retries if no response
        /// </summary>
        public int MaxSendRetries { get; set; }

        /// <summary>
        /// Packet timeout in milliseconds
        /// <para>Only valid if return packet size = 0</para>
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// Connection is open, but not necessarily verified
        /// </summary>
        protected bool IsOpen { get; private set; }

        /// <summary>
        /// Connection is verified as connected station
        /// </summary>
        protected bool VerifyConnection { get; set; }

        /// <summary>
        /// Keeps receiving even if no packets are sent to Master
        /// </summary>
        public bool KeepReceiving { get; set; }

        /// <summary>
        /// Received string
        /// </summary>
        public string IntroString
        {
            // Copies the raw log under its lock and converts the copy outside it, so the receive
            // thread, which appends under the same lock, waits only for the copy and the
            // enumeration never sees the list change.
            get
            {
                var sb = new StringBuilder();

                var receivedBytes = new List<byte>();
                lock (_allReceivedBytes)
                {
                    receivedBytes.AddRange(_allReceivedBytes);
                }

                foreach (var c in receivedBytes)
                {
                    // Each byte becomes the char with the same code, 0 to 255, with no text
                    // decoding; e.g. byte 0x41 becomes 'A'. Running searches this text after
                    // lower-casing it.
                    sb.Append((char)c);
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Running string received
        /// </summary>
        public bool Running => IntroString.ToLower().Contains("running");

        #endregion

        #region Private properties

        /// <summary>
        /// Loop variable of the timeout scan in HandleSentPackets, kept as a field; only the send
        /// thread touches it.
        /// </summary>
        private int _sentPacketsIndex;

        private byte _syncCounter;

        /// <summary>
        /// Time of the last WriteParameter call, starting at construction; with
        /// _parameterWriteDelay it keeps parameter writes at least 200 ms apart.
        /// </summary>
        private DateTime _lastParameterWritten = DateTime.Now;
        private int _parameterWriteDelay = 200;

        private readonly object _syncLock = new object();

        /// <summary>
        /// Port speeds that ProgramNode switches between through SetBaudrate: the node speed while
        /// it talks to a node directly, and the master speed restored afterwards on both the
        /// success and the failure path.
        /// </summary>
        protected int BaudrateMaster = 115200;
        protected int BaudrateNode = 19200;

        protected ConnectionStatus ConnectionStatus;

        protected int ConnectionCounter;

        /// <summary>
        /// Polled by the send, receive and connection loops; clearing a flag pauses its loop
        /// without ending the thread. Master and node programming clear ContinueReceiving so the
        /// port can be read directly, and set it again when done.
        /// </summary>
        protected bool ContinueSending;
        protected bool ContinueReceiving;
        protected bool ContinueConnecting;

        /// <summary>
        /// Runs the subclass's CheckConnectionLoop once per Open.
        /// </summary>
        private Thread _connectionThread;
        /// <summary>
        /// The send and receive threads are created by the first Open and kept across Close unless
        /// Close is asked to end them; both run endless loops as background threads, so they do not
        /// keep the process alive.
        /// </summary>
        private Thread _sendThread;
        private Thread _receiveThread;

        /// <summary>
        /// Scratch list reused by HandleSentPackets on the send thread; expired packets are parked
        /// here so their requeueing and failure callbacks happen after the in-flight lock is
        /// released.
        /// </summary>
        private List<PacketIcs3> _timedOutPackets = new List<PacketIcs3>();

        protected int MaxRetries = 2;

        #endregion

        #region Abstract methods

        /// <summary>
        /// Transport hooks for subclasses. Open runs CheckConnectionLoop on a new thread each call
        /// and Close calls CloseConnection last. ReceiveBytes is called without an amount by the
        /// receive loop and by the master line send, and with 1, 2 or 4 by programming code that
        /// first waits on BytesToRead for that many bytes.
        /// </summary>
        protected abstract void CheckConnectionLoop();
        protected abstract void CloseConnection();
        public abstract void OpenPort(string serialPortName, bool verifyConnection);
        protected abstract void SendBytes(byte[] bytes);
        protected abstract byte[] ReceiveBytes(int amount = 0);
        protected abstract int BytesToRead();
        /// <summary>
        /// ProgramMaster calls ResetMaster with waitForRunning set once all lines are written;
        /// WaitForRunning below is the helper for subclasses that watch the raw log for the running
        /// text.
        /// </summary>
        public abstract void ResetMaster(bool waitForRunning, Action success = null, Action failure = null);
        public abstract void ResetMasterHard(bool waitForRunning, Action success, Action failure);

        #endregion

        #region Construction/de-construction

        /// <summary>
        /// ICS3 handler for the WMRIBUS interface using COM library
        /// </summary>
        /// <param name="name">Name of ICS3 handler</param>
        protected RnetHandler(string name)
        {
            // Defaults give one packet in flight at a time, no resends and a 500 ms reply timeout;
            // Initialize sets all three together.
            Name = name;
            MaxSentPackets = 1;
            MaxSendRetries = 0;
            Timeout = 500;
        }

        /// <summary>
        /// Empty by default; ProgramNode calls it to switch between BaudrateNode and
        /// BaudrateMaster, so a transport whose speed cannot change can leave it as it is.
        /// </summary>
        protected virtual void SetBaudrate(int baudrate)
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Starts the send and receive loops (once; later opens reuse them) and the connection
        /// check of the subclass, which reports through the connection event. With
        /// verifyConnection the check reads from the master before reporting connected.
        /// </summary>
        public void Open(bool verifyConnection)
        {
            // The flags are set before any thread starts, so a loop created below begins in its
            // active state.
            VerifyConnection = verifyConnection;
            IsOpen = true;
            ContinueSending = true;
            ContinueReceiving = true;
            ContinueConnecting = true;

            // A later Open after a Close without closeThreads finds both threads still looping and
            // re-enables them only through the flags set above.
            if (_sendThread == null)
            {
                _sendThread = new Thread(SendLoop) { Name = Name + " send", IsBackground = true };
                _sendThread.Start();
            }
            if (_receiveThread == null)
            {
                _receiveThread = new Thread(ReceiveLoop) { Name = Name + " receive", IsBackground = true };
                _receiveThread.Start();
            }

            // Unlike the other two, this thread is made anew on every Open and the field keeps
            // only the newest reference.
            _connectionThread = new Thread(CheckConnectionLoop) { Name = Name + " connection", IsBackground = true };
            _connectionThread.Start();
        }

        /// <summary>
        /// Closes the connection. Releases lock.
        /// </summary>
        public void Close(bool triggerConnectionEvent = true, bool closeThreads = false)
        {
            // The flags are cleared first so the loops stop sending and receiving before the
            // transport is closed; queued and in-flight packets stay in the shared lists.
            IsOpen = false;
            ContinueSending = false;
            ContinueReceiving = false;
            ContinueConnecting = false;

            // Only with closeThreads are the send and receive threads ended and their fields
            // nulled, so the next Open creates fresh ones.
            if (closeThreads)
            {
                if (_sendThread != null)
                {
                    _sendThread.TryAbort();
                    _sendThread = null;
                }
                if (_receiveThread != null)
                {
                    _receiveThread.TryAbort();
                    _receiveThread = null;
                }
            }

            // Connected is read before CloseConnection, so the disconnected event fires only when
            // the link was up, and before the link is torn down; triggerConnectionEvent false
            // suppresses it.
            if (Connected)
            {
                if (triggerConnectionEvent)
                    TriggerConnectionStateEvent(false, false);
            }

            CloseConnection();
        }

        /// <summary>
        /// Entry point for every request. A null packet, a link that is not connected or a packet
        /// that PacketIcs3 does not accept for sending fails at once through the failure callback;
        /// anything else joins the end of the shared queue. Retries are inserted at the front
        /// instead, so a resend goes out before requests queued later.
        /// </summary>
        private void AddPacketToSendBuffer(byte[] packet, Action<byte[]> success, Action failure)
        {
            if (packet == null || !Connected)
            {
                failure.Execute();
                return;
            }

            var newPacket = new PacketIcs3(0, packet, success, failure);
            if (!newPacket.IsValidSendPacket)
            {
                failure.Execute();
                return;
            }

            lock (_toSendPackets)
            {
                _toSendPackets.Add(newPacket);
            }
        }

        /// <summary>
        /// Runs for the life of its thread: each active pass first expires stale in-flight packets,
        /// then sends at most one queued packet, then sleeps 1 ms; while paused it only sleeps 10
        /// ms.
        /// </summary>
        private void SendLoop()
        {
            while (true)
            {
                if (ContinueSending)
                {
                    HandleSentPackets();
                    HandleToSendPackets();

                    Thread.Sleep(1);
                }
                else
                {
                    Thread.Sleep(10);
                }
            }
        }

        /// <summary>
        /// Removes every in-flight packet older than Timeout ms and either puts it back at the
        /// front of the queue or fails it. With the defaults (MaxSendRetries 0) a first timeout
        /// takes RetryCounter to 1, which exceeds 0, so failure runs and nothing is resent; with
        /// MaxSendRetries 2 a packet can be sent up to three times.
        /// </summary>
        private void HandleSentPackets()
        {
            // Check timeout
            if (_sentPackets.Count > 0)
            {
                // Expired packets are gathered under the lock and handled after it, so neither the
                // queue lock nor a failure callback is taken while _sentPackets is held.
                _timedOutPackets.Clear();
                lock (_sentPackets)
                {
                    _sentPacketsIndex = -1;
                    // FindIndex restarts from the front after each removal, so every expired
                    // packet is found even though the indices shift as items are removed.
                    while ((_sentPacketsIndex = _sentPackets.FindIndex(p => (DateTime.Now.Subtract(p.Time).TotalMilliseconds > Timeout))) >= 0)
                    {
                        _timedOutPackets.Add(_sentPackets[_sentPacketsIndex]);
                        _sentPackets.RemoveAt(_sentPacketsIndex);
                    }
                }
                foreach (var packet in _timedOutPackets)
                {
                    packet.RetryCounter += 1;
                    if (packet.RetryCounter <= MaxSendRetries)
                    {
                        lock (_toSendPackets)
                        {
                            // Inserting at index 0 makes the retry the next packet to go out,
                            // ahead of requests queued after it.
                            _toSendPackets.Insert(0, packet);
                        }
                    }
                    else
                    {
                        packet.ActionFailure.Execute();
                    }
                }
            }
        }

        private void HandleToSendPackets()
        {
            // A quick check outside the locks to avoid locking on an empty queue. The count is
            // checked again inside the locks. Count, as enumerating the list while another thread
            // adds to it throws.
            if (_toSendPackets.Count == 0) return;

            // Locks are taken queue first, then in-flight list; this is the only place both are
            // held at once, so any new code that needs both must keep this order to avoid a
            // deadlock with the send thread.
            PacketIcs3 packet = null;
            lock (_toSendPackets)
            {
                lock (_sentPackets)
                {
                    // A packet moves only while fewer than MaxSentPackets are in flight; with the
                    // default of 1 the next request waits until the previous one is answered,
                    // fails or times out.
                    if (_toSendPackets.Count > 0 && _sentPackets.Count < MaxSentPackets)
                    {
                        packet = new PacketIcs3(_toSendPackets[0]);
                        _toSendPackets.RemoveAt(0);
                    }
                }
            }

            if (packet != null && packet.RetryCounter <= MaxSendRetries)
            {
                SendPacket(packet);
            }
        }

        /// <summary>
        /// Stamps the send time used by the timeout scan and computes checksums just before
        /// writing, so a resent packet gets a fresh time. The packet joins the in-flight list only
        /// after SendBytes returns; if SendBytes throws, the failure callback runs at once and no
        /// retry is made.
        /// </summary>
        private void SendPacket(PacketIcs3 packet)
        {
            packet.CalculateChecksums();
            packet.Time = DateTime.Now;

            if (Connected)
            {
                try
                {
                    SendBytes(packet.Bytes);
                    lock (_sentPackets)
                    {
                        _sentPackets.Add(packet);
                    }
                }
                catch
                {
                    packet.ActionFailure.Execute();
                }
            }
        }

        /// <summary>
        /// Empty by default; the programming paths call it to drop unread port input before and
        /// after they talk to the port directly.
        /// </summary>
        protected virtual void DiscardInBuffer()
        {
        }

        /// <summary>
        /// Reads only while something is in flight or KeepReceiving is set, so between requests
        /// unsolicited input is not read until the next request goes out. Every pass sleeps 10 ms,
        /// active or not.
        /// </summary>
        private void ReceiveLoop()
        {
            while (true)
            {
                if (ContinueReceiving)
                {
                    if (_sentPackets.Count > 0 || KeepReceiving)
                    {
                        ReceivePackets();
                        HandleReceivedPackets();
                    }
                }

                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Appends new input to two lists: the frame buffer, touched only by the receive thread and
        /// therefore unlocked, and the shared raw log read by IntroString, WaitForRunning,
        /// ReadBootloader and master programming.
        /// </summary>
        private void ReceivePackets()
        {
            if (!Connected)
            {
                return;
            }

            // Trimming happens before the append and at most once per call, so the log can exceed
            // 100 bytes until later passes cut it. With KeepReceiving set nothing is trimmed,
            // which ReadBootloader needs to collect its 8192 bytes.
            if (!KeepReceiving && _allReceivedBytes.Count > AllReceivedBytesMaxCount)
            {
                lock (_allReceivedBytes)
                {
                    _allReceivedBytes.RemoveRange(0, AllReceivedBytesRemoveCount);
                }
            }

            var bytes = ReceiveBytes();
            _receivedBytes.AddRange(bytes);
            lock (_allReceivedBytes)
            {
                _allReceivedBytes.AddRange(bytes);
            }

            // STX is not first byte
            while (_receivedBytes.Count > 0 && _receivedBytes[0] != 2)
            {
                // Bytes in front of a 0x02 are dropped one by one, which resynchronises the buffer
                // after noise or a partial frame.
                _receivedBytes.RemoveAt(0);
            }

            // Complete packets received
            while (_receivedBytes.Count >= 2 &&
                   _receivedBytes.Count >= (_receivedBytes[1] + 2))
            {
                // Frame size is the length byte plus 2. E.g. a buffer 02 04 A B C D E gives 4 + 2
                // = 6, so 02 04 A B C D becomes a packet and E stays; if E is not 0x02 the next
                // call drops it. Frames are cut here without further checks; ValidatePacket judges
                // them later.
                var amount = _receivedBytes[1] + 2;
                var pack = _receivedBytes.GetRange(0, amount).ToArray();

                lock (_receivedPackets)
                {
                    _receivedPackets.Add(new PacketIcs3 { Bytes = pack });
                }
                _receivedBytes.RemoveRange(0, amount);
            }
        }

        /// <summary>
        /// Pairs each received frame with the oldest in-flight packet by order alone; nothing else
        /// ties a reply to its request, so with MaxSentPackets above 1 replies must arrive in send
        /// order. A frame that arrives while nothing is in flight is discarded.
        /// </summary>
        private void HandleReceivedPackets()
        {
            while (_receivedPackets.Count > 0)
            {
                PacketIcs3 packet = null;
                lock (_receivedPackets)
                {
                    if (_receivedPackets.Count > 0)
                    {
                        packet = _receivedPackets[0];
                        _receivedPackets.RemoveAt(0);
                    }
                }

                if (packet == null) continue;

                PacketIcs3 sentPacket = null;
                lock (_sentPackets)
                {
                    if (_sentPackets.Any())
                    {
                        sentPacket = _sentPackets[0];
                        _sentPackets.RemoveAt(0);
                    }
                }

                if (sentPacket == null) continue;

                // Any result other than Ack, including an invalid frame, counts as a try in the
                // same way as a timeout in HandleSentPackets.
                var result = ValidatePacket(packet);
                switch (result)
                {
                    case ReceiveResult.Ack:
                        // The whole reply frame goes to the success callback, which is why the
                        // request builders index into it, e.g. setting data from byte 11 and
                        // parameter data from byte 12.
                        sentPacket.ActionSuccess.Execute(packet.Bytes);
                        break;

                    default:
                        sentPacket.RetryCounter += 1;
                        if (sentPacket.RetryCounter <= MaxSendRetries)
                        {
                            lock (_toSendPackets)
                            {
                                _toSendPackets.Insert(0, sentPacket);
                            }
                        }
                        else
                        {
                            sentPacket.ActionFailure.Execute();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Polls on its own thread for the text running in the raw log: a first 250 ms wait, then
        /// up to 100 checks 250 ms apart, about 25 s at most. E.g. text seen on the third check
        /// leaves counter at 3 and logs 750ms. The thread leaves IsBackground unset, so it is a
        /// foreground thread.
        /// </summary>
        protected void WaitForRunning(Action success, Action failure)
        {
            new Thread(() =>
                       {
                           int counter = 0;

                           Thread.Sleep(250);
                           while (++counter <= AllReceivedBytesMaxCount &&
                                  !Running)
                           {
                               Thread.Sleep(250);
                           }

                           // Running is read before the log is cleared, since clearing would erase
                           // the text it looks for; KeepReceiving is switched off on both
                           // outcomes.
                           KeepReceiving = false;
                           var running = Running;
                           lock (_allReceivedBytes)
                           {
                               _allReceivedBytes.Clear();
                           }
                           if (running)
                           {
                               LogHandler.Log("Running (took {0}ms)", counter * 250);
                               success.Execute();
                           }
                           else
                           {
                               LogHandler.Log("Not running");
                               failure.Execute();
                           }
                       })
            { Name = "WaitForRunning" }.Start();
        }

        /// <summary>
        /// Sets the three link limits together. The loops read them on every pass, so a change also
        /// applies to packets already queued or in flight.
        /// </summary>
        public void Initialize(int maxSentPackets, int maxSendRetries, int timeout)
        {
            MaxSentPackets = maxSentPackets;
            MaxSendRetries = maxSendRetries;
            Timeout = timeout;
        }

        /// <summary>
        /// Used by Close and by subclasses to log the state and raise the connection event; error
        /// only adds the words with error to the log line.
        /// </summary>
        protected void TriggerConnectionStateEvent(bool connected, bool error = false)
        {
            LogHandler.Log("Connection state: {0} {1}", connected ? "connected" : "disconnected",
                error ? " with error" : "");
            ConnectionEvent.Fire(connected, error);
        }

        /// <summary>
        /// Guards the setting requests: id must lie in 1 to 202 and y in 0 to 15, while x is not
        /// range-checked. A value out of range is logged and the caller runs failure without
        /// sending anything.
        /// </summary>
        private bool IsValidIndex(int id, int x, int y)
        {
            if (id < 1 || id > 202)
            {
                LogHandler.Log("Setting ID {0} out of range", id);
                return false;
            }
            if (y < 0 || y >= 0x10)
            {
                LogHandler.Log("Setting y {1} out of range for ID {0}", id, y);
                return false;
            }
            return true;
        }

        private byte GetSyncCounter()
        {
            lock (_syncLock)
            {
                if (_syncCounter > 0 && _syncCounter < 127)
                    _syncCounter++;
                else
                    _syncCounter = 1;
            }

            return _syncCounter;
        }

        /// <summary>
        /// Little-endian: byte i is shifted left by 8 times i bits and added. E.g. {0x56, 0x34,
        /// 0x12} gives 0x123456. Used for the 2- and 3-byte parameter values.
        /// </summary>
        private uint ConvertToInt(byte[] bytes)
        {
            uint value = 0;
            var buf = bytes.ToList();
            for (var i = 0; i < buf.Count; i++)
            {
                value += ((uint)buf[i] << (8 * i));
            }

            return value;
        }

        /// <summary>
        /// Inverse of ConvertToInt for amount bytes, low byte first; bits above the requested width
        /// are dropped. E.g. 0x01123456 with amount 3 gives {0x56, 0x34, 0x12}.
        /// </summary>
        private byte[] ConvertToByteArray(uint value, int amount)
        {
            var bytes = new byte[amount];

            for (var i = 0; i < amount; i++)
            {
                bytes[i] = (byte)(value >> (8 * i));
            }

            return bytes;
        }

        /// <summary>
        /// Reads a zero-terminated byte string: it stops at the first 0 and skips, with a log line
        /// each, bytes below 0x1F and 0x7F. E.g. {0x41, 0x0A, 0x42, 0, 0x43} gives AB.
        /// </summary>
        private string ConvertReadBytesToString(byte[] data)
        {
            var sb = new StringBuilder();

            foreach (var c in data.TakeWhile(b => (b != 0)))
            {
                if (c < 0x1f || c == 0x7f)
                {
                    LogHandler.Log("Incorrect character recived: {0}", c);
                    // Incorrect character recived
                    continue;
                }
                sb.Append((char)c);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Maps a reply frame to a ReceiveResult, testing in order: present, accepted by
        /// PacketIcs3, 0x02 start byte, length byte at least 4, checksum. Byte 3 then selects a
        /// status branch with byte 4 as its code. A frame that passes every check and matches no
        /// status branch counts as Ack.
        /// </summary>
        private ReceiveResult ValidatePacket(PacketIcs3 packet)
        {
            if (packet == null)
            {
                LogHandler.Log("ValidatePacket: Null");
                return ReceiveResult.Invalid;
            }
            if (!packet.IsValidReceivePacket)
            {
                LogHandler.Log("ValidatePacket: No bytes");
                return ReceiveResult.Invalid;
            }
            if (packet.Bytes[0] != 0x02)
            {
                LogHandler.Log("ValidatePacket: Wrong STX");
                return ReceiveResult.Invalid;
            }
            // A length byte below 4 leaves no room for the status bytes 3 and 4 read below.
            if (packet.Bytes[1] < 4)
            {
                LogHandler.Log("ValidatePacket: Wrong LEN");
                return ReceiveResult.Invalid;
            }

            if (!packet.HasValidChecksum())
            {
                LogHandler.Log("ValidatePacket: Wrong SUM");
                return ReceiveResult.Invalid;
            }
            if (packet.Bytes[3] == 0xfd /*253*/ )
            {
                // In this branch AckType.Ok is the only success; every other AckType code becomes
                // a specific Nack result, and unknown codes become NackUndefined.
                var ackType = (AckType)packet.Bytes[4];
                switch (ackType)
                {
                    case AckType.Ok:
                        return ReceiveResult.Ack;

                    case AckType.DataOutOfRange:
                        LogHandler.Log("ValidatePacket: Master Ack Error - Data Out Of Range");
                        return ReceiveResult.NackDataOutOfRange;

                    case AckType.IndexOutOfRange:
                        LogHandler.Log("ValidatePacket: Master Ack Error - Index Out Of Range");
                        return ReceiveResult.NackIndexOutOfRange;

                    case AckType.IncorrectId:
                        LogHandler.Log("ValidatePacket: Master Ack Error - Incorrect Id");
                        return ReceiveResult.NackIncorrectId;

                    case AckType.NoActuatorPosition:
                        LogHandler.Log("ValidatePacket: Master Ack Error - No Actuator Position Available");
                        return ReceiveResult.NackNoActuatorPosition;

                    case AckType.IncorrectLength:
                        LogHandler.Log("ValidatePacket: Master Ack Error - Incorrect Length");
                        return ReceiveResult.NackCorruptRequest;

                    case AckType.WriteFailed:
                        LogHandler.Log("ValidatePacket: Master Ack Error - Write Failed");
                        return ReceiveResult.NackWriteFailed;

                    default:
                        LogHandler.Log("ValidatePacket: Master Ack Error - Unknown");
                        return ReceiveResult.NackUndefined;
                }
            }
            if (packet.Bytes[3] == 0xfe /*254*/ )
            {
                // This branch reuses the AckType values with other meanings, as the log texts
                // show; every code yields NackCorruptRequest, so only the log tells them apart.
                var ackType = (AckType)packet.Bytes[4];
                switch (ackType)
                {
                    case AckType.Ok:
                        LogHandler.Log("ValidatePacket: Master Error - Wrong STX");
                        return ReceiveResult.NackCorruptRequest;

                    case AckType.DataOutOfRange:
                        LogHandler.Log("ValidatePacket: Master Error - Wrong LEN");
                        return ReceiveResult.NackCorruptRequest;

                    case AckType.IndexOutOfRange:
                        LogHandler.Log("ValidatePacket: Master Error - Wrong SUM");
                        return ReceiveResult.NackCorruptRequest;

                    case AckType.IncorrectId:
                        LogHandler.Log("ValidatePacket: Master Error - Wrong FAILURE");
                        return ReceiveResult.NackCorruptRequest;

                    default:
                        LogHandler.Log("ValidatePacket: Master Error - Unknown");
                        return ReceiveResult.NackCorruptRequest;
                }
            }
            if (packet.Bytes[3] == 0xff /*255*/ )
            {
                // Node-side errors: here AckType.Ok and AckType.DataOutOfRange stand for no
                // response and a bus fault, as the logs say, and anything else is an undefined
                // node error.
                var ackType = (AckType)packet.Bytes[4];
                switch (ackType)
                {
                    case AckType.Ok:
                        LogHandler.Log("ValidatePacket: Node Error - No Response");
                        return ReceiveResult.NackNoResponseFromNode;

                    case AckType.DataOutOfRange:
                        LogHandler.Log("ValidatePacket: Node Error - Lin Bus Malfunction");
                        return ReceiveResult.NackLinBusMalfunction;

                    default:
                        LogHandler.Log("ValidatePacket: Node Error - Unknown");
                        return ReceiveResult.NackUndefinedNodeError;
                }
            }
            // Applies to replies with 0x12 at byte 3 and 0x07 at byte 7, the values ReadParameter
            // sends in those places. Byte 10 zero becomes NackNoResponseFromNode, and so a retry
            // or failure; e.g. byte 10 equal to 3 passes as Ack.
            if (packet.Bytes.Length >= 11 && packet.Bytes[3] == 0x12 && packet.Bytes[7] == 0x07)
            {
                return packet.Bytes[10] != 0 ? ReceiveResult.Ack : ReceiveResult.NackNoResponseFromNode;
            }

            return ReceiveResult.Ack;
        }

        public void ReadSettingInt(SettingId settingId, byte x, byte y, Action<ushort> success, Action failure)
        {
            ReadSetting(settingId, x, y, 2,
                        response =>
                        {
                            // The first byte is the high byte: {0x01, 0x02} gives 0x0102 = 258.
                            success.Execute((ushort)((response[0] << 8) | response[1]));
                        },
                        failure);
        }

        /// <summary>
        /// Writes, then reads back and compares; on a mismatch it writes and checks once more
        /// before failing, so one call can cost up to four requests. A failed request at any step
        /// goes straight to the caller's failure.
        /// </summary>
        public void WriteSettingInt(SettingId settingId, ushort val, byte x, byte y, Action success, Action failure)
        {
            var data = new byte[2];
            // Low byte first: 258 (0x0102) becomes {0x02, 0x01}.
            data[0] = (byte)val;
            data[1] = (byte)(val >> 8);

            WriteSetting(settingId, data, x, y,
                         () =>
                         {
                             ReadSettingInt(settingId, x, y,
                                            value1 =>
                                            {
                                                if (value1 == val)
                                                {
                                                    LogHandler.Log("Written setting {0}, ID {1}, X {2}, Y {3} to {4}", settingId, (uint)settingId, x, y, val);
                                                    success.Execute();
                                                    return;
                                                }

                                                // Second and last attempt; its read-back decides
                                                // between success and failure with no further retry.
                                                WriteSetting(settingId, data, x, y,
                                                             () =>
                                                             {
                                                                 ReadSettingInt(settingId, x, y,
                                                                                value2 =>
                                                                                {
                                                                                    if (value2 == val)
                                                                                    {
                                                                                        LogHandler.Log("Written setting {0}, ID {1}, X {2}, Y {3} to {4}", settingId, (uint)settingId, x, y, val);
                                                                                        success.Execute();
                                                                                        return;
                                                                                    }
                                                                                    LogHandler.Log("Could not write setting {0}, X {1}, Y {2}, read different value", settingId, x, y);
                                                                                    failure.Execute();
                                                                                }, failure);
                                                             }, failure);
                                            }, failure);
                         }, failure);
        }

        /// <summary>
        /// Reads a string of up to 32 bytes as four 8-byte chunks at x 0 to 3, y 0, and stops after
        /// the first chunk that holds a 0. The bool reports whether a terminator was seen, which
        /// can be false only when all 32 bytes are non-zero. E.g. ABC ends inside chunk 0, so one
        /// request suffices.
        /// </summary>
        private void ReadSettingString(SettingId settingId, Action<string, bool> success, Action failure)
        {
            // Zero-filled, so the chunks that are never read still end the string for
            // ConvertReadBytesToString.
            var data = new byte[32];
            ReadSetting(settingId, 0, 0, 8,
                        value0 =>
                        {
                            value0.CopyTo(data, 0);
                            if (value0.ToList().Contains(0))
                            {
                                success.Execute(ConvertReadBytesToString(data), true);
                                return;
                            }

                            ReadSetting(settingId, 1, 0, 8,
                                        value1 =>
                                        {
                                            value1.CopyTo(data, 8);
                                            if (value1.ToList().Contains(0))
                                            {
                                                success.Execute(ConvertReadBytesToString(data), true);
                                                return;
                                            }

                                            ReadSetting(settingId, 2, 0, 8,
                                                        value2 =>
                                                        {
                                                            value2.CopyTo(data, 16);
                                                            if (value2.ToList().Contains(0))
                                                            {
                                                                success.Execute(ConvertReadBytesToString(data), true);
                                                                return;
                                                            }

                                                            ReadSetting(settingId, 3, 0, 8,
                                                                        value3 =>
                                                                        {
                                                                            value3.CopyTo(data, 24);
                                                                            // Last chunk: the string is delivered either way,
                                                                            // and the bool tells whether it ended inside the 32
                                                                            // bytes.
                                                                            success.Execute(ConvertReadBytesToString(data), value3.ToList().Contains(0));
                                                                        }, failure);
                                                        }, failure);
                                        }, failure);
                        }, failure);
        }

        /// <summary>
        /// Cuts the text to 32 characters and turns each char into its low byte, so a char above
        /// 255 keeps only those 8 bits. Padding and the chunked write happen in the list overload.
        /// </summary>
        private void WriteSettingString(SettingId settingId, string data, Action success, Action failure)
        {
            if (data.Length > 32)
            {
                data = data.Substring(0, 32);
            }
            WriteSettingString(settingId, data.Select(c => (byte)c).ToList(), success, failure);
        }

        /// <summary>
        /// Pads the list it is given with zeros to 32 bytes, writes it as four 8-byte chunks in
        /// order x 0 to 3 and then reads the whole string back. Each step starts only after the
        /// previous ack, and the first failure ends the chain.
        /// </summary>
        private void WriteSettingString(SettingId settingId, List<byte> data, Action success, Action failure)
        {
            while (data.Count < 32)
            {
                data.Add(0);
            }

            WriteSetting(settingId, data.GetRange(0, 8).ToArray(), 0, 0,
                         () =>
                         {
                             WriteSetting(settingId, data.GetRange(8, 8).ToArray(), 1, 0,
                                          () =>
                                          {
                                              WriteSetting(settingId, data.GetRange(16, 8).ToArray(), 2, 0,
                                                           () =>
                                                           {
                                                               WriteSetting(settingId, data.GetRange(24, 8).ToArray(), 3, 0,
                                                                            () =>
                                                                            {
                                                                                ReadSettingString(settingId,
                                                                                                  (value, end) =>
                                                                                                  {
                                                                                                      // Both sides pass through ConvertReadBytesToString,
                                                                                                      // so control bytes and everything after the first 0
                                                                                                      // play no part in the comparison.
                                                                                                      if (value.Equals(ConvertReadBytesToString(data.ToArray())))
                                                                                                      {
                                                                                                          LogHandler.Log("Written setting {0}, ID {1} to \"{2}\"", settingId, (uint)settingId, data.ToCharString(true, true));
                                                                                                          success.Execute();
                                                                                                      }
                                                                                                      else
                                                                                                      {
                                                                                                          LogHandler.Log("Could not write setting {0}, read different value", settingId);
                                                                                                          failure.Execute();
                                                                                                      }
                                                                                                  }, failure);
                                                                            }, failure);
                                                           }, failure);
                                          }, failure);
                         }, failure);
        }

        /// <summary>
        /// Builds a 22-byte setting read, with request type 2 at byte 7 and id, x and y at bytes 8
        /// to 10, and on ack slices length bytes from reply byte 11. E.g. length 8 needs a reply of
        /// at least 19 bytes; a shorter one counts as failure.
        /// </summary>
        private void ReadSetting(SettingId settingId, byte x, byte y, byte length, Action<byte[]> success, Action failure)
        {
            var id = (byte)settingId;
            if (!IsValidIndex(id, x, y))
            {
                failure.Execute();
                return;
            }

            var packet = new byte[22];
            packet[0] = 0x02;
            packet[1] = 0x14;
            packet[2] = 0x00;
            packet[3] = 0x12;
            packet[4] = 0x00; // Reserved
            packet[5] = 0x00; // Reserved
            packet[6] = 0x00; // Reserved
            packet[7] = 0x02; // RequestType
            packet[8] = id;
            packet[9] = x;
            packet[10] = y;
            packet[21] = 0x00;
            AddPacketToSendBuffer(packet,
                                  value =>
                                  {
                                      if (value.Length >= 11 + length)
                                      {
                                          success.Execute(value.GetRange(11, length).ToArray());
                                          return;
                                      }
                                      LogHandler.Log("Could not read setting {0}, X {1}, Y {2}, length {3}", settingId, x, y, length);
                                      failure.Execute();
                                  },
                                  () =>
                                  {
                                      LogHandler.Log("Could not read setting {0}, X {1}, Y {2}, length {3}", settingId, x, y, length);
                                      failure.Execute();
                                  });
        }

        /// <summary>
        /// Same frame as ReadSetting with request type 3 and the data copied from byte 11. The
        /// callers pass 2 or 8 bytes, which fit before the trailing zero at byte 21. Any ack counts
        /// as success here; the Int and String writers do their own read-back.
        /// </summary>
        private void WriteSetting(SettingId settingId, byte[] data, byte x, byte y, Action success, Action failure)
        {
            var id = (byte)settingId;
            if (!IsValidIndex(id, x, y))
            {
                failure.Execute();
                return;
            }

            var packet = new byte[22];
            packet[0] = 0x02;
            packet[1] = 0x14;
            packet[2] = 0x00;
            packet[3] = 0x12;
            packet[4] = 0x00; // Reserved
            packet[5] = 0x00; // Reserved
            packet[6] = 0x00; // Reserved
            packet[7] = 0x03; // RequestType
            packet[8] = id;
            packet[9] = x;
            packet[10] = y;
            data.CopyTo(packet, 11);
            packet[21] = 0x00;
            AddPacketToSendBuffer(packet,
                                  value =>
                                  {
                                      success.Execute();
                                  },
                                  () =>
                                  {
                                      LogHandler.Log("Could not write setting {0}, X {1}, Y {2}", settingId, x, y);
                                      failure.Execute();
                                  });
        }

        /// <summary>
        /// Read live value
        /// </summary>
        /// <param name="settingId">Id</param>
        /// <param name="x">X</param>
        /// <param name="y">Y</param>
        public void ReadLiveValue(SettingId settingId, byte x, byte y, Action<ushort> success, Action failure)
        {
            // Like ReadSetting with request type 6 and a fixed two-byte result, first byte high;
            // e.g. reply bytes 11 and 12 of 0x00 and 0x64 give 100.
            var id = (byte)settingId;
            if (!IsValidIndex(id, x, y))
            {
                failure.Execute();
                return;
            }

            var packet = new byte[22];
            packet[0] = 0x02;
            packet[1] = 0x14;
            packet[2] = 0x00;
            packet[3] = 0x12;
            packet[4] = 0x00; // Reserved
            packet[5] = 0x00; // Reserved
            packet[6] = 0x00; // Reserved
            packet[7] = 0x06;
            packet[8] = id;
            packet[9] = x;
            packet[10] = y;
            packet[21] = 0x00;
            AddPacketToSendBuffer(packet,
                                  value =>
                                  {
                                      if (value.Length >= 11 + 2)
                                      {
                                          var bytes = value.GetRange(11, 2).ToArray();
                                          success.Execute((ushort)((bytes[0] << 8) | bytes[1]));
                                          return;
                                      }
                                      LogHandler.Log("Could not read live setting {0}, X {1}, Y {2}", settingId, x, y);
                                      failure.Execute();
                                  },
                                  () =>
                                  {
                                      LogHandler.Log("Could not read live setting {0}, X {1}, Y {2}", settingId, x, y);
                                      failure.Execute();
                                  });
        }

        public void ReadSettingsDownloaded(Action<ushort> success, Action failure)
        {
            // The SettingsDownloaded word sits at x 0, y 1; WriteMasterDownloaded writes it as two
            // flag bits.
            ReadSettingInt(SettingId.SettingsDownloaded, 0, 1, success, failure);
        }

        public void WriteSettingsDownloaded(ushort value, Action success, Action failure)
        {
            WriteSettingInt(SettingId.SettingsDownloaded, value, 0, 1, success, failure);
        }

        public void ReadSeatingType(Action<ushort> success, Action failure)
        {
            // The seating, chassis and latched-drive settings use the same x 0, y 1 slot under
            // their own ids.
            ReadSettingInt(SettingId.SeatingSystem, 0, 1, success, failure);
        }

        public void WriteSeatingType(ushort value, Action success, Action failure)
        {
            WriteSettingInt(SettingId.SeatingSystem, value, 0, 1, success, failure);
        }

        public void ReadChassisType(Action<ushort> success, Action failure)
        {
            ReadSettingInt(SettingId.ChassisType, 0, 1, success, failure);
        }

        public void WriteChassisType(ushort value, Action success, Action failure)
        {
            WriteSettingInt(SettingId.ChassisType, value, 0, 1, success, failure);
        }

        public void ReadLatchedDrive(Action<ushort> success, Action failure)
        {
            ReadSettingInt(SettingId.IdLatchedDrive, 0, 1, success, failure);
        }

        public void ReadHistory(bool readAll, Action<List<string>> success, Action failure)
        {
            // Reads LastSavedBy1 to 5 one after another and, with readAll, also 6 to 8, which the
            // serial number and stored config file methods of this class use as well. The end
            // flags are ignored, and a failed read ends the chain with no partial list delivered.
            ReadSettingString(SettingId.LastSavedBy1,
                              (value1, end1) =>
                              {
                                  // One list shared by the nested callbacks collects the strings
                                  // in slot order.
                                  var history = new List<string> { value1 };
                                  ReadSettingString(SettingId.LastSavedBy2,
                                                    (value2, end2) =>
                                                    {
                                                        history.Add(value2);
                                                        ReadSettingString(SettingId.LastSavedBy3,
                                                                          (value3, end3) =>
                                                                          {
                                                                              history.Add(value3);
                                                                              ReadSettingString(SettingId.LastSavedBy4,
                                                                                                (value4, end4) =>
                                                                                                {
                                                                                                    history.Add(value4);
                                                                                                    ReadSettingString(SettingId.LastSavedBy5,
                                                                                                                      (value5, end5) =>
                                                                                                                      {
                                                                                                                          history.Add(value5);
                                                                                                                          if (readAll)
                                                                                                                          {
                                                                                                                              ReadSettingString(SettingId.LastSavedBy6,
                                                                                                                                                (value6, end6) =>
                                                                                                                                                {
                                                                                                                                                    history.Add(value6);
                                                                                                                                                    ReadSettingString(SettingId.LastSavedBy7,
                                                                                                                                                                      (value7, end7) =>
                                                                                                                                                                      {
                                                                                                                                                                          history.Add(value7);
                                                                                                                                                                          ReadSettingString(SettingId.LastSavedBy8,
                                                                                                                                                                                            (value8, end8) =>
                                                                                                                                                                                            {
                                                                                                                                                                                                history.Add(value8);
                                                                                                                                                                                                success.Execute(history);
                                                                                                                                                                                            }, failure);
                                                                                                                                                                      }, failure);
                                                                                                                                                }, failure);
                                                                                                                          }
                                                                                                                          else
                                                                                                                          {
                                                                                                                              success.Execute(history);
                                                                                                                          }

                                                                                                                      }, failure);
                                                                                                }, failure);
                                                                          }, failure);
                                                    }, failure);

                              }, failure);
        }

        public void WriteHistory(List<string> history, Action success, Action failure)
        {
            // Writes exactly five slots: a longer list is cut to a new five-item list, a shorter
            // one is padded with empty strings in the caller's own list. An empty string writes 32
            // zero bytes.
            if (history.Count > 5)
            {
                history = history.GetRange(0, 5);
            }
            else
            {
                while (history.Count < 5)
                {
                    history.Add(string.Empty);
                }
            }
            // Slots are written in order, each verified by read-back before the next one starts.
            WriteSettingString(SettingId.LastSavedBy1, history[0],
                                () =>
                                {
                                    WriteSettingString(SettingId.LastSavedBy2, history[1],
                                                        () =>
                                                        {
                                                            WriteSettingString(SettingId.LastSavedBy3, history[2],
                                                                                () =>
                                                                                {
                                                                                    WriteSettingString(SettingId.LastSavedBy4, history[3],
                                                                                                        () =>
                                                                                                        {
                                                                                                            WriteSettingString(SettingId.LastSavedBy5, history[4], success, failure);
                                                                                                        }, failure);
                                                                                }, failure);
                                                        }, failure);
                                }, failure);
        }

        public void ReadWheelchairSerialNumber(Action<string> success, Action failure)
        {
            // The serial number shares the LastSavedBy6 slot with the sixth history entry that
            // ReadHistory reads with readAll.
            ReadSettingString(SettingId.LastSavedBy6, (value, end) => success.Execute(value), failure);
        }

        public void WriteWheelchairSerialNumber(string serialNumber, Action action)
        {
            // The single action runs on success and on failure alike.
            WriteWheelchairSerialNumber(serialNumber, action, dongleNotConnected => action.Execute());
        }

        public void WriteWheelchairSerialNumber(string serialNumber, Action success, Action<bool> failure)
        {
            // Truncates to 32 characters, keeps the low byte of each char and pads with zeros
            // before handing WriteSettingString a separate 32-byte list. The failure callback is
            // always given false.
            if (serialNumber.Length > 32)
            {
                LogHandler.Log("Serial number name is too long");
                serialNumber = serialNumber.Substring(0, 32);
            }
            var data = new List<byte>();
            foreach (var c in serialNumber)
            {
                data.Add((byte)c);
            }
            while (data.Count < 32)
            {
                data.Add(0);
            }
            WriteSettingString(SettingId.LastSavedBy6, data.GetRange(0, 32).ToList(),
                               success,
                               () => failure.Execute(false));
        }

        public void ReadStoredConfigFile(Action<string> success, Action failure)
        {
            // A name of up to 64 bytes spans LastSavedBy7 and 8; the second slot is read only when
            // the first had no terminator. E.g. a 20-character name needs one slot and a
            // 40-character name both.
            ReadSettingString(SettingId.LastSavedBy7,
                              (value1, end1) =>
                              {
                                  var data = new StringBuilder();
                                  data.Append(value1);
                                  if (end1)
                                  {
                                      success.Execute(data.ToString());
                                      return;
                                  }

                                  ReadSettingString(SettingId.LastSavedBy8,
                                                    (value2, end2) =>
                                                    {
                                                        data.Append(value2);
                                                        success.Execute(data.ToString());
                                                    }, failure);
                              }, failure);
        }

        public void WriteStoredConfigFile(string configFile, Action action)
        {
            // The one action is passed as both callbacks, so the caller cannot tell the outcomes
            // apart.
            WriteStoredConfigFile(configFile, action, action);
        }

        public void WriteStoredConfigFile(string configFile, Action success, Action failure)
        {
            // Pads to 64 bytes and writes the first 32 to LastSavedBy7, then the rest to
            // LastSavedBy8. Both slots are always written, so a short name also sets the second
            // slot to zeros.
            if (configFile.Length > 64)
            {
                LogHandler.Log("Config file name is too long");
                configFile = configFile.Substring(0, 64);
            }
            var data = new List<byte>();
            foreach (var c in configFile)
            {
                data.Add((byte)c);
            }
            while (data.Count < 64)
            {
                data.Add(0);
            }
            WriteSettingString(SettingId.LastSavedBy7, data.GetRange(0, 32).ToList(),
                               () =>
                               WriteSettingString(SettingId.LastSavedBy8, data.GetRange(32, 32).ToList(), success, failure),
                               failure);
        }

        public void ReadNodeInfo(int id, Action<ushort> success, Action failure)
        {
            // Node records live under IdNodeInfo: x selects the field each method uses (1, 7 or 8)
            // and y is id minus 1. Ids 1 to 16 map to y 0 to 15; id 0 wraps to 255 and
            // IsValidIndex rejects it.
            ReadSettingInt(SettingId.IdNodeInfo, 1, (byte)(id - 1), success, failure);
        }

        public void WriteNodeInfo(int id, ushort value, Action success, Action failure)
        {
            WriteSettingInt(SettingId.IdNodeInfo, value, 1, (byte)(id - 1), success, failure);
        }

        public void ReadNodeRequired(int id, Action<ushort> success, Action failure)
        {
            ReadSettingInt(SettingId.IdNodeInfo, 7, (byte)(id - 1), success, failure);
        }

        public void WriteNodeRequired(int id, ushort value, Action success, Action failure)
        {
            WriteSettingInt(SettingId.IdNodeInfo, value, 7, (byte)(id - 1), success, failure);
        }

        public void ReadNodeErrorMask(int id, Action<ushort> success, Action failure)
        {
            ReadSettingInt(SettingId.IdNodeInfo, 8, (byte)(id - 1), success, failure);
        }

        /// <summary>
        /// Read parameter, one byte
        /// </summary>
        public void ReadParameterByte(SystemId sid, byte nr, Action<byte> success, Action failure)
        {
            // One-byte read; the value is reply byte 12, see ReadParameter.
            ReadParameter(sid, nr, 1, value =>
            {
                success.Execute(value[0]);
            }, failure);
        }

        public void ReadParameter2BytesAsByteArray(SystemId sid, byte nr, Action<byte[]> success, Action failure)
        {
            // The two bytes are passed on unconverted, in reply order.
            ReadParameter(sid, nr, 2, bytes =>
            {
                success.Execute(bytes);
            }, failure);
        }

        public void ReadParameter2BytesAsInt(SystemId sid, byte nr, Action<ushort> success, Action failure)
        {
            ReadParameter(sid, nr, 2, value =>
            {
                // Little-endian through ConvertToInt: {0x34, 0x12} gives 0x1234.
                success.Execute((ushort)ConvertToInt(value));
            }, failure);
        }

        public void ReadParameter3BytesAsByteArray(SystemId sid, byte nr, Action<byte[]> success, Action failure)
        {
            ReadParameter(sid, nr, 3, bytes =>
            {
                success.Execute(bytes);
            }, failure);
        }

        public void ReadParameter3BytesAsInt(SystemId sid, byte nr, Action<uint> success, Action failure)
        {
            ReadParameter(sid, nr, 3, value =>
            {
                // Three bytes little-endian; e.g. {0x40, 0x42, 0x0F} gives 1000000.
                success.Execute(ConvertToInt(value));
            }, failure);
        }

        public void WriteParameter2Bytes(SystemId sid, byte nr, ushort val, Action success, Action failure)
        {
            // Encoded low byte first; the log shows nr as a ParameterId name.
            WriteParameter(sid, nr, ConvertToByteArray(val, 2), () =>
            {
                LogHandler.Log("Written parameter {0} of {1} to {2}", (ParameterId)nr, sid, val);
                success.Execute();
            }, failure);
        }

        public void WriteParameter3Bytes(SystemId sid, byte nr, uint val, Action success, Action failure)
        {
            // Only the low 24 bits of val are sent; e.g. 0x01000001 goes out as {0x01, 0x00,
            // 0x00}.
            WriteParameter(sid, nr, ConvertToByteArray(val, 3), () =>
            {
                LogHandler.Log("Written parameter {0} of {1} to {2}", (ParameterId)nr, sid, val);
                success.Execute();
            }, failure);
        }

        /// <summary>
        /// Read Parameter
        /// </summary>
        public void ReadParameter(SystemId sid, byte nr, byte length, Action<byte[]> success, Action failure)
        {
            // Builds a 22-byte parameter read: system id at bytes 2 and 8, parameter number at 4
            // and 9, request type 7 and the wanted length at 10. The value starts at reply byte
            // 12, one later than for settings; e.g. length 3 needs a reply of at least 15 bytes. A
            // zero byte 10 in the reply has already become a Nack in ValidatePacket.
            var msg = new byte[22];
            msg[0] = 0x02;
            msg[1] = 0x14;
            msg[2] = (byte)sid;
            msg[3] = 0x12;
            msg[4] = nr;
            msg[5] = 0x00; // Reserved
            msg[6] = 0x00; // Reserved
            msg[7] = 0x07; // RequestType
            msg[8] = (byte)sid;
            msg[9] = nr;
            msg[10] = length;

            msg[21] = 0x00;

            AddPacketToSendBuffer(msg,
                                  value =>
                                  {
                                      if (value.Length >= 12 + length)
                                      {
                                          success.Execute(value.GetRange(12, length).ToArray());
                                          return;
                                      }
                                      LogHandler.Log("Could not read parameter {0} of {1}", (ParameterId)nr, sid);
                                      failure.Execute();
                                  },
                                  () =>
                                  {
                                      LogHandler.Log("Could not read parameter {0} of {1}", (ParameterId)nr, sid);
                                      failure.Execute();
                                  });
        }

        /// <summary>
        /// Write Parameter
        /// </summary>
        public void WriteParameter(SystemId sid, byte nr, byte[] data, Action success, Action failure)
        {
            // Throttles parameter writes to one per 200 ms by sleeping the calling thread; e.g. 50
            // ms after the last write it sleeps 151 ms. The stamp is taken before queueing, so the
            // spacing is between requests, not between acks.
            var msgTimeDiff = (int)DateTime.Now.Subtract(_lastParameterWritten).TotalMilliseconds;
            if (msgTimeDiff < _parameterWriteDelay)
            {
                Thread.Sleep(_parameterWriteDelay - msgTimeDiff + 1);
            }
            _lastParameterWritten = DateTime.Now;

            var packet = new byte[22];
            packet[0] = 0x02;
            packet[1] = 0x14;
            packet[2] = (byte)sid;
            packet[3] = 0x12;
            packet[4] = nr;
            packet[5] = 0x00; // Reserved
            packet[6] = 0x00; // Reserved
            // Request type 8, with the data length at byte 10 and the data from byte 11.
            packet[7] = 0x08; // RequestType
            packet[8] = (byte)sid;
            packet[9] = nr;
            packet[10] = (byte)data.Length;
            data.CopyTo(packet, 11);

            packet[21] = 0x00;

            AddPacketToSendBuffer(packet,
                                  value =>
                                  {
                                      // A non-zero byte 10 in the ack counts as accepted; the
                                      // value is then read back after 200 ms and compared byte by
                                      // byte, and any difference or failed read ends in failure.
                                      if (value[10] != 0)
                                      {
                                          Thread.Sleep(200);
                                          ReadParameter(sid, nr, (byte)data.Length, bytes =>
                                          {
                                              for (var i = 0; i < bytes.Length; i++)
                                              {
                                                  if (bytes[i] != data[i])
                                                  {
                                                      LogHandler.Log("Could not write parameter {0} of {1}", (ParameterId)nr, sid);
                                                      failure.Execute();
                                                      return;
                                                  }
                                              }
                                              success.Execute();
                                          }, failure);
                                      }
                                      else
                                      {
                                          LogHandler.Log("Could not write parameter {0} of {1}", (ParameterId)nr, sid);
                                          failure.Execute();
                                      }
                                  }, () =>
                                  {
                                      LogHandler.Log("Could not write parameter {0} of {1}", (ParameterId)nr, sid);
                                      failure.Execute();
                                  });
        }

        /// <summary>
        /// Read URIB version, two bytes
        /// </summary>
        public void ReadUribVersion(byte parameterId, Action<double> success, Action failure)
        {
            // Byte 0 is the minor part and byte 1 the major; a minor above 9 is read as
            // hundredths, otherwise as tenths. E.g. {5, 2} gives 2.5 and {12, 2} gives 2.12.
            const byte amount = 2;
            ReadParameter(SystemId.Master, parameterId, amount, bytes =>
            {
                // Bytes -->:Minor.Major
                if (bytes[0] > 9)
                {
                    success.Execute(bytes[1] + (bytes[0] / 100.0));
                }
                else
                {
                    success.Execute(bytes[1] + (bytes[0] / 10.0));
                }

            }, failure);
        }

        public void ReadSerialNumber(Action<uint> success, Action failure)
        {
            // Serial numbers are parameter 2, three bytes little-endian, of the master or of the
            // given system id.
            ReadParameter3BytesAsInt(SystemId.Master, 2, success, failure);
        }

        public void ReadSerialNumber(int sid, Action<uint> success, Action failure)
        {
            ReadParameter3BytesAsInt((SystemId)sid, 2, success, failure);
        }

        public void WriteSerialNumber(uint serial, Action actionDone)
        {
            // One action serves as both callbacks.
            WriteSerialNumber(serial, actionDone, actionDone);
        }

        public void WriteSerialNumber(uint serial, Action success, Action failure)
        {
            WriteParameter3Bytes(SystemId.Master, 2, serial, success, failure);
        }

        public void WriteSerialNumber(int sid, uint serial, Action success, Action failure)
        {
            WriteParameter3Bytes((SystemId)sid, 2, serial, success, failure);
        }

        public void WriteMasterSerialNumber(long serial, Action success, Action<bool> failure)
        {
            // The long is cast to uint and only its low 24 bits reach the device through
            // WriteParameter3Bytes; the failure callback is always given false.
            WriteSerialNumber((uint)serial, success, () => failure.Execute(false));
        }

        public void WriteNodeSerialNumber(int sid, long serial, Action success, Action failure)
        {
            WriteSerialNumber(sid, (uint)serial, success, failure);
        }

        /// <summary>
        /// The clear-system-id command (as ClearSystemId) limited to one node type at [6].
        /// </summary>
        public void ResetNodeAddress(byte nodeTypeId, Action actionDone)
        {
            // Eleven bytes, length 9, command 7 with 1 at byte 5. Both outcomes end in actionDone;
            // a failure is only logged.
            var packet = new byte[] { 0x02, 9, 0x00, 07, 0x00, 1, nodeTypeId, 0x00, 0x00, 0x00, 0x00 };
            AddPacketToSendBuffer(packet,
                                  bytes => actionDone.Execute(),
                                  () =>
                                  {
                                      LogHandler.Log("Could not reset the address of node type {0}", nodeTypeId);
                                      actionDone.Execute();
                                  });
        }

        public void WriteMasterDownloaded(bool masterDownloaded, bool nodesDownloaded, Action actionDone)
        {
            // Bit 0 marks the master and bit 1 the nodes as downloaded; e.g. both true writes 3.
            // actionDone runs on success and on failure.
            WriteSettingsDownloaded((ushort)((masterDownloaded ? 1 : 0) | (nodesDownloaded ? 2 : 0)), actionDone, actionDone);
        }

        public void ReadFirmwareRevision(Action<ushort> success, Action failure)
        {
            // Firmware revision is parameter 7, model revision 10 and UI revision 11, each two
            // bytes little-endian.
            ReadParameter2BytesAsInt(SystemId.Master, 7, success, failure);
        }

        public void ReadFirmwareRevision(int sid, Action<ushort> success, Action failure)
        {
            ReadParameter2BytesAsInt((SystemId)sid, 7, success, failure);
        }

        public void ReadModelRevision(Action<ushort> success, Action failure)
        {
            ReadParameter2BytesAsInt(SystemId.Master, 10, success, failure);
        }

        public void ReadUiRevision(Action<ushort> success, Action failure)
        {
            ReadParameter2BytesAsInt(SystemId.Master, 11, success, failure);
        }

        public void ReadNodeType(int sid, Action<byte> success, Action failure)
        {
            // Node type is the one-byte parameter 3; actuator type is the two-byte parameter 6,
            // read and written little-endian.
            ReadParameterByte((SystemId)sid, 3, success, failure);
        }

        public void ReadActuatorType(int sid, Action<ushort> success, Action failure)
        {
            ReadParameter2BytesAsInt((SystemId)sid, 6, success, failure);
        }

        public void WriteActuatorType(int sid, ushort value, Action success, Action failure)
        {
            WriteParameter2Bytes((SystemId)sid, 6, value, success, failure);
        }

        public void ReadFunctionId(int sid, Action<byte> success, Action failure)
        {
            // System id 0x10 keeps its function id in parameter 4 and all other ids in parameter
            // 19; WriteFunctionId makes the same choice.
            ReadParameterByte((SystemId)sid, sid == 0x10 ? (byte)4 : (byte)19, success, failure);
        }

        public void WriteFunctionId(int sid, byte value, Action success, Action failure)
        {
            // Goes through WriteParameter, so it is throttled and verified by read-back like the
            // other parameter writes.
            WriteParameter((SystemId)sid, sid == 0x10 ? (byte)4 : (byte)19, new byte[] { value }, () =>
            {
                LogHandler.Log("Written parameter {0} of {1} to {2}", sid == 0x10 ? (byte)4 : (byte)19, sid, value);
                success.Execute();
            }, failure);
        }

        /// <summary>
        /// Write parameter list entry
        /// </summary>
        /// <param name="functionId">Function ID</param>
        /// <param name="functionTypeId">Function type ID</param>
        /// <param name="actuatorTypeId">Actuator type ID</param>
        /// <param name="parameterId">Parameter ID</param>
        /// <param name="length">Parameter length</param>
        /// <param name="parameterValue">Parameter value</param>
        public void WriteParameterListEntry(byte functionId, byte functionTypeId, byte actuatorTypeId,
                                            byte parameterId, byte length, uint parameterValue, Action success,
                                            Action failure)
        {
            // Thirteen-byte frame, length 11 and command 27. Only the low 16 bits of
            // parameterValue are sent, low byte first; e.g. 0x00012345 goes out as 0x45, 0x23.
            var packet = new byte[13];
            packet[0] = 0x02;
            packet[1] = 11;
            packet[2] = 0x00;
            packet[3] = 27;
            packet[4] = 0x00;
            packet[5] = functionId;
            packet[6] = functionTypeId;
            packet[7] = actuatorTypeId;
            packet[8] = parameterId;
            packet[9] = length;
            packet[10] = (byte)parameterValue;
            packet[11] = (byte)(parameterValue >> 8);
            packet[12] = 0x00;

            AddPacketToSendBuffer(packet,
                                  value =>
                                  {
                                      LogHandler.Log(
                                          "Written parameter list entry with function ID {0}, function type ID {1}, actuator type ID {2}, parameter ID {3}, length {4} to {5}",
                                          functionId, functionTypeId, actuatorTypeId, parameterId, length, parameterValue);
                                      success.Execute();
                                  },
                                  () =>
                                  {
                                      LogHandler.Log(
                                          "Could not write parameter list entry with function ID {0}, function type ID {1}, actuator type ID {2}, parameter ID {3}, length {4}",
                                          functionId, functionTypeId, actuatorTypeId, parameterId, length);
                                      failure.Execute();
                                  });
        }

        public void WriteParameterListEntry(Node node, int headerLength, Action success,
                                            Action failure)
        {
            // Sends the node record as three pages in turn, each only after the previous ack. A
            // page is a 14- or 16-byte header plus eight 4-byte parameter entries; e.g. header 14
            // gives a 46-byte body, a 52-byte frame and a length byte of 50, the value
            // WriteNodeProperties uses to recognise a 14-byte header.
            if (headerLength != 14 && headerLength != 16)
            {
                LogHandler.Log("Could not write parameter list entry of node with function ID {0}, function type {1}, node type ID {2}, actuator type {3}", node.FunctionId, node.FunctionType, node.NodeTypeId, node.ActuatorType);
                failure.Execute();
                return;
            }
            var msgLength = headerLength + 32;
            var msg = new byte[msgLength];

            // Header: four one-byte ids at 0 to 3, then six 16-bit actuator settings, low byte
            // first, at 4 to 15.
            msg[0] = node.FunctionId;
            msg[1] = node.FunctionType;
            msg[2] = node.NodeTypeId;
            msg[3] = node.ActuatorType;
            msg[4] = (byte)node.Settings.ActMin;
            msg[5] = (byte)(node.Settings.ActMin >> 8);
            msg[6] = (byte)node.Settings.ActMax;
            msg[7] = (byte)(node.Settings.ActMax >> 8);
            msg[8] = (byte)node.Settings.ActDefault;
            msg[9] = (byte)(node.Settings.ActDefault >> 8);
            msg[10] = (byte)node.Settings.ActSpeedIn;
            msg[11] = (byte)(node.Settings.ActSpeedIn >> 8);
            msg[12] = (byte)node.Settings.ActSpeedOut;
            msg[13] = (byte)(node.Settings.ActSpeedOut >> 8);
            msg[14] = (byte)node.Settings.ActErrorsMask;
            msg[15] = (byte)(node.Settings.ActErrorsMask >> 8);

            var pageIndex = 0;
            // Page 0 holds parameters 0 to 7; entry i starts at headerLength plus 4i with index,
            // length and a 16-bit value, low byte first.
            for (var i = 0; i < 8; i++)
            {
                var index = headerLength + (i * 4);
                msg[index] = node.Parameters[pageIndex * 8 + i].Index;
                msg[index + 1] = node.Parameters[pageIndex * 8 + i].Length;
                msg[index + 2] = (byte)node.Parameters[pageIndex * 8 + i].Data;
                msg[index + 3] = (byte)(node.Parameters[pageIndex * 8 + i].Data >> 8);
            }

            // Frame: start byte, length, system id 0, command 26, page index at byte 4, body from
            // byte 5 and a trailing zero.
            var packet = new byte[msgLength + 6];
            packet[0] = 0x02;
            packet[1] = (byte)(msgLength + 4);
            packet[2] = 0x00;
            packet[3] = 26;
            packet[4] = (byte)pageIndex;
            msg.CopyTo(packet, 5);
            packet[msgLength + 5] = 0x00;
            AddPacketToSendBuffer(packet,
                                  value1 =>
                                  {
                                      // pageIndex is shared by the nested callbacks, so each later
                                      // page refills the entries of msg from parameter pageIndex
                                      // times 8 onwards, keeps the header bytes set for page 0 and
                                      // goes out in a freshly built frame.
                                      pageIndex++;
                                      for (var i = 0; i < node.Parameters.Count() / 4; i++)
                                      {
                                          var index = headerLength + (i * 4);
                                          msg[index] = node.Parameters[pageIndex * 8 + i].Index;
                                          msg[index + 1] = node.Parameters[pageIndex * 8 + i].Length;
                                          msg[index + 2] = (byte)node.Parameters[pageIndex * 8 + i].Data;
                                          msg[index + 3] = (byte)(node.Parameters[pageIndex * 8 + i].Data >> 8);
                                      }

                                      packet = new byte[msgLength + 6];
                                      packet[0] = 0x02;
                                      packet[1] = (byte)(msgLength + 4);
                                      packet[2] = 0x00;
                                      packet[3] = 26;
                                      packet[4] = (byte)pageIndex;
                                      msg.CopyTo(packet, 5);
                                      packet[msgLength + 5] = 0x00;
                                      AddPacketToSendBuffer(packet,
                                                            value2 =>
                                                            {
                                                                pageIndex++;
                                                                for (var i = 0; i < node.Parameters.Count() / 4; i++)
                                                                {
                                                                    var index = headerLength + (i * 4);
                                                                    msg[index] = node.Parameters[pageIndex * 8 + i].Index;
                                                                    msg[index + 1] = node.Parameters[pageIndex * 8 + i].Length;
                                                                    msg[index + 2] = (byte)node.Parameters[pageIndex * 8 + i].Data;
                                                                    msg[index + 3] = (byte)(node.Parameters[pageIndex * 8 + i].Data >> 8);
                                                                }

                                                                packet = new byte[msgLength + 6];
                                                                packet[0] = 0x02;
                                                                packet[1] = (byte)(msgLength + 4);
                                                                packet[2] = 0x00;
                                                                packet[3] = 26;
                                                                packet[4] = (byte)pageIndex;
                                                                msg.CopyTo(packet, 5);
                                                                packet[msgLength + 5] = 0x00;
                                                                AddPacketToSendBuffer(packet,
                                                                                      value3 =>
                                                                                      {
                                                                                          LogHandler.Log("Written parameter list entry: {0}", node);
                                                                                          success.Execute();
                                                                                      },
                                                                                      () =>
                                                                                      {
                                                                                          LogHandler.Log("Could not write parameter list entry of node with function ID {0}, function type {1}, node type ID {2}, actuator type {3}", node.FunctionId, node.FunctionType, node.NodeTypeId, node.ActuatorType);
                                                                                          failure.Execute();
                                                                                      });
                                                            },
                                                            () =>
                                                            {
                                                                LogHandler.Log("Could not write parameter list entry of node with function ID {0}, function type {1}, node type ID {2}, actuator type {3}", node.FunctionId, node.FunctionType, node.NodeTypeId, node.ActuatorType);
                                                                failure.Execute();
                                                            });
                                  },
                                  () =>
                                  {
                                      LogHandler.Log("Could not write parameter list entry of node with function ID {0}, function type {1}, node type ID {2}, actuator type {3}", node.FunctionId, node.FunctionType, node.NodeTypeId, node.ActuatorType);
                                      failure.Execute();
                                  });
        }

        /// <summary>
        /// Read parameter list entry
        /// </summary>
        public void ReadParameterListEntry(byte functionId, byte functionTypeId, byte actuatorTypeId, Action<Node> success, Action failure)
        {
            // Reads four pages, index 0 to 3, in turn into one Node shared by the callbacks and
            // delivers it after the last. A 6-byte reply with command 31 at byte 3 is treated as a
            // refusal and ends in failure, as does any failed request.
            var node = new Node();

            // Nine bytes: length 7, command 31, page index at byte 4, then the three ids.
            var packet = new byte[9];
            packet[0] = 0x02;
            packet[1] = 7;
            packet[2] = 0x00;
            packet[3] = 31;
            packet[4] = 0x00; // Page index (page 1)
            packet[5] = functionId;
            packet[6] = functionTypeId;
            packet[7] = actuatorTypeId;
            packet[8] = 0;

            AddPacketToSendBuffer(packet,
                                  valuePage1 =>
                                  {
                                      if (valuePage1.Count() == 6 && valuePage1[3] == 31)
                                      {
                                          LogHandler.Log("Could not read parameter list entry with function ID {0}, function type ID {1}, actuator type ID {2}", functionId, functionTypeId, actuatorTypeId);
                                          failure.Execute();
                                          return;
                                      }

                                      WriteNodeProperties(node, 0, valuePage1);

                                      // Read second page

                                      packet = new byte[9];
                                      packet[0] = 0x02;
                                      packet[1] = 7;
                                      packet[2] = 0x00;
                                      packet[3] = 31;
                                      packet[4] = 0x01; // Page index (page 2)
                                      packet[5] = functionId;
                                      packet[6] = functionTypeId;
                                      packet[7] = actuatorTypeId;
                                      packet[8] = 0;

                                      AddPacketToSendBuffer(packet,
                                                            valuePage2 =>
                                                            {
                                                                if (valuePage2.Count() == 6 && valuePage2[3] == 31)
                                                                {
                                                                    LogHandler.Log("Could not read parameter list entry with function ID {0}, function type ID {1}, actuator type ID {2}", functionId, functionTypeId, actuatorTypeId);
                                                                    failure.Execute();
                                                                    return;
                                                                }

                                                                WriteNodeProperties(node, 1, valuePage2);

                                                                // Read third page
                                                                packet = new byte[9];
                                                                packet[0] = 0x02;
                                                                packet[1] = 7;
                                                                packet[2] = 0x00;
                                                                packet[3] = 31;
                                                                packet[4] = 0x02; // Page index (page 3)
                                                                packet[5] = functionId;
                                                                packet[6] = functionTypeId;
                                                                packet[7] = actuatorTypeId;
                                                                packet[8] = 0;
                                                                AddPacketToSendBuffer(packet,
                                                                                      valuePage3 =>
                                                                                      {
                                                                                          if (valuePage3.Count() == 6 && valuePage3[3] == 31)
                                                                                          {
                                                                                              LogHandler.Log("Could not read parameter list entry with function ID {0}, function type ID {1}, actuator type ID {2}", functionId, functionTypeId, actuatorTypeId);
                                                                                              failure.Execute();
                                                                                              return;
                                                                                          }

                                                                                          WriteNodeProperties(node, 2, valuePage3);

                                                                                          // Read fourth page
                                                                                          packet = new byte[9];
                                                                                          packet[0] = 0x02;
                                                                                          packet[1] = 7;
                                                                                          packet[2] = 0x00;
                                                                                          packet[3] = 31;
                                                                                          packet[4] = 0x03; // Page index (page 4)
                                                                                          packet[5] = functionId;
                                                                                          packet[6] = functionTypeId;
                                                                                          packet[7] = actuatorTypeId;
                                                                                          packet[8] = 0;
                                                                                          AddPacketToSendBuffer(packet,
                                                                                                                valuePage4 =>
                                                                                                                {
                                                                                                                    if (valuePage4.Count() == 6 && valuePage4[3] == 31)
                                                                                                                    {
                                                                                                                        LogHandler.Log("Could not read parameter list entry with function ID {0}, function type ID {1}, actuator type ID {2}", functionId, functionTypeId, actuatorTypeId);
                                                                                                                        failure.Execute();
                                                                                                                        return;
                                                                                                                    }
                                                                                                                    WriteNodeProperties(node, 3, valuePage4);

                                                                                                                    success.Execute(node);
                                                                                                                }, () =>
                                                                                                                {
                                                                                                                    LogHandler.Log("Could not read parameter list entry with function ID {0}, function type ID {1}, actuator type ID {2}", functionId, functionTypeId, actuatorTypeId);
                                                                                                                    failure.Execute();
                                                                                                                });
                                                                                      }, () =>
                                                                                      {
                                                                                          LogHandler.Log("Could not read parameter list entry with function ID {0}, function type ID {1}, actuator type ID {2}", functionId, functionTypeId, actuatorTypeId);
                                                                                          failure.Execute();
                                                                                      });
                                                            }, () =>
                                                            {
                                                                LogHandler.Log("Could not read parameter list entry with function ID {0}, function type ID {1}, actuator type ID {2}", functionId, functionTypeId, actuatorTypeId);
                                                                failure.Execute();
                                                            });

                                  }, () =>
                                  {
                                      LogHandler.Log("Could not read parameter list entry with function ID {0}, function type ID {1}, actuator type ID {2}", functionId, functionTypeId, actuatorTypeId);
                                      failure.Execute();
                                  });
        }

        /// <summary>
        /// Decodes one page reply. The body starts at byte 5, so the header fields sit at 5 to 20
        /// and are overwritten with each page. A length byte of 50 means a 14-byte header, anything
        /// else 16; entry i then starts at 5 plus header plus 4i and fills parameter page times 8
        /// plus i. E.g. header 14, page 1, i 2 fills parameter 10 from bytes 27 to 30.
        /// </summary>
        private void WriteNodeProperties(Node node, byte page, byte[] value)
        {
            node.FunctionId = value[5];
            node.FunctionType = value[6];
            node.NodeTypeId = value[7];
            node.ActuatorType = value[8];
            node.Settings.ActMin = value[9] + (value[10] << 8);
            node.Settings.ActMax = value[11] + (value[12] << 8);
            node.Settings.ActDefault = value[13] + (value[14] << 8);
            node.Settings.ActSpeedIn = value[15] + (value[16] << 8);
            node.Settings.ActSpeedOut = value[17] + (value[18] << 8);
            node.Settings.ActErrorsMask = value[19] + (value[20] << 8);

            node.HeaderSize = (byte)((value[1] == 50) ? 14 : 16);
            for (var i = 0; i < 8; i++)
            {
                node.Parameters[i + (page * 8)].Index = value[5 + node.HeaderSize + (i * 4)];
                node.Parameters[i + (page * 8)].Length = value[5 + node.HeaderSize + (i * 4) + 1];
                node.Parameters[i + (page * 8)].Data = value[5 + node.HeaderSize + (i * 4) + 2] +
                                                       (value[5 + node.HeaderSize + (i * 4) + 3] << 8);
            }
        }

        public void ClearParameterList(Action action)
        {
            // One action serves as both callbacks.
            ClearParameterList(action, action);
        }

        public void ClearParameterList(Action success, Action failure)
        {
            // Six-byte frame, command 30, with no payload; any ack counts as success.
            var packet = new byte[6];
            packet[0] = 0x02;
            packet[1] = 4;
            packet[2] = 0x00;
            packet[3] = 30;
            packet[4] = 0x00;
            packet[5] = 0x00;

            AddPacketToSendBuffer(packet,
                                  value =>
                                  {
                                      LogHandler.Log("Cleared parameter list");
                                      success.Execute();
                                  },
                                  () =>
                                  {
                                      LogHandler.Log("Could not clear parameter list");
                                      failure.Execute();
                                  });
        }

        public void ResetMaster(Action<byte[]> success, Action failure)
        {
            // Command 32; the reply frame goes to success unchanged. The abstract ResetMaster
            // overloads are separate and come from subclasses.
            var packet = new byte[6];
            packet[0] = 0x02;
            packet[1] = 4;
            packet[2] = 0x00;
            packet[3] = 32;
            packet[4] = 0x00;
            packet[5] = 0x00;
            AddPacketToSendBuffer(packet,
                                  success,
                                  () =>
                                  {
                                      LogHandler.Log("Could not reset master");
                                      failure.Execute();
                                  });
        }

        public void ClearSystemId(Action<byte[]> success, Action failure)
        {
            // Eleven-byte frame, length 9, command 7 with 1 at byte 5 and zeros after it;
            // ResetNodeAddress sends the same with a node type at byte 6.
            var packet = new byte[11];
            packet[0] = 0x02;
            packet[1] = 9;
            packet[2] = 0x00;
            packet[3] = 07;
            packet[4] = 0x00;
            packet[5] = 1;
            packet[6] = 0x00;
            packet[7] = 0x00;
            packet[8] = 0x00;
            packet[9] = 0x00;
            packet[10] = 0x00;

            AddPacketToSendBuffer(packet,
                                  success,
                                  () =>
                                  {
                                      LogHandler.Log("Could not clear system ID");
                                      failure.Execute();
                                  });
        }

        public void WriteConfigurationMode(bool active, Action action)
        {
            // Adapts the bool callback to the single action, which also serves as failure.
            WriteConfigurationMode(active, modeChanged => action.Execute(), action);
        }

        /// <summary>
        /// Write configuration mode
        /// </summary>
        public void WriteConfigurationMode(bool active, Action<bool> success, Action failure)
        {
            // Command 3 with 1 to enter and 0 to leave at byte 5; success always receives true,
            // and the reply content is not examined.
            var packet = new byte[7];
            packet[0] = 0x02;
            packet[1] = 5;
            packet[2] = 0x00;
            packet[3] = 3;
            packet[4] = 0;
            packet[5] = (byte)(active ? 1 : 0);
            packet[6] = 0x00;

            AddPacketToSendBuffer(packet,
                                  bytes =>
                                  {
                                      success.Execute(true);
                                  },
                                  () =>
                                  {
                                      LogHandler.Log(active ? "Could not enter configuration mode" : "Could not leave configuration mode");
                                      failure.Execute();
                                  });
        }

        /// <summary>
        /// Write icon setting
        /// </summary>
        public void WriteJsmIcon(byte axis, byte iconType, int icon, Action success, Action failure)
        {
            // Command 33 with axis and icon type, then the 32-bit icon low byte first at 7 to 10;
            // e.g. 0x00010203 goes out as 03 02 01 00.
            var packet = new byte[12];
            packet[0] = 0x02;
            packet[1] = 10;
            packet[2] = 0x00;
            packet[3] = 33;
            packet[4] = 0x00;
            packet[5] = axis;
            packet[6] = iconType;
            packet[7] = (byte)icon;
            packet[8] = (byte)(icon >> 8);
            packet[9] = (byte)(icon >> 16);
            packet[10] = (byte)(icon >> 24);
            packet[11] = 0x00;

            AddPacketToSendBuffer(packet,
                                  value => { success.Execute(); },
                                  () =>
                                  {
                                      LogHandler.Log("Could not write JSM icon with axis {0}, icon type {1}, icon {2}", axis, iconType, icon);
                                      failure.Execute();
                                  });
        }

        /// <summary>
        /// Update UI checksum
        /// </summary>
        public void UpdateUiChecksum(Action success, Action failure)
        {
            // Command 34 with no payload; any ack counts as success.
            var packet = new byte[6];
            packet[0] = 0x02;
            packet[1] = 4;
            packet[2] = 0x00;
            packet[3] = 34;
            packet[4] = 0x00;
            packet[5] = 0x00;

            AddPacketToSendBuffer(packet,
                                  value => { success.Execute(); },
                                  () =>
                                  {
                                      LogHandler.Log("Could not update UI checksum");
                                      failure.Execute();
                                  });
        }

        public void ReadBootloader(Action<byte[]> success, Action failure)
        {
            // Sends a fixed request and then collects 8192 bytes of raw input. The raw log is
            // cleared first and KeepReceiving set, so the receive loop keeps reading after the ack
            // and never trims the log; every exit path clears KeepReceiving again.
            var packet = new byte[]
                         {
                             0x02, 0x14, 0x10, 0x0d, 0x00, 0x40, 0x00, 0x40, 0x00, 0x40,
                             0x00, 0x40, 0x00, 0x40, 0x00, 0x5f, 0xff, 0x00, 0x00, 0x00,
                             0x00, 0x00
                         };

            lock (_allReceivedBytes)
            {
                _allReceivedBytes.Clear();
            }

            KeepReceiving = true;
            AddPacketToSendBuffer(packet,
                                  bytes =>
                                  {
                                      // The ack must be exactly a 6-byte frame; the data follows
                                      // it in the raw log.
                                      if (bytes.Length != 6)
                                      {
                                          KeepReceiving = false;
                                          LogHandler.Log("Could not read bootloader");
                                          failure.Execute();
                                          return;
                                      }

                                      // On its own foreground thread it polls up to 10000 times
                                      // with 1 ms sleeps until the log holds the 6-byte ack, 2
                                      // more bytes and 8192 data bytes, 8200 in all, then hands
                                      // back bytes 8 to 8199.
                                      ThreadStart action = () =>
                                                           {
                                                               var i = 0;
                                                               for (; ((i < 10000) &&
                                                                       (_allReceivedBytes.Count < (bytes.Length + 2 + 8192)));
                                                                    i++)
                                                               {
                                                                   Thread.Sleep(1);
                                                               }
                                                               if (_allReceivedBytes.Count < (bytes.Length + 2 + 8192))
                                                               {
                                                                   KeepReceiving = false;
                                                                   LogHandler.Log("Could not read bootloader");
                                                                   failure.Execute();
                                                                   return;
                                                               }

                                                               var value = _allReceivedBytes.GetRange(bytes.Length + 2, 8192).ToArray();
                                                               KeepReceiving = false;

                                                               success.Execute(value);
                                                           };
                                      new Thread(action) { Name = "ReadBootloader" }.Start();
                                  },
                                  () =>
                                  {
                                      KeepReceiving = false;
                                      LogHandler.Log("Could not read bootloader");
                                      failure.Execute();
                                  });
        }

        /// <summary>
        /// Drive node
        /// </summary>
        public void DriveNode(SystemId sid, int nr, int data, Action success, Action failure)
        {
            // Command 29 to the given system id: nr at byte 4 and the low 16 bits of data, low
            // byte first, at 5 and 6.
            var packet = new byte[8];
            packet[0] = 0x02;
            packet[1] = 6;
            packet[2] = (byte)sid;
            packet[3] = 29;
            packet[4] = (byte)nr;
            packet[5] = (byte)data;
            packet[6] = (byte)(data >> 8);
            packet[7] = 0x00;

            AddPacketToSendBuffer(packet,
                                  value => { success.Execute(); },
                                  () =>
                                  {
                                      LogHandler.Log("Could not drive node with id {0}, nr {1}, data {2}", sid, nr, data);
                                      failure.Execute();
                                  });
        }


        /// <summary>
        /// Write calibrate type
        /// </summary>
        public void WriteCalibrateType(SystemId sid, byte type, Action success, Action failure)
        {
            // Six-byte frame, command 9 to the system id with the type at byte 4.
            var packet = new byte[6];
            packet[0] = 0x02;
            packet[1] = 4;
            packet[2] = (byte)sid;
            packet[3] = 09;
            packet[4] = type;
            packet[5] = 0x00;

            AddPacketToSendBuffer(packet,
                                  value =>
                                  {
                                      LogHandler.Log("Written calibration type of {0} to type {1}", sid, type);
                                      success.Execute();
                                  },
                                  () =>
                                  {
                                      LogHandler.Log("Could not write calibration type of {0}, type {1}", sid, type);
                                      failure.Execute();
                                  });
        }

        /// <summary>
        /// Read position
        /// </summary>
        public void ReadPosition(SystemId sid, Action<short, short> success, Action failure)
        {
            // Command 28 to the system id with no payload.
            var packet = new byte[6];
            packet[0] = 0x02;
            packet[1] = 4;
            packet[2] = (byte)sid;
            packet[3] = 28;
            packet[4] = 0x00;
            packet[5] = 0x00;

            AddPacketToSendBuffer(packet,
                                  value =>
                                  {
                                      // Two 16-bit values, low byte first, at reply bytes 5-6 and
                                      // 7-8, cast to short so values above 32767 turn negative;
                                      // e.g. 0x10 and 0x01 give 272.
                                      success.Execute((short)((value[6]) * 256 + (value[5])), (short)((value[8]) * 256 + (value[7])));
                                  },
                                  () =>
                                  {
                                      LogHandler.Log("Could not read position of id {0}", sid);
                                      failure.Execute();
                                  });
        }

        public void ReadPositionAndErrorsFromActuators(Action<Dictionary<short, KeyValuePair<short, short>>> success, Action failure)
        {
            // Command 12 with no system id; the reply holds one 4-byte record per function from
            // byte 14: a 16-bit error word, then a 16-bit position, both high byte first.
            var packet = new byte[6];
            packet[0] = 0x02;
            packet[1] = 4;
            packet[2] = 0x00; // Empty SID
            packet[3] = 12;
            packet[4] = 0x00;
            packet[5] = 0x00;

            AddPacketToSendBuffer(packet,
                                  bytes =>
                                  {
                                      var d = new Dictionary<short, KeyValuePair<short, short>>();

                                      // Functions 1 to 13, each only while its last byte, 17 plus
                                      // 4 times (f minus 1), lies inside the reply; e.g. a 30-byte
                                      // reply yields functions 1 to 4.
                                      for (short function = 1; ((function < 14) && ((17 + ((function - 1) * 4)) < bytes.Length)); function++)
                                      {
                                          var start = 14 + ((function - 1) * 4);
                                          var error = (short)((bytes[start] << 8) + bytes[start + 1]);

                                          var enumError = ResponseErrors.NoError;
                                          // Each ResponseErrors flag other than Undefined and
                                          // NoError whose bits are all set is added and cleared
                                          // from the word; bits left over afterwards mark
                                          // Undefined.
                                          foreach (ResponseErrors e in Enum.GetValues(typeof(ResponseErrors)))
                                          {
                                              switch (e)
                                              {
                                                  case ResponseErrors.Undefined:
                                                  case ResponseErrors.NoError:
                                                      continue;

                                                  default:
                                                      if ((error & (short)e) == (short)e)
                                                      {
                                                          enumError |= e;
                                                          error ^= (short)e;
                                                      }
                                                      break;
                                              }
                                          }
                                          if (error != 0)
                                              enumError |= ResponseErrors.Undefined;

                                          // Keyed by function number; the value pairs the position
                                          // with the decoded error flags cast to short.
                                          d.Add(function,
                                                new KeyValuePair<short, short>((short)((bytes[start + 2] << 8) + bytes[start + 3]),
                                                                               (short)enumError));
                                      }
                                      success.Execute(d);
                                  },
                                  () =>
                                  {
                                      LogHandler.Log("Could not positions and errors");
                                      failure.Execute();
                                  });
        }

        /// <summary>
        /// Program master
        /// </summary>
        public void ProgramMaster(string file, Action success, Action failure)
        {
            // Parses the file as a master hex file, where a parse error fails without a log line,
            // announces the total step count of lines plus 4 and starts the erase, which chains
            // into programming and reset. E.g. 100 lines give 104: steps 1 to 3 cover erase and
            // handshake, 4 to 103 the lines, 104 the reset.
            if (!file.FileExists())
            {
                LogHandler.Log("Could not find {0}", file);
                failure.Execute();
                return;
            }

            HexFile hexFile;
            try
            {
                hexFile = new Ics3MasterHexFile(file);
            }
            catch (HexFileException)
            {
                failure.Execute();
                return;
            }

            // The first progress call carries the total in its second argument; the later calls
            // carry the current step in the first argument and 0 in the second.
            ProgramProgressEvent.Fire(0, hexFile.Lines.Count + 4);
            EraseMaster(hexFile.Lines, success, failure);
        }

        /// <summary>
        /// Programs the master as ProgramMaster does, from a hex file taken as it is: a master in
        /// need of rescue has not been verified. Only an ARM master takes code below 0xC00000.
        /// </summary>
        public void RescueMaster(string file, bool tiArm, Action success, Action failure)
        {
            HexFile hexFile;
            try
            {
                // Any exception while reading the file fails with its message logged.
                hexFile = new HexFile(file);
            }
            catch (Exception e)
            {
                LogHandler.Log("Could not read {0}: {1}", file, e.Message);
                failure.Execute();
                return;
            }
            // Unless tiArm is set, the start of the file's chunk bounds must be at or above
            // 0xC00000.
            if (!tiArm && hexFile.ChunkList.Bounds.Address < 0xC00000)
            {
                LogHandler.Log("{0} starts before address 0x00C00000", file);
                failure.Execute();
                return;
            }

            ProgramProgressEvent.Fire(0, hexFile.Lines.Count + 4);
            EraseMaster(hexFile.Lines, success, failure);
        }

        /// <summary>
        /// Builds a one-byte mask of the flash ranges the file touches and sends it as an erase
        /// request; on ack it pauses receiving and moves on to ProgramMaster, whose failure path
        /// discards input and resumes receiving.
        /// </summary>
        private void EraseMaster(List<HexFileLine> lines, Action success, Action failure)
        {
            DiscardInBuffer();
            _allReceivedBytes.Clear();

            // Data record addresses are offset by the address of the latest ExtendedLinearAddress
            // record.
            var extLinearAddress = (long)0;
            byte result = 0;
            foreach (var line in lines)
            {
                switch (line.RecordType)
                {
                    case RecordTypes.ExtendedLinearAddress:
                        extLinearAddress = line.Address;
                        break;

                    case RecordTypes.Data:
                        {
                            var start = extLinearAddress + line.Address;
                            var end = extLinearAddress + line.AddressEnd - 1;
                            // Each bit stands for one range: bit 0 0xC00000-0xC01FFF, bits 1 to 3
                            // three 8 KiB ranges up to 0xC07FFF, bit 4 0xC08000-0xC0FFFF, bits 5
                            // to 7 three 64 KiB ranges up to 0xC3FFFF. Only a line's first and
                            // last address are tested; e.g. a line from 0xC02010 to 0xC0201F sets
                            // bit 1, giving 0x02.
                            if ((0xC00000 <= start && start <= 0xC01FFF) ||
                                (0xC00000 <= end && end <= 0xC01FFF))
                            {
                                result |= 0x01;
                            }

                            if ((0xC02000 <= start && start < 0xC04000) ||
                                (0xC02000 <= end && end < 0xC04000))
                            {
                                result |= 0x02;
                            }

                            if ((0xC04000 <= start && start < 0xC06000) ||
                                (0xC04000 <= end && end < 0xC06000))
                            {
                                result |= 0x04;
                            }

                            if ((0xC06000 <= start && start < 0xC08000) ||
                                (0xC06000 <= end && end < 0xC08000))
                            {
                                result |= 0x08;
                            }

                            if ((0xC08000 <= start && start < 0xC10000) ||
                                (0xC08000 <= end && end < 0xC10000))
                            {
                                result |= 0x10;
                            }

                            if ((0xC10000 <= start && start < 0xC20000) ||
                                (0xC10000 <= end && end < 0xC20000))
                            {
                                result |= 0x20;
                            }

                            if ((0xC20000 <= start && start < 0xC30000) ||
                                (0xC20000 <= end && end < 0xC30000))
                            {
                                result |= 0x40;
                            }

                            if ((0xC30000 <= start && start < 0xC40000) ||
                                (0xC30000 <= end && end < 0xC40000))
                            {
                                result |= 0x80;
                            }
                        }
                        break;
                }
            }

            ProgramProgressEvent.Fire(1, 0);
            // Seven-byte frame to system id 2 with command 0x0A and the mask at byte 5.
            var packet = new byte[]
                         {
                             0x02, 0x05, 0x02, 0x0A, 0x00, result, 0x00
                         };
            AddPacketToSendBuffer(packet,
                                  bytes =>
                                  {
                                      ProgramProgressEvent.Fire(2, 0);
                                      // Receiving is paused here so the frame loop does not
                                      // consume the bytes that ProgramMaster reads from the port
                                      // directly.
                                      ContinueReceiving = false;
                                      Thread.Sleep(AllReceivedBytesMaxCount);
                                      ProgramMaster(lines, success, () =>
                                                                    {
                                                                        DiscardInBuffer();
                                                                        ContinueReceiving = true;
                                                                        LogHandler.Log("Could not program master");
                                                                        failure.Execute();
                                                                    });
                                  },
                                  () =>
                                  {
                                      LogHandler.Log("Could not erase master");
                                      failure.Execute();
                                  });
        }

        /// <summary>
        /// Waits for the text +P after the erase, sends every line with up to four tries each, then
        /// resumes receiving and resets the master with waitForRunning set.
        /// </summary>
        private void ProgramMaster(List<HexFileLine> lines, Action success, Action failure)
        {
            int timeout;
            List<byte> last;
            lock (_allReceivedBytes)
            {
                // The last three bytes at most that the receive loop already logged seed the text,
                // so a +P logged before the pause is still found; further bytes are read one at a
                // time for up to 1000 polls of 1 ms.
                var amount = Math.Min(_allReceivedBytes.Count, 3);
                last = _allReceivedBytes.GetRange(_allReceivedBytes.Count - amount, amount);
            }
            var firstLine = last.Aggregate("", (string current, byte b) => (current + (char)b));

            timeout = 0;
            while (timeout++ < 1000 && !firstLine.EndsWith("+P"))
            {
                if (BytesToRead() > 0)
                    firstLine += (char)(ReceiveBytes(1)[0]);
                Thread.Sleep(1);
            }
            if (!firstLine.EndsWith("+P"))
            {
                LogHandler.Log("Incorrect response ({0}) after sectors being erased", firstLine);
                failure.Execute();
                return;
            }

            ProgramProgressEvent.Fire(3, 0);
            DiscardInBuffer();
            _allReceivedBytes.Clear();
            for (var i = 0; i < lines.Count; i++)
            {
                var count = 0;
                // A false result is retried: after the failing first try three more follow, and
                // the fourth failure stops programming.
                while (!SendMasterFileLine(lines[i]))
                {
                    // Incorrect or no response
                    if (count++ < 3)
                        continue;

                    LogHandler.Log("Incorrect or no response");
                    failure.Execute();
                    return;
                }

                // Line i reports step i plus 4, after the three erase and handshake steps.
                ProgramProgressEvent.Fire(i + 1 + 3, 0);
            }
            DiscardInBuffer();
            ContinueReceiving = true;

            ResetMaster(true, () =>
                                                  {
                                                      ProgramProgressEvent.Fire(lines.Count + 4, 0);
                                                      success.Execute();
                                                  },
                        () =>
                        {
                            LogHandler.Log("Could not reset master");
                            failure.Execute();
                        });
        }

        /// <summary>
        /// Sends one line as upper-case text and judges the first reply byte: 0x01 and 0x02
        /// succeed, 0x04 is followed by two bytes logged as a checksum and fails, anything else
        /// fails. Input is discarded first so a stale byte is not taken for the reply, and up to
        /// 500 polls of 1 ms wait for it.
        /// </summary>
        private bool SendMasterFileLine(HexFileLine line)
        {
            DiscardInBuffer();
            SendBytes(line.ArrayUpperCase.ToArray());

            if (BytesToRead() < 1)
            {
                var count = 0;
                while (BytesToRead() < 1 && count++ < 500)
                {
                    Thread.Sleep(1);
                }
                if (BytesToRead() < 1)
                    return false;
            }

            // Takes whatever has arrived and looks only at byte 0; any further bytes in this read
            // are not examined.
            var response = ReceiveBytes();
            switch (response[0])
            {
                case 0x65:
                    // Invalid HEX file
                    return false;

                case 0x04:
                    int count;
                    if (BytesToRead() < 2)
                    {
                        count = 0;
                        while (BytesToRead() < 2 && count++ < 1000)
                        {
                            Thread.Sleep(1);
                        }
                        if (BytesToRead() < 2)
                            return false;
                    }
                    var checksum = ReceiveBytes(2);
                    LogHandler.Log("Invalid checksum 0x{0:X2} 0x{1:X2}", checksum[0], checksum[1]);
                    return false;

                case 0x01:
                    // HEX file not completely written
                case 0x02:
                    // HEX file written successfully
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Program ICS node
        /// </summary>
        public void ProgramNode(string file, SystemId sid, uint nodeTypeId, Action success, Action failure)
        {
            // Checks and parses the file, and for node types other than 8, 9 and 12 requires the
            // first line to carry 64 data bytes. It then sends command 5 with 1 at byte 5 to the
            // system id; on ack it pauses receiving, switches the port to the node speed and does
            // the rest directly, switching back and resuming receiving on both outcomes.
            if (!file.FileExists())
            {
                LogHandler.Log("Could not find {0}", file);
                failure.Execute();
                return;
            }

            HexFile hexFile;
            try
            {
                hexFile = new HexFile(file);
            }
            catch (HexFileException)
            {
                failure.Execute();
                return;
            }

            if (!(nodeTypeId == 8 || nodeTypeId == 9 || nodeTypeId == 12))
            {
                if (hexFile.Lines[0].DataLength != 64)
                {
                    LogHandler.Log("Invalid data length in hex file {0}", file);
                    failure.Execute();
                    return;
                }
            }

            var packet = new byte[7];
            packet[0] = 0x02;
            packet[1] = 5;
            packet[2] = (byte)sid;
            packet[3] = 5;
            packet[4] = 0x00;
            packet[5] = 0x01;
            packet[6] = 0x00;

            AddPacketToSendBuffer(packet,
                                  value1 =>
                                  {
                                      ContinueReceiving = false;
                                      DiscardInBuffer();
                                      SetBaudrate(BaudrateNode);

                                      int i;
                                      var count = 0;
                                      var bytes = new byte[] { 0x55 };
                                      // Sends 0x55 up to 20 times, 50 ms apart, until a 0x55 comes
                                      // back; ConnectedToNode then decides whether programming
                                      // goes on.
                                      for (i = 0; ((i != 0x55) && (count < 20)); count++)
                                      {
                                          SendBytes(bytes);
                                          Thread.Sleep(AllReceivedBytesRemoveCount);
                                          if (BytesToRead() > 0)
                                              i = ReceiveBytes(1)[0];
                                      }
                                      if (ConnectedToNode())
                                      {
                                          // Types 8, 9 and 12 get every line, upper-case text only
                                          // for type 8; other types get the lower-case text of the
                                          // lines whose Address is at least 0x0080 and whose
                                          // AddressEnd is below 0x7680.
                                          var programSuccess = (nodeTypeId == 0x08 || nodeTypeId == 0x09 || nodeTypeId == 0x0c)
                                                                   ? ProgramNode(hexFile.Lines, (nodeTypeId == 0x08))
                                                                   : ProgramNode(
                                                                       hexFile.Lines.Where(
                                                                           l =>
                                                                           (l.Address >= 0x0080 &&
                                                                            l.AddressEnd < 0x7680)).ToList(), false);

                                          // The one-byte array is reused to send 0x02, and a 50 ms
                                          // pause follows before the port goes back to the master
                                          // speed.
                                          bytes[0] = 0x02;
                                          SendBytes(bytes);
                                          Thread.Sleep(AllReceivedBytesRemoveCount);
                                          SetBaudrate(BaudrateMaster);

                                          DiscardInBuffer();
                                          ContinueReceiving = true;

                                          (programSuccess ? success : failure).Execute();
                                      }
                                      else
                                      {
                                          SetBaudrate(BaudrateMaster);

                                          DiscardInBuffer();
                                          ContinueReceiving = true;

                                          LogHandler.Log("Could not connect to node");
                                          failure.Execute();
                                      }
                                  },
                                  () =>
                                  {
                                      // Only input and receiving are restored here, since the
                                      // speed has not been changed on this path.
                                      DiscardInBuffer();
                                      ContinueReceiving = true;

                                      LogHandler.Log("Could not program node");
                                      failure.Execute();
                                  });
        }

        /// <summary>
        /// Two-step handshake: collect incoming chars until the text ends with NNECT, then discard
        /// input, send a fixed three-byte reply and wait for text ending with OK!. The timeouts
        /// count only polls that find no input, 3000 and 500 of 10 ms, about 30 s and 5 s, so a
        /// steady stream of other bytes never times out.
        /// </summary>
        private bool ConnectedToNode()
        {
            var sb = new StringBuilder();
            int timeout = 0;
            while (!sb.ToString().EndsWith("NNECT"))
            {
                if (BytesToRead() == 0)
                {
                    if (++timeout > 30 * 100)
                        return false;
                    Thread.Sleep(10);
                }
                else
                {
                    sb.Append((char)ReceiveBytes(1)[0]);
                }
            }

            DiscardInBuffer();
            SendBytes(new byte[] { 0x4f, 0x4b, 0x21 });

            sb.Length = 0;
            timeout = 0;
            while (!sb.ToString().EndsWith("OK!"))
            {
                if (BytesToRead() == 0)
                {
                    if (++timeout > 5 * 100)
                        return false;
                    Thread.Sleep(10);
                }
                else
                {
                    sb.Append((char)ReceiveBytes(1)[0]);
                }
            }
            return true;
        }

        /// <summary>
        /// Sends each line with up to three tries, reporting progress after each line; the first
        /// line that fails three times ends it with false. After the last line two fixed bytes are
        /// sent and no reply is awaited.
        /// </summary>
        private bool ProgramNode(List<HexFileLine> lines, bool upperCase)
        {
            ProgramProgressEvent.Fire(0, lines.Count);
            for (var i = 0; i < lines.Count; i++)
            {
                if (!SendNodeFileLine(lines[i], upperCase))
                {
                    // count 1 and 2 are the second and third tries; a third failure returns false.
                    for (var count = 1; count <= 2; count++)
                    {
                        if (SendNodeFileLine(lines[i], upperCase))
                            break;

                        if (count == 2)
                        {
                            LogHandler.Log("Could not send node file line {0}", i);
                            return false;
                        }
                    }
                }

                ProgramProgressEvent.Fire(i + 1, 0);
            }

            SendBytes(
                new byte[]
                {
                    0x53, 0x53
                });
            return true;
        }

        /// <summary>
        /// Sends the line text with its first byte replaced and one byte appended, then waits up to
        /// 200 polls of 10 ms for a 4-byte reply. Byte 0 must be 0x53, and bytes 1 and 2 must be
        /// two hex digits equal to the 8-bit sum of every line byte but the last.
        /// </summary>
        private bool SendNodeFileLine(HexFileLine line, bool upperCase)
        {
            var bytes = new List<byte>();
            bytes.AddRange(upperCase ? line.ArrayUpperCase : line.ArrayLowerCase);

            bytes[0] = 0x53;
            bytes.Add(0x46);
            SendBytes(bytes.ToArray());

            if (BytesToRead() < 4)
            {
                var timeout = 0;
                while (BytesToRead() < 4 && timeout < 200)
                {
                    timeout++;
                    Thread.Sleep(10);
                }

                if (BytesToRead() < 4)
                    return false;
            }

            var checksum = ReceiveBytes(4);

            if (checksum[0] != 0x53)
                return false;
            if (checksum[0] != 0x53)
                return false;
            // Byte addition wraps modulo 256; e.g. 0x80, 0x90 and 0x10 before the last byte sum to
            // 0x120, kept as 0x20, so the reply must carry the digits 2 and 0.
            byte sum = 0;
            for (var i = 0; i < (line.Bytes.Count - 1); i++)
            {
                sum += line.Bytes[i];
            }

            // A BusinessException from the hex conversion counts as a failed try, like a sum
            // mismatch.
            try
            {
                if (sum != ((((char)checksum[1]).ToHexByte() << 4) + (((char)checksum[2]).ToHexByte())))
                    return false;
            }
            catch (BusinessException)
            {
                return false;
            }

            return true;
        }

        #endregion
    }
}
