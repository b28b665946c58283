/*
 * Joins an FtdiDeviceHandler to a TlvHandler: bytes the device receives are fed to the TlvHandler,
 * and bytes the TlvHandler emits are sent through the device. Open subscribes to the device and
 * starts the TlvHandler loops, while Close unsubscribes and stops them. The constructor sets 2
 * sent packets, 3 retries, a 2000 ms package timeout and a 250 ms segment timeout; Initialize and
 * SetTimeout change these.
 */
using System.Linq;

namespace MiriRio
{
	[ClassName("TlvFtdiHandler")]
	public class TlvFtdiHandler
	{
		private const int DefaultTimeoutPackage = 2000;

		private TlvHandler _tlvHandler;

		protected string Name { get; set; }
		protected bool IsOpen { get; private set; }

		public FtdiDeviceHandler FtdiHandler { get; private set; }

		public bool Connected
		{
			// The link counts as connected whenever the FTDI handler holds a non-empty serial
			// number.
			get { return FtdiHandler.SerialNumber.IsNotNullOrEmpty(); }
		}

		public TlvFtdiHandler(FtdiDeviceHandler ftdiHandler)
		{
			Name = "TlvFtdiHandler";

			FtdiHandler = ftdiHandler;

			_tlvHandler = new TlvHandler
			              {
				              MaxSentPackets = 2,
				              MaxSendRetries = 3,
				              TimeoutPackage = DefaultTimeoutPackage,
				              TimeoutSegment = 250,
				              SendBytes = bytes =>
				                          {
					                          FtdiHandler.Send(bytes.ToArray(), 0);
				                          }
			              };
		}

		public void Open()
		{
			if (IsOpen)
				return;

			// Removing before adding keeps a single subscription even if Open runs again after
			// Close.
			FtdiHandler.ReceivedEvent -= FtdiHandler_ReceivedEvent;
			FtdiHandler.ReceivedEvent += FtdiHandler_ReceivedEvent;

			_tlvHandler.Open();

			IsOpen = true;
		}

		public void Close(bool closeThreads)
		{
			IsOpen = false;

			FtdiHandler.ReceivedEvent -= FtdiHandler_ReceivedEvent;
			_tlvHandler.Close(closeThreads);
		}

		private void FtdiHandler_ReceivedEvent(byte[] bytes)
		{
			_tlvHandler.HandleReceivedBytes(bytes);
		}

		public void Initialize(int maxSentPackets, int maxSendRetries, int timeoutPackage, int timeoutSegment)
		{
			_tlvHandler.MaxSentPackets = maxSentPackets;
			_tlvHandler.MaxSendRetries = maxSendRetries;
			_tlvHandler.TimeoutPackage = timeoutPackage;
			_tlvHandler.TimeoutSegment = timeoutSegment;
		}

		public void Send(PacketTlv packet)
		{
			if (_tlvHandler != null)
			{
				_tlvHandler.AddPacketToSendBuffer(packet);
			}
			else
			{
				// Without a protocol handler, the packet fails immediately through its failure
				// action.
				packet.ActionFailure.Execute();
			}
		}

		public void SetTimeout(int timeout = 0)
		{
			// Zero or a negative value restores the 2000 ms default.
			_tlvHandler.TimeoutPackage = timeout > 0 ? timeout : DefaultTimeoutPackage;
		}
	}
}
