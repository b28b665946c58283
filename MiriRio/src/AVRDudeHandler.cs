/*
 * Runs a line-based command and reply exchange over a SerialPortHandler that is opened with CRLF
 * as the line end and without receive events, so replies are pulled with ReadLine. A read timeout
 * does not throw here; it becomes the text "Error Timeout", which checkResponse reports as false
 * and getIntResponse rethrows as an exception message.
 */
using System;

namespace MiriRio
{
	using System.IO.Ports;

	public class AVRDudeHandler
	{
		SerialPortHandler _seriePort = new SerialPortHandler();

		private SerialPortHandler SeriePort
		{
			get
			{
				// ClosePort sets the field to null, so the next access builds a fresh, unopened
				// handler.
				if (_seriePort == null)
				{
					_seriePort = new SerialPortHandler();
				}
				return _seriePort;
			}
			set
			{
				_seriePort = value;
			}
		}

		public void sendEscapeSequence()
		{
			SeriePort.Write("///");
		}

		public void sendCommand(string cmd)
		{
			SeriePort.WriteLine(cmd);
		}

		public string getResponse()
		{
			string response;

			try
			{
				response = SeriePort.ReadLine();
				response = response.TrimEnd('\r');
			}
			catch (TimeoutException)
			{
				response = "Error Timeout";
			}

			return response;
		}

		public bool checkResponse(string expectedResponse)
		{
			var stringComparer = StringComparer.OrdinalIgnoreCase;
			string response;
			bool correct = false;

			response = getResponse();
			if (stringComparer.Equals(response, expectedResponse))
			{
				correct = true;
			}
			return correct;
		}

		public void clearReadBuffer()
		{
			SeriePort.DiscardInBuffer();
		}

		public int getIntResponse()
		{
			string response = getResponse();
			int res;

			if (int.TryParse(response, out res) == false)
			{
				// The message is the raw reply text, or "Error Timeout" when nothing arrived in
				// time.
				throw new Exception(response);
			}
			return res;
		}

		public bool OpenPort(string port, int baud)
		{
			if (SeriePort.IsOpen)
				return true;

			// Passing false for receive events leaves DataReceived unsubscribed, so incoming bytes
			// stay buffered for ReadLine.
			return SeriePort.Open(port, baud, false, Parity.None, 8, StopBits.One, "\r\n");
		}

		public bool IsPortOpen()
		{
			return SeriePort.IsOpen;
		}

		public void ClosePort()
		{
			if (SeriePort == null)
				return;

			SeriePort.Close();
			SeriePort = null;
		}
	}
}
