/*
 * Drives a serial link to a device that exchanges TLV packets, with a reset sequence that selects
 * bootloader or application mode through the DTR and RTS lines. Outgoing packets go to a
 * TlvHandler, which hands raw bytes back to Send. Incoming bytes are collected in
 * Port_DataReceived and passed to the same TlvHandler once complete. Open must run first, since
 * every port member checks IsOpen or a non-null port before doing anything.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Linq;

namespace MiriRio
{
    [ClassName("TlvSerialPortHandler")]
    public class TlvSerialPortHandler
    {
        #region Variables

        private SerialPort _port;
        private TlvHandler _tlvHandler = null;
        /// <summary>
        /// Receive buffer, filled by Port_DataReceived and emptied each time a block is handed on.
        /// </summary>
        private List<byte> _dataBytes = new List<byte>();

        /// <summary>
        /// Static, so the expected length set by the last Send on any instance applies to all
        /// instances. It is only checked while the bootloader is active.
        /// </summary>
        private static int _amountOfExpectedBytes = 0;

        /// <summary>
        /// RTS level that means bootloader mode; Reset and BootloaderActive both read it.
        /// </summary>
        private bool _bootloaderOnRtsHigh = false;

        public bool IsOpen
        {
            get { return _port != null && _port.IsOpen; }
        }

        public string PortName
        {
            get { return IsOpen ? _port.PortName : string.Empty; }
        }

        public int BytesToRead
        {
            get { return IsOpen ? _port.BytesToRead : 0; }
        }

        public bool CtsHolding
        {
            get { return IsOpen && _port.CtsHolding; }
        }

        public bool DsrHolding
        {
            get { return IsOpen && _port.DsrHolding; }
        }

        public bool DtrEnable
        {
            get { return IsOpen && _port.DtrEnable; }
            set { if ( IsOpen ) _port.DtrEnable = value; }
        }

        public bool RtsEnable
        {
            get { return IsOpen && _port.RtsEnable; }
            set { if ( IsOpen ) _port.RtsEnable = value; }
        }

        public bool BootloaderActive
        {
            // True when the RTS level matches _bootloaderOnRtsHigh. For example, with the flag
            // false, Reset(true) drives RTS low, and this property then reports true.
            get { return IsOpen && _port.RtsEnable == _bootloaderOnRtsHigh; }
        }

        /// <summary>
        /// Raised with true after a successful Open, and with false when Open fails or Close runs.
        /// </summary>
        public Delegates.Generic<bool> ConnectedEvent;

        public Delegates.Generic<bool> ResetEvent;

        public Delegates.Generic<byte[]> DataSentEvent;

        /// <summary>
        /// Raised with each raw chunk as it is read, before merging. AfterReceivedEvent gets the
        /// merged block after the TlvHandler has seen it.
        /// </summary>
        public Delegates.Generic<byte[]> DataReceivedEvent;
        
        public Delegates.Generic<byte[]> AfterReceivedEvent;
        
        /// <summary>
        /// Both modes use the same rate, so Reset only changes parity between them.
        /// </summary>
        private const int BaudrateBootloader = 115200;
        private const int BaudrateApplication = 115200;

        private const int DefaultTimeoutPackage = 2000;

        #endregion

        #region Constructor

        public TlvSerialPortHandler( bool bootloaderOnRtsHigh)
        {
            _bootloaderOnRtsHigh = bootloaderOnRtsHigh;
#pragma warning disable 612, 618
            // SendBytes routes the handler's output through Send(byte[]) with no expected length,
            // which resets _amountOfExpectedBytes to 0.
            _tlvHandler = new TlvHandler
                          {
                              MaxSentPackets = 2,
                              MaxSendRetries = 1,
                              TimeoutPackage = DefaultTimeoutPackage,
                              TimeoutSegment = 500,
                              SendBytes = bytes => Send( bytes.ToArray() ),
                          };
#pragma warning restore 612, 618
        }

        #endregion

        #region Port event handling

        /// <summary>
        /// Called by port if any data is received
        /// </summary>
        /// <param name="sender"><see cref="SerialPort"/> from which the data came</param>
        /// <param name="e"></param>
        private void Port_DataReceived( object sender, SerialDataReceivedEventArgs e )
        {
            int bytesToRead = 0;
            // Reads only what is waiting now; a later event may deliver the rest.
            if ( ( bytesToRead = _port.BytesToRead ) > 0 )
            {
                byte[] bytes = new byte[bytesToRead];

                _port.Read( bytes, 0, bytesToRead );
                _dataBytes.AddRange( bytes );

                if ( DataReceivedEvent != null )
                {
                    DataReceivedEvent( bytes );
                }
            }

            // In bootloader mode, the handler waits for more events until the count passed to Send
            // is reached. For example, when expecting 8 bytes and holding 5, it returns and keeps
            // the 5 buffered. In application mode, every chunk is passed on at once.
            if ( BootloaderActive && _dataBytes.Count < _amountOfExpectedBytes )
            {
                return;
            }

            // Copies the buffer before clearing it, so the handler works on a separate array.
            byte[] data = _dataBytes.Copy().ToArray();
            _dataBytes.Clear();

            _tlvHandler.HandleReceivedBytes( data );

            if ( AfterReceivedEvent != null )
            {
                AfterReceivedEvent( data );
            }
        }

        #endregion

        #region Invoked methods

        /// <summary>
        /// Opens port with given name and baudrate
        /// </summary>
        /// <param name="portName"></param>
        /// <param name="baudRate"></param>
        public void Open( string portName, int baudRate, bool triggerReceiveEvents  )
        {
            try
            {
                // Opens with 8 data bits, no parity and one stop bit; Reset may later switch the
                // parity.
                _port = new SerialPort( portName, baudRate, Parity.None, 8, StopBits.One );
                _port.Open();
                _tlvHandler.Open();

                LogHandler.Log( "{0} opened", portName );

                // Drops anything queued before opening, so only bytes that arrive after Open are
                // seen.
                _port.DiscardOutBuffer();
                _port.DiscardInBuffer();

                // Without this flag, no received data reaches the TlvHandler or the receive
                // events.
                if (triggerReceiveEvents)
                {
                    _port.DataReceived += Port_DataReceived;
                }

                if ( ConnectedEvent != null )
                {
                    ConnectedEvent( true );
                }
            }
            catch ( Exception e )
            {
                LogHandler.Log( e.Message );

                // Nested try because _port is still null if the SerialPort constructor itself
                // threw; any error here is only logged.
                try
                {
                    _port.DataReceived -= Port_DataReceived;
                    _port.Close();
                }
                catch (Exception ex)
                {
                    LogHandler.Log( ex.Message );
                }

                _port = null;

                LogHandler.Log( "{0} could not be opened", portName );

                if ( ConnectedEvent != null )
                {
                    ConnectedEvent( false );
                }
            }
        }

        /// <summary>
        /// Raises ConnectedEvent(false) even when the port was already closed.
        /// </summary>
        public void Close()
        {
            if ( IsOpen )
            {
                string name = _port.PortName;

                _port.DataReceived -= Port_DataReceived;
                _port.Close();
                _port = null;

                _tlvHandler.Close( true );

                LogHandler.Log( "{0} closed", name );
            }

            if ( ConnectedEvent != null )
            {
                ConnectedEvent( false );
            }
        }

        /// <summary>
        /// Resets the connected device in given mode
        /// </summary>
        /// <param name="bootloader"></param>
        public void Reset( bool bootloader )
        {
            // DTR is held high while baud rate, parity and RTS change, then dropped, with 100 ms
            // pauses between the steps. The RTS level set here is what BootloaderActive later
            // compares.
            if ( !IsOpen )
            {
                return;
            }

            DtrEnable = true;
            Thread.Sleep( 100 );

            _port.BaudRate = bootloader ? BaudrateBootloader : BaudrateApplication;
            _port.Parity = bootloader ? Parity.Even : Parity.None;

            // RTS takes the bootloader flag directly when _bootloaderOnRtsHigh is true, and its
            // inverse otherwise.
            RtsEnable = _bootloaderOnRtsHigh ? bootloader : !bootloader;
            Thread.Sleep( 100 );

            DtrEnable = false;
            Thread.Sleep( 100 );

            // Discards any bytes that arrived during the switch.
            _port.DiscardInBuffer();
            _port.DiscardOutBuffer();

            LogHandler.Log( "Port reset in {0} mode", bootloader ? "bootloader" : "application" );

            if ( ResetEvent != null )
            {
                ResetEvent( bootloader );
            }
        }

        public void Send( PacketTlv packet )
        {
            if ( _tlvHandler != null )
            {
                _tlvHandler.AddPacketToSendBuffer( packet );
            }
        }

        public void Send( byte[] bytes, int amountOfExpectedBytes = 0 )
        {
            // Stored even when the port is closed and nothing is written.
            _amountOfExpectedBytes = amountOfExpectedBytes;
            if ( _port != null && _port.IsOpen )
            {
                _port.Write( bytes, 0, bytes.Length );
                // Flushes the base stream before DataSentEvent is raised.
                _port.BaseStream.Flush();

                if ( DataSentEvent != null )
                {
                    DataSentEvent( bytes );
                }
            }
        }

        public void SetTimeout( int timeout = 0 )
        {
            // Zero or a negative value restores the 2000 ms default.
            _tlvHandler.TimeoutPackage = timeout > 0 ? timeout : DefaultTimeoutPackage;
        }

        #endregion
    }
}
