/*
 * Talks to a device bus through an interface library: it opens the link, finds a server node by
 * reading its organization number and product ID, then claims a repository node by writing a
 * marker value and reading it back. Connecting, sending and receiving all run under one shared
 * lock, so bus transfers never overlap. Every frame sent gets a rolling counter byte in front, and
 * every received frame has its first byte dropped. Connected needs a live link plus both a server
 * and a repository node. Closing releases the repository before closing the interface.
 */
using FENLANEX.RNetInterface;
using System.Linq;
using System.Threading;

namespace MiriRio
{
	[ClassName("RnetDongleHandler")]
	public class RnetDongleHandler : RnetHandler
	{
		private bool _closeRequired;
		private const int MaxTxCounter = 100;
		private readonly object _connectionLock = new object();
		private uint _organizationNumberFenlanex;
		private uint _organizationNumberLorvatixNv = 0x0101;
		private uint _organizationNumberLorvatixAb = 0x0102;
		private uint _productId;
		private uint _productIdIcs3 = 0x5003;
		private uint _productIdIcs4 = 0x5004;
		private int _server = -1;
		private int _repositoryNode = -1;
		/// <summary>
		/// Starts at the maximum, so the first send wraps it to 0. After that it counts 0 to 100
		/// and wraps again, which gives 101 distinct values.
		/// </summary>
		private int _txCounter = MaxTxCounter;

		public override bool Connected => (ConnectionStatus == ConnectionStatus.Connected) && (_server >= 0) && (_repositoryNode >= 0);

		public RnetDongleHandler()
			: base("RnetDongleHandler")
		{ }

		protected override void CheckConnectionLoop()
		{
			// The lock is held for the whole connect sequence, so SendBytes and ReceiveBytes wait
			// until it is finished.
			lock (_connectionLock)
			{
				ConnectionStatus = ConnectionStatus.Disconnected;
				ConnectionCounter = 0;
				var keepTrying = true;
				// The helper returns false to stop: when a server is found, or when a retry limit
				// is reached. The loop still sleeps one second after that final try.
				while (ContinueConnecting && keepTrying)
				{
					keepTrying = CheckConnectionToDongle();
					Thread.Sleep(1000);
				}
				if (ContinueConnecting)
				{
					// If no server was found, the repository is never grabbed, and the handler
					// closes and reports a failed connection.
					var success = (_server >= 0) && GrabRepository();
					if (!success)
					{
						Close(false, false);
						TriggerConnectionStateEvent(false, false);
					}
					else
					{
						LogHandler.Log("Connected to product ID {0}, server {1} and repository node {2}", _productId.ToHexString(true, 2), _server, _repositoryNode);
						TriggerConnectionStateEvent(true, false);
					}
				}
			}
		}

		/// <summary>
		/// A true result means keep retrying. A link that is connected but has no matching server
		/// ends the loop at once, without waiting for the retry limit.
		/// </summary>
		private bool CheckConnectionToDongle()
		{
			ConnectToDongle();
			ConnectionCounter++;
			if (_server >= 0)
			{
				return false;
			}
			if (((ConnectionStatus == ConnectionStatus.Connected) && (_server < 0)) || (ConnectionCounter > MaxRetries))
			{
				if (_repositoryNode >= 0)
				{
					ReleaseRepository();
				}
				return false;
			}
			return true;
		}

		private void ConnectToDongle()
		{
			try
			{
				// Set before Open, so CloseConnection also closes a partly opened interface. The
				// catch block clears it again.
				_closeRequired = true;
				RnetInterface.Open();
				for (var i = 0; i <= MaxRetries; i++)
				{
					ConnectionStatus = RnetInterface.GetConnectionStatus();
					if (ConnectionStatus == ConnectionStatus.Connected)
					{
						break;
					}
					Thread.Sleep(1000);
				}
				_productId = 0;
				_server = -1;
				if (ConnectionStatus == ConnectionStatus.Connected)
				{
					// Scans nodes 0 to 16 and stops at the first match. Each break only leaves the
					// retry loop, so a node with the wrong organization or product moves the scan
					// on to the next node. A failed read retries the same node up to MaxRetries+1
					// times.
					for (byte i = 0; (_server == -1) && (i <= 16); i++)
					{
						for (var retry = 0; retry <= MaxRetries; retry++)
						{
							uint data;
							if (RnetInterface.QuickUpload(i, 0x00C1, out data) == RebusError.NoError)
							{
								if (data != _organizationNumberLorvatixAb)
								{
									break;
								}
								ushort productId;
								if ((RnetInterface.ReadProductID(i, out productId) == RebusError.NoError))
								{
									if ((productId != _productIdIcs3) && (productId != _productIdIcs4))
									{
										break;
									}
									_productId = productId;
									_server = i;
									return;
								}
							}
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				LogHandler.Log(ex.ToString());
				ConnectionStatus = ConnectionStatus.Disconnected;
				_productId = 0;
				_server = -1;
				_closeRequired = false;
			}
		}

		private bool GrabRepository()
		{
			// Up to five full scans, with no delay between them.
			for (int i = 0; i < 5; i++)
			{
				if(TryGrabRepository())
				{
					return true;
				}
			}
			return false;
		}

		private bool TryGrabRepository()
		{
			byte cKey = 0;
			uint ulReadX = 0;
			_repositoryNode = -1;
			// Only nodes 0 to 14 are tried. A node that answers but refuses the write is skipped.
			// A failed or mismatching read-back ends the whole attempt, so no later node is tried.
			for (cKey = 0; cKey < 15; cKey++)
			{
				RebusError err = RnetInterface.QuickUpload(cKey, 0x0080, out ulReadX);
				if (err == RebusError.NoError)
				{
					ulReadX = 0x1F;
					err = RnetInterface.QuickDownload(cKey, 0x0080, ulReadX);
					if (err == RebusError.NoError)
					{
						err = RnetInterface.QuickUpload(cKey, 0x0080, out ulReadX);
						if (err != RebusError.NoError)
						{
							return false;
						}
						if (ulReadX != 0x1F)
						{
							return false;
						}
						_repositoryNode = cKey;
						return true;
					}
				}
			}
			return false;
		}

		private void ReleaseRepository()
		{
			if (_repositoryNode >= 0)
			{
				// Writes 0 to the same address used when claiming the node, then forgets the node.
				RnetInterface.QuickDownload((byte)_repositoryNode, 0x0080, 0x00);
				_repositoryNode = -1;
			}
		}

		protected override void CloseConnection()
		{
			try
			{
				ReleaseRepository();
				if (_closeRequired)
				{
					RnetInterface.Close();
				}
			}
			catch (System.Exception ex)
			{
				LogHandler.Log(ex.ToString());
			}
			// Set even when closing throws, so the status never stays Connected after a close.
			ConnectionStatus = ConnectionStatus.Disconnected;
		}

		public override void OpenPort(string serialPortName, bool verifyConnection)
		{
			// When the handler is already open and the link is still up, it only reports connected
			// again. Otherwise it fully closes and reopens.
			if (IsOpen)
			{
				if (RnetInterface.GetConnectionStatus() == ConnectionStatus.Connected)
				{
					TriggerConnectionStateEvent(true, false);
				}
				else
				{
					Close(false, true);
					Open(verifyConnection);
				}
			}
			else
			{
				Open(verifyConnection);
			}
		}

		public override void ResetMaster(bool waitForRunning, System.Action success = null, System.Action failure = null)
		{
			if (!Connected)
			{
				failure.Execute();
				return;
			}
			lock (_allReceivedBytes)
			{
				_allReceivedBytes.Clear();
			}
			KeepReceiving = waitForRunning;
			ResetMaster(bytes =>
			{
				// Without waiting, success fires as soon as the reset completes. With waiting,
				// WaitForRunning decides which callback runs.
				if (!waitForRunning)
				{
					success.Execute();
				}
				else
				{
					WaitForRunning(success, failure);
				}
			}, () =>
			{
				KeepReceiving = false;
				failure.Execute();
			});
		}

		public override void ResetMasterHard(bool waitForRunning, System.Action success, System.Action failure)
		{
			failure.Execute(); //not supported
		}

		protected override void SendBytes(byte[] bytes)
		{
			if (!Connected)
			{
				return;
			}
			lock (_connectionLock)
			{
				uint bytesWritten = 0;
				RebusError error = RebusError.NoError;
				// Each attempt decrements retry. A BreakError with nothing written forces retry to
				// 1, which leaves exactly one more attempt. The pause is skipped after the last
				// attempt.
				var retry = MaxSendRetries + 1;
				var success = false;
				_txCounter = _txCounter < MaxTxCounter ? _txCounter + 1 : 0;
				var completeBytes = bytes.ToList();
				completeBytes.Insert(0, (byte)_txCounter);
				var completeByteArray = completeBytes.ToArray();
				while (!success && retry-- > 0)
				{
                    error = RnetInterface.Download(_server, 0xFF0100, completeByteArray, false, out bytesWritten);
					if (error == RebusError.NoError)
					{
						success = true;
					}
					else
					{
						LogHandler.Log("Download failed: ({0}) ", _txCounter.ToHexString(false));
						if ((error == RebusError.BreakError) && (bytesWritten == 0) && (retry > 1))
						{
							retry = 1;
						}
						if (retry > 0)
						{
							Thread.Sleep(1500); //Let the CCU try to process the sent bytes
						}
					}
				}
			}
		}

		protected override byte[] ReceiveBytes(int amount = 0)
		{
			if (!Connected)
			{
				return new byte[0];
			}
			if (amount == 0)
			{
				amount = BytesToRead();
			}
			lock (_connectionLock)
			{
				// One extra byte holds the leading counter byte. For example, amount 0 becomes 64
				// and the buffer is 65 bytes. If 10 bytes are read, bytes 1 to 9 are returned.
				var bytes = new byte[amount + 1];
				uint bytesRead = (uint)bytes.Length;
				uint bytesSent = 0;
				var retry = 10;
				var success = false;
				RebusError error = RebusError.NoError;
				while (!success && retry-- > 0)
				{
					error = RnetInterface.Upload(_server, 0xFF0100, bytes, out bytesRead, false, 200, out bytesSent);
					if (error == RebusError.NoError)
					{
						success = true;
					}
					else
					{
						if ((error == RebusError.BreakError) && (bytesSent == 0) && (retry > 1))
						{
							retry = 1;
						}
						if (retry > 0)
						{
							Thread.Sleep(1500); //Let the CCU try to process the sent bytes before doing anything else
						}
					}
				}
				// Fewer than two bytes read means only the counter byte or nothing arrived, so an
				// empty array is returned.
				if (!success || (bytes.Length < 2) || (bytesRead < 2))
				{
					return new byte[0];
				}
				return bytes.GetRange(1, (int)bytesRead - 1).ToArray();
			}
		}

		protected override int BytesToRead()
		{
			return 64;
		}
	}
}
