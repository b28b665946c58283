/*
 * Wraps a SerialPort and checks IsOpen in most members, so a closed or never-opened handler
 * returns defaults (empty name, zero bytes, false line states, empty reads) instead of touching
 * the port. Open creates and configures the port, optionally subscribes to DataReceived, and
 * reports the outcome through ConnectedEvent; Close unsubscribes, disposes and reports false. In
 * event mode, received text collects in _data and is split on the delimiter given to Open, and
 * each piece is raised through DataReceivedEvent. Write(string), WriteLine and ReadLine call the
 * port with no IsOpen check.
 */
using System.IO.Ports;

namespace MiriRio
{
	[ClassName("SerialPortHandler")]
	public class SerialPortHandler
	{
		public Delegates.Generic<bool> ConnectedEvent;
		public Delegates.Generic<string, byte[]> DataSentEvent;
		public Delegates.Generic<string, byte[]> DataReceivedEvent;

		private SerialPort _port;
		private SerialPort Port
		{
			get
			{
				return _port;
			}
			set
			{
				_port = value;
			}
		}

		public bool IsOpen
		{
			get { return Port != null && Port.IsOpen; }
		}
		public string PortName
		{
			get
			{
				if (!IsOpen)
					return string.Empty;

				return Port.PortName;
			}
		}

		public int BytesToRead
		{
			get
			{ 
				if (!IsOpen)
					return 0;

				return Port.BytesToRead;
			}
		}

		public bool CtsHolding { get { return IsOpen && Port.CtsHolding; } }
		public bool DsrHolding { get { return IsOpen && Port.DsrHolding; } }

		public bool DtrEnable
		{
			get { return IsOpen && Port.DtrEnable; }
			set { if (IsOpen) Port.DtrEnable = value; }
		}

		public bool RtsEnable
		{
			get { return IsOpen && Port.RtsEnable; }
			set { if (IsOpen) Port.RtsEnable = value; }
		}

		#region Private Variables

		/// <summary>
		/// _data holds received text not yet ended by a delimiter. _crlf is the delimiter from
		/// Open; when it is empty, each received chunk is passed on whole.
		/// </summary>
		private string _data = string.Empty;
		private string _crlf = string.Empty;

		#endregion

		#region Handlers

		private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			// ReadExisting returns only what has arrived so far, so one message can span several
			// events; any unfinished tail stays in _data.
			_data += Port.ReadExisting();

			if (_crlf.IsNullOrEmpty())
			{
				string data = _data;
				_data = string.Empty;

				// Trigger events
				if (DataReceivedEvent != null)
					DataReceivedEvent(data, data.ToByteArray());

				return;
			}

			// Example: with delimiter "\r\n" and _data "OK\r\nER", one event carries "OK" and "ER"
			// waits for the rest of its line.
			while (_data.Contains(_crlf))
			{
				// Get start and end of message
				int end = _data.IndexOf(_crlf);

				string d = _data.Substring(0, end);
				// Skips the delimiter, whatever its length.
				_data = _data.Substring(end + _crlf.Length);

				// Trigger events
				if (DataReceivedEvent != null)
					DataReceivedEvent(d, d.ToByteArray());
			}
		}

		#endregion

		#region Public Methods

		public bool Open(string portName, int baudRate, bool triggerReceiveEvents, Parity parity = Parity.None, int dataBits = 8, StopBits stopBits = StopBits.One, string crlf = "\x0D\x0A")
		{
			// Set local variables
			_crlf = crlf;

			try
			{
				// Open port
				Port = new SerialPort(portName, baudRate, parity, dataBits, stopBits);
				// With 1000 ms timeouts, ReadLine throws TimeoutException after a second without a
				// complete line.
				Port.ReadTimeout = 1000;
				Port.WriteTimeout = 1000;
				Port.Open();
				LogHandler.Log("{0} opened", portName);

				// NewLine sets the terminator used by WriteLine and ReadLine; an empty crlf keeps
				// the SerialPort default.
				if (_crlf.IsNotNullOrEmpty())
					Port.NewLine = _crlf;

				// Discard buffers
				Port.DiscardOutBuffer();
				// Bytes left from before opening are dropped so that the first read sees only
				// fresh data.
				Port.DiscardInBuffer();

				if (triggerReceiveEvents)
					Port.DataReceived += Port_DataReceived;

				if (ConnectedEvent != null)
					ConnectedEvent(true);
			}
			catch (System.Exception ex)
			{
				// Error opening port!
				EnvironmentHandler.PortSettings.SerialPortName = string.Empty;
				LogHandler.Log(ex.Message);

				// Close port
				try
				{
					// Any error while detaching or closing is only logged, so the method still
					// reports false.
					Port.DataReceived -= Port_DataReceived;
					Port.Close();
				}
				catch (System.Exception ex2)
				{
					// Error closing port
					LogHandler.Log(ex2.Message);
				}

				Port = null;

				LogHandler.Log("{0} could not be opened", portName);

				if (ConnectedEvent != null)
					ConnectedEvent(false);

				return false;
			}

			return true;
		}

		public void Close()
		{
			if (Port != null)
			{
				// The name is read before disposal because it is needed for the log line.
				string portName = Port.PortName;

				Port.DataReceived -= Port_DataReceived;

				if (IsOpen) 
					Port.Close();

				Port.Dispose();
				Port = null;

				LogHandler.Log("{0} closed", portName);
			}
			else
			{
				LogHandler.Log("Port already closed");
			}

			// Raised even when no port was open.
			if (ConnectedEvent != null)
				ConnectedEvent(false);
		}

		public void Write(string command)
		{
			Port.Write(command);
		}
		public void WriteLine(string command)
		{
			Port.WriteLine(command);
		}
		public string ReadLine()
		{
			return Port.ReadLine();
		}

		public void SetBaudrate(int baudrate)
		{
			if (IsOpen)
				Port.BaudRate = baudrate;
		}

		public void DiscardInBuffer()
		{
			if (IsOpen)
				Port.DiscardInBuffer();
		}

		public void DiscardOutBuffer()
		{
			if (IsOpen)
				Port.DiscardOutBuffer();
		}

		public void Write(string data, bool crlf)
		{
			if (IsOpen)
			{
				if (crlf)
				{
					Port.WriteLine(data);
				}
				else
				{
					Port.Write(data);
				}

				// Flushing pushes the bytes to the driver before they are logged and reported as
				// sent.
				Port.BaseStream.Flush();

				if (EnvironmentHandler.LogSerialData)
					LogHandler.Log("-> {0}{1}", data, crlf ? " |CRLF|" : "");

				if (DataSentEvent != null)
					DataSentEvent(data, data.ToByteArray());
			}
		}

		public void Write(byte[] data)
		{
			if (IsOpen)
			{
				Port.Write(data, 0, data.Length);
				Port.BaseStream.Flush();

				if (EnvironmentHandler.LogSerialData)
					LogHandler.Log("-> {0}", data.ToByteString());

				if (DataSentEvent != null)
					DataSentEvent(data.ToCharString(false), data);
			}
		}

		public byte[] Read(int amount)
		{
			int bytes = 0;

			// Does not wait for data. It returns an empty array when amount is zero, the port is
			// closed or nothing is buffered; otherwise it returns at most what is buffered, so
			// asking for 10 bytes with 4 buffered yields 4.
			if (amount == 0 || !IsOpen || (bytes = Port.BytesToRead) == 0)
			{
				return new byte[0];
			}

			if (bytes < amount)
				amount = bytes;

			byte[] buffer = new byte[amount];

			Port.Read(buffer, 0, amount);

			if (EnvironmentHandler.LogSerialData)
				LogHandler.Log("<- {0}", buffer.ToByteString());

			return buffer;
		}

		#endregion
	}
}
