/*
 * Runs a stop-and-wait segment protocol over a byte channel on two background threads whose shared
 * state is guarded by _syncLock. Packets queued by AddPacketToSendBuffer go out one at a time:
 * SendLoop starts the next packet when none is outstanding, retransmits unacknowledged segments
 * and applies timeouts. ReceiveLoop frames the bytes given to HandleReceivedBytes into
 * PacketSegmentIcs4 segments, then moves the outstanding packet through segment acks, the final
 * ack of the request, the response segments and the final ack of the response. Each packet ends
 * with ActionSuccess, which receives the parsed TLV entries, or with ActionFailure, and both are
 * invoked after the lock is released.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MiriRio
{
	[ClassName("TlvHandler")]
	public class TlvHandler
	{
		public int MaxSentPackets { get; set; }
		public int MaxSendRetries { get; set; }
		/// <summary>
		/// TimeoutPackage limits the milliseconds since the last response activity once the request
		/// is complete. TimeoutSegment is the delay before an unacknowledged segment is resent, and
		/// twice its value is the grace period for a missing final ack on the response.
		/// </summary>
		public int TimeoutPackage { get; set; }
		public int TimeoutSegment { get; set; }

		private readonly object _syncLock = new object();

		private Thread _sendThread;
		private Thread _receiveThread;
		/// <summary>
		/// The flags pause the loops without ending the threads, which loop forever.
		/// </summary>
		private bool _continueSending;
		private bool _continueReceiving;

		public System.Action<List<byte>> SendBytes { get; set; }

		private List<PacketTlv> _toSendPackets = new List<PacketTlv>();
		private List<PacketSegmentIcs4> _receivedSegments = new List<PacketSegmentIcs4>();
		/// <summary>
		/// Raw incoming bytes waiting to be framed; cleared each time a new packet starts.
		/// </summary>
		private List<byte> _allReceivedBytes = new List<byte>();

		/// <summary>
		/// The single packet in flight; while it is not null, no queued packet is started.
		/// </summary>
		private PacketTlv _sentPacket;

		public void Open()
		{
			_continueReceiving = true;
			// Threads are created only once, so Open after Close(false) only sets the flags again.
			if (_receiveThread == null)
			{
				_receiveThread = new Thread(ReceiveLoop)
				{
					Name = "ReceiveLoop",
					Priority = ThreadPriority.AboveNormal
				};
				_receiveThread.Start();
			}

			_continueSending = true;
			if (_sendThread == null)
			{
				_sendThread = new Thread(SendLoop) { Name = "SendLoop", Priority = ThreadPriority.AboveNormal };
				_sendThread.Start();
			}
		}

		public void Close(bool closeThreads = false)
		{
			_continueSending = false;
			_continueReceiving = false;

			if (closeThreads)
			{
				if (_sendThread != null)
				{
					_sendThread.TryAbort();
					// The references are cleared so that the next Open creates new threads.
					_sendThread = null;
				}
				if (_receiveThread != null)
				{
					_receiveThread.TryAbort();
					_receiveThread = null;
				}
			}
		}

		public void HandleReceivedBytes(byte[] bytes)
		{
			lock (_syncLock)
			{
				_allReceivedBytes.AddRange(bytes);
			}
		}

		public void AddPacketToSendBuffer(PacketTlv packet)
		{
			lock (_syncLock)
			{
				_toSendPackets.Add(packet);
			}
		}

		// This is for the sending of packets
		private void SendLoop()
		{
			// This loop never exits; Close(false) only makes it idle in 10 ms sleeps.
			while (true)
			{
				if (_continueSending)
				{
					HandleSentPacket();
					HandleToSendPackets();
					Thread.Sleep(1);
				}
				else
				{
					Thread.Sleep(10);
				}
			}
		}

		private void HandleSentPacket()
		{
			System.Action actionFailure = null;
			System.Action<List<TlvEntry>> actionSuccess = null;
			List<TlvEntry> tlvEntries = null;

			lock (_syncLock)
			{
				if (_sentPacket != null)
				{
					// Example: with TimeoutPackage 2000 and the last response 2100 ms ago, the
					// packet fails.
					if (_sentPacket.RequestComplete && !_sentPacket.ResponseAcknowledged)
					{
						var now = System.DateTime.Now;
						var timePackage = now.Subtract(_sentPacket.TimeLastResponse);
						if (timePackage.TotalMilliseconds > TimeoutPackage)
						{
							// Package timeout
							actionFailure = _sentPacket.ActionFailure;
							_sentPacket = null;
						}
					}

					// Request and Response is complete but we have not received acknowledgment that it was received by ECU
					// Check that it's been at least twice the timeout for segment after the response has been received (or sent)
					if (_sentPacket != null && _sentPacket.RequestComplete && _sentPacket.ResponseComplete && !_sentPacket.ResponseAcknowledged)
					{
						// Example: with TimeoutSegment 250 and the response finished 600 ms ago
						// (more than 500), the response is parsed and succeeds if its checksums
						// are valid.
						if (System.DateTime.Now.Subtract(_sentPacket.TimeResponseEnd).TotalMilliseconds > TimeoutSegment * 2)
						{
							// ACK for response not received, but request and response are both OK
							bool invalidChecksums;
							tlvEntries = _sentPacket.ResponseTlvEntries(out invalidChecksums);
							if (!invalidChecksums)
							{
								actionSuccess = _sentPacket.ActionSuccess;
								_sentPacket = null;
							}
							else
							{
								tlvEntries = null;
								actionFailure = _sentPacket.ActionFailure;
								_sentPacket = null;
							}
						}
					}

					// Check all segments for re-transmit
					if (_sentPacket != null)
					{
						// A segment is resent when it has been sent, is unacknowledged and is
						// older than TimeoutSegment; once its incremented RetryCounter exceeds
						// MaxSendRetries, the whole packet fails.
						foreach (var segment in _sentPacket.Segments
						                                   .Where(s => s.Sent && !s.Acknowledged && System.DateTime.Now.Subtract(s.Time).TotalMilliseconds > TimeoutSegment))
						{
							segment.RetryCounter++;
							if (segment.RetryCounter <= MaxSendRetries)
							{
								segment.Time = System.DateTime.Now;
								segment.Sent = true;
								segment.Acknowledged = false;

								SendBytes.Execute(segment.ToBytes());
							}
							else
							{
								// Segment timeout
								actionFailure = _sentPacket.ActionFailure;
								_sentPacket = null;
								// _sentPacket is now null, so the remaining segments must not be
								// examined.
								break;
							}
						}
					}
				}
			}

			// All execution of actions must be performed outside lock of _syncLock to avoid deadlock
			if (actionFailure != null)
			{
				actionFailure.Execute();
			}
			else if (actionSuccess != null)
			{
				actionSuccess.Execute(tlvEntries);
			}
		}

		private void HandleToSendPackets()
		{
			lock (_syncLock)
			{
				PacketTlv packet = null;
				// The queue is first in, first out, and a packet is taken only when none is
				// outstanding.
				if (_toSendPackets.Count > 0 && _sentPacket == null)
				{
					packet = _toSendPackets[0];
					_toSendPackets.RemoveAt(0);
				}

				// Check if we have any packets waiting to be sent and no packet currently waiting for response
				if (packet == null)
					return;

				// All timestamps are reset so that every timeout is measured from this send.
				packet.TimeRequestStart = System.DateTime.Now;
				packet.TimeRequestEnd = System.DateTime.Now;
				packet.TimeLastResponse = System.DateTime.Now;
				packet.TimeResponseEnd = System.DateTime.Now;
				packet.Segments[0].Time = System.DateTime.Now;
				packet.Segments[0].Sent = true;
				packet.Segments[0].Acknowledged = false;

				// Clear all old received/unhandled bytes and valid segments
				_allReceivedBytes.Clear();
				_receivedSegments.Clear();

				_sentPacket = packet;

				// Send first segment
				SendBytes.Execute(packet.Segments[0].ToBytes());
			}
		}

		// This is for handling of the receiving of packets
		private void ReceiveLoop()
		{
			while (true)
			{
				// Framing and handling pause while no packet is outstanding; bytes still
				// accumulate and are cleared when the next packet starts.
				if (_continueReceiving && _sentPacket != null)
				{
					ReceivePackets();

					HandleReceivedPackets();
				}

				Thread.Sleep(10);
			}
		}

		private void ReceivePackets()
		{
			lock (_syncLock)
			{
				// Remove unhandled bytes before the beginning of a new packet
				var bytesReadRemoved = new List<byte>();
				// A segment starts with 0x10 0x02 and ends with 0x10 0x03, and a data byte of 0x10
				// is sent doubled. Bytes before a start marker are dropped; for example, 05 10 02
				// loses the 05.
				while (_allReceivedBytes.Count >= 2 && (_allReceivedBytes[0] != 0x10 || _allReceivedBytes[1] != 0x02))
				{
					bytesReadRemoved.Add(_allReceivedBytes[0]);
					_allReceivedBytes.RemoveAt(0);
				}

				// Handle last separate byte
				if (_allReceivedBytes.Count == 1 && _allReceivedBytes[0] != 0x10)
				{
					bytesReadRemoved.Add(_allReceivedBytes[0]);
					_allReceivedBytes.RemoveAt(0);
				}

				// Parsing works on a copy, and every removal is repeated on _allReceivedBytes so
				// the two stay aligned.
				var tempReceive = new List<byte>();
				tempReceive.AddRange(_allReceivedBytes);

				// A buffer with fewer than 7 bytes is left for a later pass.
				while (tempReceive.Count >= 7 && (tempReceive[0] == 0x10 && tempReceive[1] == 0x02))
				{
					bool segmentCreated = false;

					var packets = new List<byte>();
					// The loop stops one byte early so that i + 1 is always valid. Example: 10 02
					// 41 10 10 42 10 03 yields the payload 41 10 42, with the end marker at i = 6,
					// so 8 bytes are removed.
					for (var i = 2; i < tempReceive.Count - 1; i++)
					{
						if (tempReceive[i] == 0x10)
						{
							if (tempReceive[i + 1] == 0x10)
							{
								packets.Add(0x10);
								i++;
							}
							else if (tempReceive[i + 1] == 0x03)
							{
								segmentCreated = true;
								_receivedSegments.Add(new PacketSegmentIcs4(packets));
								tempReceive.RemoveRange(0, i + 2);
								_allReceivedBytes.RemoveRange(0, i + 2);
								break;
							}
							else if (tempReceive[i + 1] == 0x02)
							{
								// A new start marker inside a frame discards the partial frame and
								// keeps the bytes from the new start.
								tempReceive.RemoveRange(0, i);
								_allReceivedBytes.RemoveRange(0, i);
								break;
							}
							else
							{
								// 0x10 followed by any other byte is not a valid escape, so
								// everything up to and including the pair is dropped.
								tempReceive.RemoveRange(0, i + 2);
								_allReceivedBytes.RemoveRange(0, i + 2);
								break;
							}
						}
						else
						{
							packets.Add(tempReceive[i]);
						}
					}
					// Without a completed segment, parsing stops and waits for more bytes or the
					// next pass.
					if (!segmentCreated)
						break;
				}
			}
		}

		private void HandleReceivedPackets()
		{
			System.Action actionFailure = null;
			System.Action<List<TlvEntry>> actionSuccess = null;
			List<TlvEntry> tlvEntries = null;

			lock (_syncLock)
			{
				while (_receivedSegments.Count > 0 && _sentPacket != null)
				{
					PacketSegmentIcs4 segment = null;

					if (_receivedSegments.Count > 0)
					{
						segment = _receivedSegments[0];
						_receivedSegments.RemoveAt(0);
					}

					if (segment != null)
					{
						if (!segment.ValidChecksum)
						{
							LogHandler.Log("Invalid checksum");
						}
						else if (segment.IsAcknowledgement)
						{
							// Acknowledgement for sent segment
							var previousSegment = _sentPacket.Segments.Last(s => s.Sent);
							if (previousSegment != null)
							{
								// Handle ACK
								var expectedAck = (byte) (previousSegment.TxCounter < 3 ? previousSegment.TxCounter + 1 : 0);

								if (segment.RxCounter == expectedAck)
								{
									previousSegment.Acknowledged = true;

									// The next unsent segment must carry the acknowledged counter
									// as its TxCounter; if it does not, the transaction fails.
									var nextSegment = _sentPacket.Segments.FirstOrDefault(s => s.Sent == false);
									if (nextSegment != null)
									{
										if (nextSegment.TxCounter == segment.RxCounter)
										{
											// Send next segment
											nextSegment.Time = System.DateTime.Now;
											nextSegment.Sent = true;
											nextSegment.Acknowledged = false;

											SendBytes.Execute(nextSegment.ToBytes());
										}
										else
										{
											// Transaction failed
											actionFailure = _sentPacket.ActionFailure;
											_sentPacket = null;
										}
									}
								}
							}
						}
						else if (segment.IsFinalAcknowledgement)
						{
							// A final ack while segments remain unsent means the peer and this
							// side disagree, so the packet fails.
							if (_sentPacket.Segments.Any(s => s.Sent == false))
							{
								// Wrong ACK
								actionFailure = _sentPacket.ActionFailure;
								_sentPacket = null;
							}
							else if (!_sentPacket.RequestComplete)
							{
								// Receive final ACK. Send back final ACK
								_sentPacket.Segments.ForEach(s => s.Acknowledged = true);

								// The final ack is echoed back, and marking the request complete
								// starts the response phase and the package timeout.
								SendBytes.Execute(new PacketSegmentIcs4(segment.Start, segment.End, true, segment.RxCounter).ToBytes());

								_sentPacket.RequestComplete = true;
								_sentPacket.TimeRequestEnd = System.DateTime.Now;
								_sentPacket.TimeLastResponse = System.DateTime.Now;
							}
							else if (_sentPacket.RequestComplete && _sentPacket.ResponseComplete)
							{
								// A final ack after the full response closes the exchange, so the
								// response is parsed now rather than waiting for the grace period
								// in HandleSentPacket.
								_sentPacket.ResponseAcknowledged = true;

								// Also handle the response packet here
								// Try to parse Response to be an array of TLV-objects
								bool invalidChecksums;
								tlvEntries = _sentPacket.ResponseTlvEntries(out invalidChecksums);
								if (!invalidChecksums)
								{
									actionSuccess = _sentPacket.ActionSuccess;
									_sentPacket = null;
								}
								else
								{
									tlvEntries = null;
									actionFailure = _sentPacket.ActionFailure;
									_sentPacket = null;
								}
							}
						}
						else if (segment.IsResponse && _sentPacket.RequestComplete)
						{
							// Handle segment
							var expectedTx = -1;
							var expectedAck = 0;
							var lastSegment = _sentPacket.Response.LastOrDefault();
							if (lastSegment != null)
							{
								expectedTx = lastSegment.TxCounter;
								expectedAck = expectedTx < 3 ? expectedTx + 1 : 0;
							}

							if (segment.TxCounter == expectedTx)
							{
								// Send ack the second time (Ack lost)
								if (segment.End)
								{
									_sentPacket.ResponseComplete = true;
									_sentPacket.TimeResponseEnd = System.DateTime.Now;
								}

								SendBytes.Execute(new PacketSegmentIcs4(segment.Start, segment.End, segment.End, segment.TxCounter, expectedAck).ToBytes());
							}
							else if (segment.TxCounter == expectedAck)
							{
								// Handle a new segment
								_sentPacket.TimeLastResponse = System.DateTime.Now;
								_sentPacket.Response.Add(segment);

								if (segment.End)
								{
									_sentPacket.ResponseComplete = true;
									_sentPacket.TimeResponseEnd = System.DateTime.Now;
								}

								// Send ack for the new segment
								SendBytes.Execute(new PacketSegmentIcs4(segment.Start, segment.End, segment.End, segment.TxCounter, expectedAck + 1).ToBytes());
							}
							else
							{
								// Something is wrong. Just return an old ack
								SendBytes.Execute(new PacketSegmentIcs4(segment.Start, segment.End, segment.End, segment.TxCounter, expectedAck).ToBytes());
							}
						}
					}
				}
			}

			// All execution of actions must be performed outside lock of _syncLock to avoid deadlock
			if (actionFailure != null)
			{
				// At most one action is set here, because setting either one clears _sentPacket
				// and ends the loop.
				actionFailure.Execute();
			}
			else if (actionSuccess != null)
			{
				actionSuccess.Execute(tlvEntries);
			}
		}
	}
}
