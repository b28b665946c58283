/*
 * Serial-port implementation of RnetHandler, where a connection to the master means an open
 * SerialPortHandler. OpenPort reuses an already open matching port or reopens it, then hands over
 * to the base class's Open. CheckConnectionLoop polls until the port is open, optionally confirms
 * the link by reading the serial number, and reports the result through
 * TriggerConnectionStateEvent. The DTR line is held low in normal operation and pulsed high to
 * hard-reset the master. A high CTS line blocks both sending and the hard reset.
 */
using System;
using System.IO.Ports;
using System.Threading;
using FENLANEX.RNetInterface;

namespace MiriRio
{
    [ClassName("RnetSerialHandler")]
    public class RnetSerialHandler : RnetHandler
    {
        public override bool Connected { get { return (_portHandler.IsOpen); } }

        #region private

        private SerialPortHandler _portHandler = new SerialPortHandler();

        #endregion

        #region public

        public RnetSerialHandler() : base("RnetSerialHandler") { }

        protected override void SetBaudrate(int baudrate)
        {
            _portHandler.SetBaudrate(baudrate);
        }

        /// <summary>
        /// Reopening is skipped only when the same port name (compared case-insensitively) is open
        /// and both receive and send flags are still set. Otherwise the port is closed and reopened
        /// from scratch.
        /// </summary>
        public override void OpenPort(string serialPortName, bool verifyConnection)
        {
            VerifyConnection = verifyConnection;

            if (Connected && _portHandler.PortName.Equals(serialPortName, StringComparison.InvariantCultureIgnoreCase) && ContinueReceiving && ContinueSending)
            {
                LogHandler.Log("{0} already open", serialPortName);

                if (verifyConnection)
                    ReadSerialNumber(value =>
                    {
                        TriggerConnectionStateEvent(true);
                        ConnectionStatus = ConnectionStatus.Running;
                    }, () => TriggerConnectionStateEvent(false));
                else
                {
                    TriggerConnectionStateEvent(true);
                    ConnectionStatus = ConnectionStatus.Running;
                }
            }
            else
            {
                try
                {
                    Close(false);
                    // The port is opened at BaudrateMaster with no parity, 8 data bits and one
                    // stop bit. DTR is then forced low and stale input discarded before the base
                    // Open starts talking.
                    _portHandler.Open(serialPortName, BaudrateMaster, false, Parity.None, 8, StopBits.One, "\r\n");
                    _portHandler.DtrEnable = false;
                    _portHandler.DiscardInBuffer();
                    Open(verifyConnection);
                }
                catch (Exception e)
                {
                    LogHandler.Log(e.ToString());
                    // The second argument distinguishes this failure-to-open case from the plain
                    // false reports elsewhere.
                    TriggerConnectionStateEvent(false, true);
                }
            }
        }

        protected override void CloseConnection()
        {
            _portHandler.Close();
            ConnectionStatus = ConnectionStatus.Unknown;
        }

        /// <summary>
        /// Soft reset first. If the reset command fails, or when waitForRunning is set and the
        /// running state never arrives, it escalates to ResetMasterHard with the same callbacks.
        /// </summary>
        public override void ResetMaster(bool waitForRunning, Action success = null, Action failure = null)
        {
            if (Connected)
            {
                // Old bytes are dropped under the same lock other users take, so the wait after
                // the reset only sees new replies.
                lock (_allReceivedBytes) { _allReceivedBytes.Clear(); }
                KeepReceiving = waitForRunning;
                ResetMaster(delegate(byte[] bytes)
                {
                    if (waitForRunning)
                        WaitForRunning(success, () => ResetMasterHard(waitForRunning, success, failure));
                    else
                        success.Execute();
                }, delegate
                {
                    KeepReceiving = false;
                    ResetMasterHard(waitForRunning, success, failure);
                });
            }
            else 
                failure.Execute();
        }

        /// <summary>
        /// Pulses DTR high for 250 ms to reset the master. A high CTS is treated as an immediate
        /// failure, and any exception clears KeepReceiving before failure runs.
        /// </summary>
        public override void ResetMasterHard(bool waitForRunning, Action success, Action failure)
        {
            LogHandler.Log("Resetting the Master hard...");
            if (Connected)
            {
                try
                {
                    if (_portHandler.CtsHolding)
                    {
                        failure.Execute();
                        return;
                    }

                    _portHandler.DtrEnable = true;
                    Thread.Sleep(250);
                    // The receive buffer is cleared while DTR is still high, so anything
                    // WaitForRunning later examines arrived after the pulse.
                    lock (_allReceivedBytes) { _allReceivedBytes.Clear(); }
                    KeepReceiving = waitForRunning;
                    _portHandler.DtrEnable = false;

                    if (waitForRunning)
                        WaitForRunning(success, failure);
                    else
                        success.Execute();
                }
                catch (Exception)
                {
                    KeepReceiving = false;
                    failure.Execute();
                }
            }
            else
                failure.Execute();
        }

        #endregion

        #region protected

        /// <summary>
        /// Bytes are dropped silently when the port is closed, when CTS is high, or when Write
        /// throws; callers get no indication.
        /// </summary>
        protected override void SendBytes(byte[] bytes)
        {
            if (!Connected) return;

            try
            {
                if(!_portHandler.CtsHolding)
                    _portHandler.Write(bytes);
            }
            catch (Exception) { }
        }

        protected override byte[] ReceiveBytes(int amount = 0)
        {
            if (!Connected) return new byte[]{};

            // An amount of 0 means "everything currently waiting". For example, with 12 bytes in
            // the driver buffer it reads 12.
            if (amount == 0)
                amount = BytesToRead();

            return _portHandler.Read(amount);
        }

        protected override void DiscardInBuffer()
        {
            _portHandler.DiscardInBuffer();
        }

        protected override int BytesToRead()
        {
            if (!Connected) return 0;
            return _portHandler.BytesToRead;
        }

        /// <summary>
        /// Each pass raises ConnectionCounter. With MaxRetries = 3, passes 1 to 3 may each sleep 1
        /// s while the port is closed, and pass 4 closes the port and reports false.
        /// </summary>
        protected override void CheckConnectionLoop()
        {
            ConnectionStatus = ConnectionStatus.Unknown;

            ConnectionCounter = 0;
            while (ContinueConnecting && ConnectionStatus != ConnectionStatus.Running)
            {
                ConnectionCounter++;
                if (ConnectionCounter > MaxRetries)
                {
                    LogHandler.Log("Could not connect to the port");
                    try
                    {
                        Close(false);
                    } catch (Exception e) {
                        LogHandler.Log(e.ToString());
                    }
                    TriggerConnectionStateEvent(false);
                    return;
                }

                if (!Connected) Thread.Sleep(1000);
                else
                {
                    // Without verification, an open port counts as a working connection.
                    if (!VerifyConnection)
                    {
                        TriggerConnectionStateEvent(true);
                        ConnectionStatus = ConnectionStatus.Running;
                        return;
                    }

                    // Returns right after starting the serial-number read, so the final result
                    // reaches listeners only through these callbacks. On failure, DTR is pulsed
                    // for 100 ms and the read retried once after a 1 s pause. A second failure
                    // closes the port and reports false.
                    ReadSerialNumber(value =>
                    {
                        TriggerConnectionStateEvent(true);
                        ConnectionStatus = ConnectionStatus.Running;
                    }, delegate
                    {
                        try
                        {
                            _portHandler.DtrEnable = true;
                            Thread.Sleep(100);
                            _portHandler.DtrEnable = false;
                            Thread.Sleep(1000);
                        }
                        catch (Exception e)
                        {
                            LogHandler.Log(e.ToString());
                        }

                        ReadSerialNumber(value =>
                        {
                            TriggerConnectionStateEvent(true);
                            ConnectionStatus = ConnectionStatus.Running;
                        }, delegate
                        {
                            try {
                                Close(false);
                            } catch (Exception e) {
                                LogHandler.Log(e.ToString());
                            }
                            TriggerConnectionStateEvent(false);
                        });
                    });
                    return;
                }
            }
            // Reached when the loop condition fails, for example after ContinueConnecting is
            // cleared; the logged value shows which flag stopped it.
            LogHandler.Log("Could not connect to the port ({0})", ContinueConnecting);
            try
            {
                Close(false);
            } catch (Exception e) {
                LogHandler.Log(e.ToString());
            }
            TriggerConnectionStateEvent(false);
        }
        #endregion
    }
}
