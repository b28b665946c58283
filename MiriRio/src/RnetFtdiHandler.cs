/*
 * Implements the handler interface over a serial link to a master module. Each protocol request is
 * built as a context-specific composite TLV tagged HandleCommand, holding a command id and its
 * arguments. It is followed by a checksum TLV computed over that composite's bytes, and the packet
 * is queued on the single TlvHandler. TlvHandler sends the bytes through the module handler and
 * gets the received bytes through FtdiHandler_ReceivedEvent, which Open subscribes and Close
 * removes, so responses are only handled between those two calls. Results come back through
 * success and failure callbacks rather than return values, and many interface members just call
 * failure without sending anything.
 */
using FENLANEX.RNetInterface;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Windows.Forms;

namespace MiriRio
{
    /// <summary>
    /// The new serial port implementation - it handles open/close/read/write/reset/reboot etc.
    /// </summary>
	[ClassName("RnetFtdiHandler")]
	public class RnetFtdiHandler : IRnetHandler
    {
        #region Constants, enums, delegates and variables

        /// <summary>
        /// Command codes placed as the first element inside the HandleCommand composite. Every
        /// response handler below decodes the reply and requires its first element to echo the same
        /// code, so changing a value here changes both the request and that check.
        /// </summary>
        public enum CommandIds
        {
            /// <summary>
            /// Request - no data 
            /// Response - Status info composite
            /// </summary>
            GetStatusInfo = 0,

            /// <summary>
            /// Request - no data 
            /// Response - Configuration info composite
            /// </summary>
            GetConfigurationInfo = 1,

            /// <summary>
            /// Request - File id, file data
            /// Response - Success (0) / Error, File Id, Checksum
            /// </summary>
            WriteFile = 2,

            /// <summary>
            /// Request - File id
            /// Response - Success (0) / Error, Data, Checksum
            /// </summary>
            ReadFile = 3,

            /// <summary>
            /// Request - Parameter 1 first, Parameter 1 last
            ///           Parameter Id, Length, Parameter Data  - * Number of Parameters
            /// Response - Success (0) / Error, Optional number of the failing parameter
            /// </summary>
            ParametersWrite = 4,

            /// <summary>
            /// Request - Parameter 1 first, Last parameter
            /// Response - Response composite
            ///            Next parameter Id, Length, Parameter data  - * Number of Parameters
            /// </summary>
            ParametersRead = 5,

            /// <summary>
            /// Request - Parameter 1 first, Parameter 1 last
            ///           Parameter Id, Length, Parameter Data  - * Number of Parameters
            /// Response - Success (0) / Error, Optional number of the failing parameter
            /// </summary>
            ParameterWrite = 6,

            /// <summary>
            /// Request - Parameter 1 first, Last parameter
            /// Response - Response composite
            ///            Next parameter Id, Length, Parameter data  - * Number of Parameters
            /// </summary>
            ParameterRead = 7,

            /// <summary>
            /// Request - If this command can be sent the ICS4 will enter configuration mode. 
            /// Response - Response composite
            ///            Success (0) / Error, Seat Mode
            /// </summary>
            SeatMode = 8,
        }

        /// <summary>
        /// File ids sent as the second element of WriteFile and ReadFile requests. The names below
        /// FirmwarePackage are aliases, so they produce exactly the same id on the wire as the
        /// member they are set to.
        /// </summary>
        public enum IcsFiles
        {
            /// <summary>
            /// RF3 parameter file
            /// </summary>
            PlugAndPlay = 0x0b,
            /// <summary>
            /// Firmware file
            /// </summary>
            FirmwarePackage = 0x81,
            /// <summary>
            /// The names the program gives these two files: the plug-and-play file (written from
            /// the configuration, read back to verify it and to back the system up) and the
            /// firmware package (uploaded, and read for the backup).
            /// </summary>
            FileMaster = PlugAndPlay,
            uPNP = PlugAndPlay,
            PluginPnpFile = PlugAndPlay,
            /// <summary>
            /// FileMasterLower and FirmwareFile both equal FirmwarePackage (0x81), so casts and
            /// comparisons cannot tell them apart. Calling ToString on such a value may return any
            /// of the names that share it.
            /// </summary>
            FileMasterLower = FirmwarePackage,
            FirmwareFile = FirmwarePackage,
        }

        /// <summary>
        /// Type codes carried as the second element of a parameter entry.
        /// ReadWheelchairSerialNumber compares against Uint32 (6), while ReadSeatingType and
        /// ReadChassisType compare against the literal 2, which is Uint8's value here. Renumbering
        /// a member would break those checks.
        /// </summary>
        public enum ParameterTypes
        {
            Void = 0,
            Int8 = 1,
            Uint8 = 2,
            Int16 = 3,
            Uint16 = 4,
            Int32 = 5,
            Uint32 = 6,
            Float32 = 7,
            Int8Array = 8,
            Uint8Array = 9,
            Int16Array = 10,
            Uint16Array = 11,
            Int32Array = 12,
            Uint32Array = 13,
            Float32Array = 14,
            Int8Matrix = 15,
            Uint8Matrix = 16,
            Int16Matrix = 17,
            Uint16Matrix = 18,
            Int32Matrix = 19,
            Uint32Matrix = 20,
            Float32Matrix = 21,
            // The ICS3 value and structure types of the program's settings, numbered on.
            ArrayBoolean = 22,
            Backlight = 23,
            Bool = 24,
            Boolean = 25,
            Double = 26,
            DrivingProgram = 27,
            IcsInt16 = 28,
            IcsInt16Array = 29,
            IcsSpecial8x2 = 30,
            IcsSpecial8x2Array = 31,
            IcsUInt16 = 32,
            IcsUInt16Array = 33,
            IcsUInt8 = 34,
            LcPortConfig = 35,
            MatrixBoolean = 36,
            MaxSpeedInc = 37,
            MotorConfig = 38,
            String128 = 39,
            TimeController = 40,
            Tsb2Settings = 41,
            Unknown = 42,
            Int16_Array9_StructAssending = 43,
            Int16_Array15_Structure8x2 = 44,
            Int16_Array9_2_Structure_8x2_Array = 45,
            Double_Int16_Array10_Structure_8x2_Array = 46,
        }

        public enum Axises
        {
            /// <summary>
            /// Members after Lift are numbered implicitly in order: Sequence0 is 15, Memory0 is 25
            /// and Undefined is 39. Inserting a member in the middle renumbers everything after it.
            /// </summary>
            Lift = 0,
            Back,
            Tilt,
            Leg,
            LegRight,
            LegLeft,
            ArtLegs,
            ArtLegRight,
            ArtLegLeft,
            StandA,
            StandB,
            ModelSpecific1,
            ModelSpecific2,
            ModelSpecific3,
            ModelSpecific4,
            Sequence0,
            Sequence1,
            Sequence2,
            Sequence3,
            Sequence4,
            Sequence5,
            Sequence6,
            Sequence7,
            Sequence8,
            Sequence9,
            Memory0,
            Memory1,
            Memory2,
            Memory3,
            Memory4,
            Memory5,
            Memory6,
			Memory7,
			Memory8,
			Memory9,
			LrPage,
			MemPage,
			MemSaveEnable,
			MemExit,
			Undefined,
		}

		/// <summary>
		/// Raised with (connected, error) by TriggerConnectionStateEvent. In this class the calls
		/// come from OpenPort and Close, and all of them pass false for error.
		/// </summary>
		public event Delegates.Generic<bool, bool> ConnectionEvent;
        public event Delegates.Generic<int, int> ProgramProgressEvent;

        // Protected class variables
        protected string Name { get; set; }

        // The interface variables
        protected bool IsOpen { get; private set; }

        /// <summary>
        /// Set from Open's argument, but only when Open actually runs. OpenPort always opens with
        /// false.
        /// </summary>
        protected bool VerifyConnection { get; set; }

        /// <summary>
        /// Is frame sender loop running
        /// </summary>
        public bool Running { get; private set; }

        /// <summary>
        /// Connected follows the module's serial number, not IsOpen, so it can be true while this
        /// handler is closed. Close and OpenPort both decide what to do from it.
        /// </summary>
        public bool Connected { get { return FtdiHandler.Ics4MasterModuleHandler.SerialNumber.IsNotNullOrEmpty(); } }

        /// It is the buffer used for transmitting and receiving packages

        private TlvHandler _tlvHandler = null;
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public RnetFtdiHandler()
        {
            // Name is fixed here and is not changed anywhere else in this class.
            Name = "RnetFtdiHandler";
            _tlvHandler = new TlvHandler();
            // Default packet and timeout limits, passed unchanged to TlvHandler. Initialize
            // overwrites all four of them.
            _tlvHandler.MaxSentPackets = 2;
            _tlvHandler.MaxSendRetries = 1;
            _tlvHandler.TimeoutPackage = 2000;
            _tlvHandler.TimeoutSegment = 250;
            _tlvHandler.SendBytes = bytes =>
            {
                // TlvHandler hands over a byte sequence, which is copied into an array for the
                // module's Send. The second argument is always 0 here.
                FtdiHandler.Ics4MasterModuleHandler.Send(bytes.ToArray(), 0);
            };
        }

        #region Interface methods

        /// <summary>
        /// Opens the com port if it's not already open.
        /// </summary>
        public void Open(bool verifyConnection = true)
        {
            // A repeated Open returns at once, so a second call does not update VerifyConnection
            // and does not reopen TlvHandler.
            if (IsOpen)
                return;

			VerifyConnection = verifyConnection;

            // Removing the handler before adding it keeps exactly one subscription, even after an
            // earlier Close or Open. Two subscriptions would feed every received chunk into
            // TlvHandler twice.
            FtdiHandler.Ics4MasterModuleHandler.ReceivedEvent -= FtdiHandler_ReceivedEvent;
            FtdiHandler.Ics4MasterModuleHandler.ReceivedEvent += FtdiHandler_ReceivedEvent;

            // TlvHandler is opened before IsOpen is set, so IsOpen is only true once the engine
            // has been started.
            _tlvHandler.Open();

            IsOpen = true;
        }

        /// <summary>
        /// Closes the com port if it's open.
        /// </summary>
        public void Close(bool triggerConnectionEvent, bool resetMaster, bool closeThreads = false)
        {
            // Close has no IsOpen guard, so every call clears the flag, removes the handler and
            // closes TlvHandler again. In C#, removing a handler that is not attached has no
            // effect.
            IsOpen = false;

            FtdiHandler.Ics4MasterModuleHandler.ReceivedEvent -= FtdiHandler_ReceivedEvent;

            _tlvHandler.Close(closeThreads);

			// The connection event and the master reset only happen while the module still reports
			// a serial number. With an empty serial number, both are skipped even when requested.
			if (Connected)
			{
				if (triggerConnectionEvent)
					TriggerConnectionStateEvent(false, false);

				// Runs a full reset (not soft-only) with the device reset flag set, the same call
				// that ResetMaster and ResetMasterHard make.
				if (resetMaster)
                    FtdiHandler.Ics4MasterModuleHandler.Reset(false, true);
            }
        }

		#endregion //Interface methods

		#region Exposed methods

		/// <summary>
		/// serialPortName and verifyConnection are not used. The link counts as connected only when
		/// the module reports a serial number; otherwise the handler is closed again and a
		/// disconnected event is raised. The module is opened first where it is not open yet, as it
		/// may have been plugged in after start-up.
		/// </summary>
		public void OpenPort(string serialPortName, bool verifyConnection)
        {
            // The module is opened first so that its serial number is available for the Connected
            // check below. Open(false) does nothing if this handler is already open.
            FtdiHandler.Ics4MasterModuleHandler.Open();
            Open(false);

            // Connected: report the link as up and keep the handler open.
            if (Connected)
            {
                TriggerConnectionStateEvent(true, false);
                return;
            }

            // Not connected: the handler is closed without an event or reset, and a single
            // disconnected event is then raised here instead.
            Close(false, false, false);

            TriggerConnectionStateEvent(false, false);
        }

        /// <summary>
        /// Receives byte array from com port and decides what to do with it.
        /// </summary>
        private void FtdiHandler_ReceivedEvent(byte[] bytes)
        {
            // Raw chunks are passed on exactly as they arrive. TlvHandler assembles them into
            // packets and calls the callback that belongs to each one.
            _tlvHandler.HandleReceivedBytes(bytes);
        }

        /// <summary>
        /// Maps the two known statuses to text. Any other ConnectionStatus value gives an empty
        /// string.
        /// </summary>
        protected string GetStatusString(ConnectionStatus status)
        {
            switch(status)
            {
                case ConnectionStatus.NotConnected:
                    return "Not connected";

                case ConnectionStatus.Connected:
                    return "Connected";

                default:
                    return string.Empty;
            }
        }

        private void TriggerConnectionStateEvent(bool connected, bool error)
        {
            // The null check means raising the event with no subscribers does nothing instead of
            // throwing.
            if (ConnectionEvent != null)
                ConnectionEvent(connected, error);
        }

		#endregion //Exposed methods

		#region IRnetHandler methods

        /// <summary>
        /// Replaces the constructor's four defaults on the shared TlvHandler, so later requests use
        /// the new values.
        /// </summary>
        public void Initialize(int maxSentPackets, int maxSendRetries, int timeoutPackage, int timeoutSegment)
        {
            _tlvHandler.MaxSentPackets = maxSentPackets;
            _tlvHandler.MaxSendRetries = maxSendRetries;
            _tlvHandler.TimeoutPackage = timeoutPackage;
            _tlvHandler.TimeoutSegment = timeoutSegment;
        }

        /// <summary>
        /// Resetting the master unit.
        /// </summary>
        public void ResetMaster(bool waitForRunning, Action success = null, Action failure = null)
        {
            // The success callback runs as soon as Reset returns, and failure is not called from
            // this method.
            FtdiHandler.Ics4MasterModuleHandler.Reset(softResetOnly: false, deviceReset: true);
            success.Execute();
        }

        /// <summary>
        /// Used to reset the master hard.
        /// </summary>
        public void ResetMasterHard(bool waitForRunning, Action success, Action failure)
        {
            // This is the same reset call as in ResetMaster, so a hard and a normal master reset
            // do the same thing here.
            FtdiHandler.Ics4MasterModuleHandler.Reset(softResetOnly: false, deviceReset: true);
            success.Execute();
        }

        /// <summary>
        /// Not supported - always reports failure.
        /// </summary>
        public void WriteSettingInt(SettingId settingId, ushort val, byte x, byte y, Action success, Action failure)
        {
            failure.Execute();
        }

        /// <summary>
        /// Not supported - always reports failure.
        /// </summary>
        public void ReadSettingInt(SettingId settingId, byte x, byte y, Action<ushort> success, Action failure)
        {
            failure.Execute();
        }

        /// <summary>
        /// Not supported - always reports failure.
        /// </summary>
        public void ReadLiveValue(SettingId settingId, byte x, byte y, Action<ushort> success, Action failure)
        {
            failure.Execute();
        }

        public void ReadWheelchairSerialNumber(Action<string> success, Action failure)
        {
            // The parameter entry must decode into three elements: echoed id, type code and value.
            // The id must match and the type must be Uint32. The value is then given back as
            // decimal text, e.g. 12345 becomes "12345".
            const uint id = (uint)Ics4FixParameterIds.WheelchairSerialNumber;
            ReadParameter(id, (entry) =>
            {
                var failureOccured = false;
                var entries = entry.Entries(ref failureOccured);
                // Any decode error, or an element count other than three, is logged and reported
                // as failure.
                if (failureOccured || entries.Count != 3)
                {
                    LogHandler.Log($"Could not read parameter {id.ToHexString(true)}");
                    failure.Execute();
                    return;
                }

                // Rejects an entry whose id or type code does not match, so a value for some other
                // parameter is never passed on.
                if (entries[0].CreateUnsignedIntValue() != id
                    || entries[1].CreateUnsignedIntValue() != (uint)ParameterTypes.Uint32)
                {
                    LogHandler.Log($"Could not read parameter {id.ToHexString(true)}");
                    failure.Execute();
                    return;
                }

                success.Execute(entries[2].CreateUnsignedIntValue().ToString());
            }, failure);
        }

        public void WriteWheelchairSerialNumber(string serialNumber, Action action)
        {
            // The single action runs whether the write works or not, and the dongle flag is
            // dropped.
            WriteWheelchairSerialNumber(serialNumber, action, (dongleNotConnected) =>
            {
                action.Execute();
            });
        }

        public void WriteWheelchairSerialNumber(string serialNumber, Action success, Action<bool> failure)
        {
            int serial;
            // Only non-negative values that fit in an int are accepted. "abc", "-1" and
            // "3000000000" (above int.MaxValue) all fail here with the dongle flag false, and
            // nothing is sent.
            if (!int.TryParse(serialNumber, out serial) || serial < 0)
            {
                LogHandler.Log("Incorrect wheelchair serialnumber format: {0}", serialNumber);
                failure.Execute(false);
                return;
            }

            var parameters = new List<TlvEntry>();
            // The parsed int is written as a one-entry parameter list, with the type code Uint32.
            parameters.Add(TlvEntry.CreateParameterTlv(
                (uint)Ics4FixParameterIds.WheelchairSerialNumber,
                ParameterTypes.Uint32,
                serial));

            // WriteParameters' message text is dropped, and only the dongle-not-connected flag is
            // passed on.
            WriteParameters(parameters, success, (message, dongleNotConnetced) =>
            {
                failure.Execute(dongleNotConnetced);
            });
        }

        public void ReadStoredConfigFile(Action<string> success, Action failure)
        {
            failure.Execute();
        }

        public void WriteStoredConfigFile(string configFile, Action action)
        {
            // The same action serves as both success and failure, and the three-argument overload
            // below calls failure, so the action runs once.
            WriteStoredConfigFile(configFile, action, action);
        }

        public void WriteStoredConfigFile(string configFile, Action success, Action failure)
        {
            failure.Execute();
        }

        public void ReadSeatingType(Action<ushort> success, Action failure)
        {
            // Same entry layout as the serial number read, but the type code must be 2 (Uint8).
            // The value is cast to ushort, so any higher bits would be dropped, e.g. 70000 would
            // become 4464.
            const uint id = (uint)Ics4FixParameterIds.SeatingType;
            ReadParameter(id, (entry) =>
            {
                var failureOccured = false;
                var entries = entry.Entries(ref failureOccured);
                if (failureOccured || entries.Count != 3)
                {
                    LogHandler.Log($"Could not read parameter {id.ToHexString(true)}");
                    failure.Execute();
                    return;
                }

                // The id echo and type checks keep a mismatched entry from being read as the
                // seating type.
                if (entries[0].CreateUnsignedIntValue() != id
                    || entries[1].CreateUnsignedIntValue() != 2u)
                {
                        LogHandler.Log($"Could not read parameter {id.ToHexString(true)}");
                    failure.Execute();
                    return;
                }

                success.Execute((ushort)entries[2].CreateUnsignedIntValue());
            }, failure);
        }

        public void WriteSeatingType(ushort value, Action success, Action failure)
        {
           failure.Execute();
        }

        public void ReadChassisType(Action<ushort> success, Action failure)
        {
            // Same decoding as ReadSeatingType, but for the chassis type id, with the type code 2
            // and a cast to ushort.
            const uint id = (uint)Ics4FixParameterIds.ChassisType;
            ReadParameter(id, (entry) =>
            {
                var failureOccured = false;
                var entries = entry.Entries(ref failureOccured);
                if (failureOccured || entries.Count != 3)
                {
                    LogHandler.Log($"Could not read parameter {id.ToHexString(true)}");
                    failure.Execute();
                    return;
                }

                if (entries[0].CreateUnsignedIntValue() != id
                    || entries[1].CreateUnsignedIntValue() != 2u)
                {
                    LogHandler.Log($"Could not read parameter {id.ToHexString(true)}");
                    failure.Execute();
                    return;
                }

                success.Execute((ushort)entries[2].CreateUnsignedIntValue());
            }, failure);
        }

        public void WriteChassisType(ushort value, Action success, Action failure)
        {
            failure.Execute();
        }

        public void ReadLatchedDrive(Action<ushort> success, Action failure)
        {
            failure.Execute();
        }

        public void ReadHistory(bool readAll, Action<List<string>> success, Action failure)
        {
            failure.Execute();
        }

        public void WriteHistory(List<string> history, Action success, Action failure)
        {
            failure.Execute();
        }

        public void ReadSettingsDownloaded(Action<ushort> success, Action failure)
        {
            failure.Execute();
        }

        public void WriteSettingsDownloaded(ushort value, Action success, Action failure)
        {
            failure.Execute();
        }

        public void ReadNodeInfo(int id, Action<ushort> success, Action failure)
        {
            failure.Execute();
        }

        public void WriteNodeInfo(int id, ushort value, Action success, Action failure)
        {
            failure.Execute();
        }

        public void ReadNodeRequired(int id, Action<ushort> success, Action failure)
        {
            failure.Execute();
        }

        public void WriteNodeRequired(int id, ushort value, Action success, Action failure)
        {
            failure.Execute();
        }

        public void ReadNodeErrorMask(int id, Action<ushort> success, Action failure)
        {
            failure.Execute();
        }

        /// <summary>
        /// Write custom parameter.
        /// </summary>
        public void WriteParameter(SystemId sid, byte nr, byte[] data, Action success, Action failure)
        {
            failure.Execute();
        }

        public void WriteParameter2Bytes(SystemId sid, byte nr, ushort val, Action success, Action failure)
        {
            failure.Execute();
        }

        public void WriteParameter3Bytes(SystemId sid, byte nr, uint val, Action success, Action failure)
        {
            failure.Execute();
        }

        public void ReadParameterByte(SystemId sid, byte nr, Action<byte> success, Action failure)
        {
            failure.Execute();
        }

        public void ReadParameter2BytesAsByteArray(SystemId sid, byte nr, Action<byte[]> success, Action failure)
        {
            failure.Execute();
        }

        public void ReadParameter2BytesAsInt(SystemId sid, byte nr, Action<ushort> success, Action failure)
        {
            failure.Execute();
        }


        public void ReadParameter3BytesAsByteArray(SystemId sid, byte nr, Action<byte[]> success, Action failure)
        {
            failure.Execute();
        }

        public void ReadParameter3BytesAsInt(SystemId sid, byte nr, Action<uint> success, Action failure)
        {
            failure.Execute();
        }

        public void ReadParameter(SystemId sid, byte nr, byte length, Action<byte[]> success, Action failure)
        {
            failure.Execute();
        }


        public void ReadUribVersion(byte parameterId, Action<double> success, Action failure)
        {
            failure.Execute();
        }

        public void ReadSerialNumber(Action<uint> success, Action failure)
        {
			// The request goes through the handler held by ConnectionHandler rather than through
			// this instance. The module's serial number is taken from the configuration info
			// reply.
			ConnectionHandler.RnetFtdiHandler.ReadConfigurationInfo((status) =>
			{
				success.Execute(status.SerialNumber);
			}, failure);
		}


        public void ReadSerialNumber(int sid, Action<uint> success, Action failure)
        {
            failure.Execute();
        }

        public void WriteSerialNumber(uint serial, Action actionDone)
        {
            // The callback runs straight away, and nothing is sent to the module.
            actionDone.Execute();
        }

        public void WriteSerialNumber(uint serial, Action success, Action failure)
        {
            failure.Execute();
        }


        public void WriteSerialNumber(int sid, uint serial, Action success, Action failure)
        {
            failure.Execute();
        }

        /// <summary>
        /// The master module's serial number is parameter 256 (see ReadSerialNumbers).
        /// </summary>
        public void WriteMasterSerialNumber(long serial, Action success, Action<bool> failure)
        {
            // The long is cast to int before encoding. In an unchecked context only the low 32
            // bits are kept, e.g. 4294967295 becomes -1. The failure message is logged here, and
            // only the dongle flag is passed on.
            WriteParameters(new List<TlvEntry> { TlvEntry.CreateParameterTlv(256, ParameterTypes.Uint32, (int)serial) }, success, (message, dongleNotConnected) =>
            {
                LogHandler.Log("Could not write the master serial number: {0}", message);
                failure.Execute(dongleNotConnected);
            });
        }

        /// <summary>
        /// Parameters 256 and 257 hold the master and wheelchair serial numbers (ReadSerialNumbers);
        /// the nodes behind an ICS4 master have no serial number parameter to write.
        /// </summary>
        public void WriteNodeSerialNumber(int sid, long serial, Action success, Action failure)
        {
            // Nothing is sent, and the caller gets failure after the log line.
            LogHandler.Log("No serial number parameter for node {0} on ICS4", sid);
            failure.Execute();
        }

        /// <summary>
        /// ICS4 nodes are not addressed by system ids, so there is no address to reset.
        /// </summary>
        public void ResetNodeAddress(byte nodeTypeId, Action actionDone)
        {
            LogHandler.Log("No node address to reset on ICS4 (node type {0})", nodeTypeId);
            // actionDone runs after the log line without anything being sent.
            actionDone.Execute();
        }

        public void WriteMasterDownloaded(bool masterDownloaded, bool nodesDownloaded, Action actionDone)
        {
            // Builds bit flags: master gives 1, nodes give 2, and both give 3.
            // WriteSettingsDownloaded calls its failure argument, which is actionDone here, so
            // actionDone runs once in every case.
            WriteSettingsDownloaded((ushort)((masterDownloaded ? 1 : 0) | (nodesDownloaded ? 2 : 0)), actionDone, actionDone);
        }


        /// <summary>
        /// Read FW revision number.
        /// </summary>
        public void ReadFirmwareRevision(Action<ushort> success, Action failure)
        {
			// Get version
			ConnectionHandler.RnetFtdiHandler.ReadConfigurationInfo((status) =>
			{
				// The configuration reply's Version is cast to ushort before it is handed back.
				success.Execute((ushort)status.Version);
			}, failure);
		}

        /// <summary>
        /// Read FW revision number.
        /// </summary>
        public void ReadFirmwareRevision(int sid, Action<ushort> success, Action failure)
        {
            failure.Execute();
        }


        public void ReadModelRevision(Action<ushort> success, Action failure)
        {
			// Get version
			ConnectionHandler.RnetFtdiHandler.ReadConfigurationInfo((status) =>
			{
				// The model revision is taken from the configuration reply's SeatPluginVersion,
				// cast to ushort.
				success.Execute((ushort)status.SeatPluginVersion);
			}, failure);
		}


        public void ReadUiRevision(Action<ushort> success, Action failure)
        {
			// Gives 0 straight away, without sending any request.
			success.Execute((ushort)0);
		}


        /// <summary>
        /// Read Node type.
        /// </summary>
        public void ReadNodeType(int sid, Action<byte> success, Action failure)
        {
            failure.Execute();
        }

        public void ReadActuatorType(int sid, Action<ushort> success, Action failure)
        {
            failure.Execute();
        }

        public void WriteActuatorType(int sid, ushort value, Action success, Action failure)
        {
            failure.Execute();
        }


        public void ReadFunctionId(int sid, Action<byte> success, Action failure)
        {
            failure.Execute();
        }


        public void WriteFunctionId(int sid, byte value, Action success, Action failure)
        {
            failure.Execute();
        }

        public void WriteParameterListEntry(Node node, int headerLength, Action success, Action failure)
        {
            failure.Execute();

        }


        public void WriteParameterListEntry(
                                    byte functionId,
                                    byte functionTypeId,
                                    byte actuatorTypeId,
                                    byte parameterId,
                                    byte length,
                                    uint parameterValue,
                                    Action success,
                                    Action failure)
        {
            failure.Execute();
        }


        public void ReadParameterListEntry(
                                    byte functionId,
                                    byte functionTypeId,
                                    byte actuatorTypeId,
                                    Action<Node> success,
                                    Action failure)
        {
            failure.Execute();

        }


        public void ClearParameterList(Action action)
        {
            // The same action is passed for success and failure, so it runs once whichever way the
            // overload below ends.
            ClearParameterList(
                 action,
                 action);

        }


        public void ClearParameterList(
                                    Action success,
                                    Action failure)
        {
            failure.Execute();

        }


        public void ClearSystemId(Action<byte[]> success, Action failure)
        {
            failure.Execute();

        }



        public void WriteConfigurationMode(bool active, Action action)
        {
            // Whether the mode actually changed is dropped, and the action runs on success and on
            // failure alike.
            WriteConfigurationMode(active, (modeChanged) =>
            {
                action.Execute();
            }, action);
        }


        public void WriteConfigurationMode(bool active, Action<bool> success, Action failure)
        {
            // Requests are only queued when ConnectionHandler reports the module connection and
            // the module has a non-empty serial number. Otherwise failure runs at once.
            if (!ConnectionHandler.ConnectedToIcs4
                || FtdiHandler.Ics4MasterModuleHandler.SerialNumber.IsNullOrEmpty())
            {
                LogHandler.Log("Not connected");
                failure.Execute();
                return;
            }

            var command = TlvEntry.CreateUnsignedIntTlv((uint)CommandIds.SeatMode);
            // The mode is sent as 1 to enter configuration mode and 0 to return to normal mode.
            var mode = TlvEntry.CreateUnsignedIntTlv((uint)(active ? 1 : 0));

            // The composite holds the command id followed by the mode value. Its encoded bytes are
            // hashed next, so the order of the concatenation matters.
            var data = new TlvEntry(
                TlvIdentifierClass.ContextSpecific,
                TlvIdentifierMeaning.Composite,
                (byte)Ics4CommandNumbers.HandleCommand,
                command.ToBytes().Concat(mode.ToBytes()).ToList());

            // The checksum is computed over the whole encoded composite, header included, and sent
            // as a separate TLV after it.
            var icsChecksum = TlvEntry.CreateUnsignedIntTlv(ChecksumMethods.GetIcs4PacketChecksum(data.ToBytes()));

            _tlvHandler.AddPacketToSendBuffer(new PacketTlv(
                data.ToBytes().Concat(icsChecksum.ToBytes()).ToList(),
                (entries) =>
                {
                    // A valid reply has exactly two top-level entries: the answer composite and
                    // its checksum, which VerifyChecksum checks against each other.
                    if (entries.Count != 2 || !TlvEntry.VerifyChecksum(entries))
                    {
                        LogHandler.Log("Invalid response");
                        failure.Execute();
                        return;
                    }

                    var failureOccured = false;
                    var answer = entries[0].Entries(ref failureOccured);
                    // The answer must have exactly two elements: the echoed SeatMode code and a
                    // status value.
                    if (failureOccured || answer.Count != 2 || answer[0].CreateUnsignedIntValue() !=
                        (uint)CommandIds.SeatMode)
                    {
                        LogHandler.Log("Invalid response");
                        failure.Execute();
                        return;
                    }

                    var status = answer[1].CreateUnsignedIntValue();
                    // Status 0 means the mode changed, giving success(true). Status 2 means the
                    // module was already in that mode, giving success(false). Any other value,
                    // e.g. 1, goes to failure.
                    switch (status)
                    {
                        case 0: LogHandler.Log(active ? "Configuration mode entered" : "Normal mode entered");
                            success.Execute(true);
                            break;
                        case 2: LogHandler.Log(active ? "Already in configuration mode" : "Already in normal mode");
                            success.Execute(false);
                            break;
                        default: LogHandler.Log(active ? "Could not enter configuration mode" : "Could not enter normal mode");
                            failure.Execute();
                            break;
                    }
                },
                failure));
        }


        public void WriteJsmIcon(byte axis, byte iconType, int icon, Action success, Action failure)
        {
            failure.Execute();
        }


        public void UpdateUiChecksum(Action success, Action failure)
        {
           failure.Execute();
        }


        public void ReadBootloader(Action<byte[]> success, Action failure)
        {
            failure.Execute();
        }

        public void DriveNode(SystemId sid, int nr, int data, Action success, Action failure)
        {
            failure.Execute();
        }

        public void WriteCalibrateType(SystemId sid, byte type, Action success, Action failure)
        {
            failure.Execute();
        }


        public void ReadPosition(SystemId sid, Action<short, short> success, Action failure)
        {
            failure.Execute();
        }

        public void ReadPositionAndErrorsFromActuators(Action<Dictionary<short, KeyValuePair<short, short>>> success, Action failure)
        {
            failure.Execute();
        }

        public void ProgramMaster(string file, Action success, Action failure)
        {
            failure.Execute();
        }


        public void ProgramNode(string file, SystemId sid, uint nodeTypeId, Action success, Action failure)
        {
            failure.Execute();
        }


        public void ReadSerialNumbers(Action<uint, uint> success, Action failure)
        {
            // Reads the range 256 to 257 in one request. Each of the two returned entries must
            // decode into three elements, and the third one is the value.
            const uint firstSerialId = 256u;
            const uint secondSerialId = 257u;

            ReadParameters(
                firstSerialId,
                secondSerialId,
                (entries) =>
            {
                if (entries.Count != 2)
                {
                    failure.Execute();
                    return;
                }

                var failureOccured = false;
                var firstSerialNumber = entries[0].Entries(ref failureOccured);
                if (failureOccured || firstSerialNumber.Count != 3)
                {
                    failure.Execute();
                    return;
                }

                // failureOccured is still false here, because the first decode returned early if
                // it had failed.
                var secondSerialNumber = entries[1].Entries(ref failureOccured);
                if (failureOccured || secondSerialNumber.Count != 3)
                {
                    failure.Execute();
                    return;
                }

                var firstSnId = firstSerialNumber[0].CreateUnsignedIntValue();
                var secondSnId = secondSerialNumber[0].CreateUnsignedIntValue();

                // The entries are matched by their echoed ids rather than by position. The result
                // is always (value of 256, value of 257), whatever order the entries arrive in.
                if (firstSnId == firstSerialId
                    && secondSnId == secondSerialId)
                {
                    success.Execute(firstSerialNumber[2].CreateUnsignedIntValue(),
                    secondSerialNumber[2].CreateUnsignedIntValue());
                    return;
                } else if (firstSnId == secondSerialId
                    && secondSnId == firstSerialId)
                {
                    success.Execute(
                        secondSerialNumber[2].CreateUnsignedIntValue(),
                        firstSerialNumber[2].CreateUnsignedIntValue()
                    );
                    return;
                }

                // Any other pair of ids, e.g. two entries both for 256, is reported as failure.
                failure.Execute();
            }, failure);
        }

        public void ReadWheelchairType(Action<uint, uint> success, Action failure)
        {
            // Both type parameters are fetched in one range request. The entries are then matched
            // by id, so the callback always gets (chassis, seating).
            ReadParameters(
                (uint)Ics4FixParameterIds.ChassisType,
                (uint)Ics4FixParameterIds.SeatingType,
                (entries) =>
                {
                    if (entries.Count != 2)
                    {
                        failure.Execute();
                        return;
                    }

                    var failureOccured = false;
                    var chassis = entries[0].Entries(ref failureOccured);
                    if (failureOccured || chassis.Count != 3)
                    {
                        failure.Execute();
                        return;
                    }

                    var seating = entries[1].Entries(ref failureOccured);
                    if (failureOccured || seating.Count != 3)
                    {
                        failure.Execute();
                        return;
                    }

                    var chassisNodeId = chassis[0].CreateUnsignedIntValue();
                    var seatingId = seating[0].CreateUnsignedIntValue();

                    if (chassisNodeId == (uint) Ics4FixParameterIds.ChassisType && seatingId == (uint) Ics4FixParameterIds.SeatingType)
                    {
						success.Execute(chassis[2].CreateUnsignedIntValue(), seating[2].CreateUnsignedIntValue());
                        return;
                    }
                    // Reverse order: the values are swapped so that the chassis value still comes
                    // first.
                    if (chassisNodeId == (uint) Ics4FixParameterIds.SeatingType && seatingId == (uint) Ics4FixParameterIds.ChassisType)
                    {
                        success.Execute(seating[2].CreateUnsignedIntValue(), chassis[2].CreateUnsignedIntValue());
                        return;
                    }

                    failure.Execute();
                }, failure);
            }

        public void ReadStatusInfo(Action<Ics4StatusInformation> success, Action failure)
        {
            // Same connection guard as the other requests, but without a log line.
            if (!ConnectionHandler.ConnectedToIcs4
                || FtdiHandler.Ics4MasterModuleHandler.SerialNumber.IsNullOrEmpty())
            {
                failure.Execute();
                return;
            }

            var command = TlvEntry.CreateUnsignedIntTlv((uint)CommandIds.GetStatusInfo);
            var data = new TlvEntry(
                TlvIdentifierClass.ContextSpecific,
                TlvIdentifierMeaning.Composite,
                (byte)Ics4CommandNumbers.HandleCommand,
                command.ToBytes());

            var icsChecksum = TlvEntry.CreateUnsignedIntTlv(ChecksumMethods.GetIcs4PacketChecksum(data.ToBytes()));

            _tlvHandler.AddPacketToSendBuffer(new PacketTlv(
                data.ToBytes().Concat(icsChecksum.ToBytes()).ToList(),
                (entries) =>
                {
                    if (entries.Count != 2 || !TlvEntry.VerifyChecksum(entries))
                    {
                        failure.Execute();
                        return;
                    }

                    var failureOccured = false;
                    var answer = entries[0].Entries(ref failureOccured);
                    // The answer must be non-empty and start with the echoed GetStatusInfo code.
                    if (failureOccured || answer.Count == 0 || answer[0].CreateUnsignedIntValue() !=
                        (uint)CommandIds.GetStatusInfo)
                    {
                        failure.Execute();
                        return;
                    }

                    // A trailing private-class primitive counts as a status. A non-zero value,
                    // e.g. 3, fails the read, while a reply without that trailer is accepted.
                    if (answer.Count >= 2 && answer.Last().Class == TlvIdentifierClass.Private && !answer.Last().IsComposit &&
                        answer.Last().CreateUnsignedIntValue() != 0)
                    {
                        failure.Execute();
                        return;
                    }

                    // Only the context-specific composites are passed to Ics4StatusInformation.
                    // Its constructor sets failureOccured if it cannot parse them.
                    var status = new Ics4StatusInformation(answer.Where(e => e.IsComposit && e.Class == TlvIdentifierClass.ContextSpecific).ToList(), ref failureOccured);
                    if (failureOccured)
                    {
                        failure.Execute();
                        return;
                    }

                    success.Execute(status);
                },
                failure));
        }
        public void ReadConfigurationInfo(Action<Ics4ConfigurationInformation> success, Action failure)
        {
            // Same guard as ReadStatusInfo. ReadSerialNumber, ReadFirmwareRevision and
            // ReadModelRevision all reach the module through this request.
            if (!ConnectionHandler.ConnectedToIcs4
                || FtdiHandler.Ics4MasterModuleHandler.SerialNumber.IsNullOrEmpty())
            {
                failure.Execute();
                return;
            }

            var command = TlvEntry.CreateUnsignedIntTlv((uint)CommandIds.GetConfigurationInfo);
            var data = new TlvEntry(
                TlvIdentifierClass.ContextSpecific,
                TlvIdentifierMeaning.Composite,
                (byte)Ics4CommandNumbers.HandleCommand,
                command.ToBytes());

            var icsChecksum = TlvEntry.CreateUnsignedIntTlv(ChecksumMethods.GetIcs4PacketChecksum(data.ToBytes()));

            _tlvHandler.AddPacketToSendBuffer(new PacketTlv(
                data.ToBytes().Concat(icsChecksum.ToBytes()).ToList(),
                (entries) =>
                {
                    if (entries.Count != 2 || !TlvEntry.VerifyChecksum(entries))
                    {
                        failure.Execute();
                        return;
                    }

                    var failureOccured = false;
                    var answer = entries[0].Entries(ref failureOccured);
                    if (failureOccured || answer.Count == 0 || answer[0].CreateUnsignedIntValue() !=
                        (uint)CommandIds.GetConfigurationInfo)
                    {
                        failure.Execute();
                        return;
                    }

                    // As in ReadStatusInfo, a non-zero trailing private-class status fails the
                    // read.
                    if (answer.Count >= 2 && answer.Last().Class == TlvIdentifierClass.Private && !answer.Last().IsComposit &&
                        answer.Last().CreateUnsignedIntValue() != 0)
                    {
                        failure.Execute();
                        return;
                    }

                    var seatingInfoTlv = new List<TlvEntry>();
                    foreach (var e in answer)
                    {
                        if (e.IsComposit && e.Class == TlvIdentifierClass.ContextSpecific)
                        {
                            seatingInfoTlv.Add(e);
                        }
                    }
                    // Only the context-specific composites go to Ics4ConfigurationInformation,
                    // which reports parse errors through failureOccured.
                    var info = new Ics4ConfigurationInformation(answer
                            .Where(e => e.IsComposit && e.Class == TlvIdentifierClass.ContextSpecific).ToList(), ref failureOccured);
                    if (failureOccured)
                    {
                        failure.Execute();
                        return;
                    }

                    success.Execute(info);
                },
                failure));
        }

        public void WriteFile(IcsFiles fileId, List<byte> list, Action success, Action failure)
        {
            if (!ConnectionHandler.ConnectedToIcs4
                || FtdiHandler.Ics4MasterModuleHandler.SerialNumber.IsNullOrEmpty())
            {
                LogHandler.Log("Not connected");
                failure.Execute();
                return;
            }

			var command = TlvEntry.CreateUnsignedIntTlv((uint)CommandIds.WriteFile);
			var file = TlvEntry.CreateUnsignedIntTlv((uint)fileId);

			// The whole file is sent as one string TLV after the command id and the file id.
			var fileData = TlvEntry.CreateStringTlv(list);
			var data = new TlvEntry(
				TlvIdentifierClass.ContextSpecific,
				TlvIdentifierMeaning.Composite,
				(byte)Ics4CommandNumbers.HandleCommand,
				command.ToBytes().Concat(file.ToBytes()).Concat(fileData.ToBytes()).ToList());

			var icsChecksum = TlvEntry.CreateUnsignedIntTlv(ChecksumMethods.GetIcs4PacketChecksum(data.ToBytes()));

			_tlvHandler.AddPacketToSendBuffer(new PacketTlv(
				data.ToBytes().Concat(icsChecksum.ToBytes()).ToList(),
				(entries) =>
				{
					if (entries.Count != 2 || !TlvEntry.VerifyChecksum(entries))
					{
						LogHandler.Log("Invalid response");
						failure.Execute();
						return;
					}

                    var failureOccured = false;
                    var answer = entries[0].Entries(ref failureOccured);
                    // The answer must hold at least the echoed WriteFile code and a status value.
                    // A third element, if present, is the module's checksum of the stored file.
                    if (failureOccured || answer.Count < 2 || answer[0].CreateUnsignedIntValue() !=
						(uint)CommandIds.WriteFile)
					{
						LogHandler.Log("Invalid response");
						failure.Execute();
						return;
					}

					// Status 0 means the module accepted the file. Any other status is reported as
					// failure.
					if (answer[1].CreateUnsignedIntValue() == 0)
					{
						// Without a checksum element, the write counts as successful unverified.
						if (answer.Count < 3)
						{
							LogHandler.Log("Write successful without checksum verification");
							success.Execute();
							return;
						}

						// Check file crc
						var serverCrc = answer[2].CreateUnsignedIntValue();
						// The module's checksum is compared with GetFlashChecksum over the bytes
						// that were sent. A mismatch fails the write even though the module
						// reported status 0.
						var localCrc = ChecksumMethods.GetFlashChecksum(list);
						if (serverCrc == localCrc)
						{
							LogHandler.Log("Write successful");
							success.Execute();
						}
						else
						{
							LogHandler.Log("Incorrect checksum received");
							failure.Execute();
						}
					}
					else
					{
						LogHandler.Log("Write not successful");
						failure.Execute();
					}
				},
				failure));
		}

        public void ReadFile(IcsFiles fileId, Action<List<byte>> success, Action failure)
        {
            // Same connection guard as the other requests. No log line is written when it fails.
            if (!ConnectionHandler.ConnectedToIcs4
                || FtdiHandler.Ics4MasterModuleHandler.SerialNumber.IsNullOrEmpty())
            {
                failure.Execute();
                return;
            }

            var command = TlvEntry.CreateUnsignedIntTlv((uint)CommandIds.ReadFile);
            var file = TlvEntry.CreateUnsignedIntTlv((uint)fileId);

            var data = new TlvEntry(
                TlvIdentifierClass.ContextSpecific,
                TlvIdentifierMeaning.Composite,
                (byte)Ics4CommandNumbers.HandleCommand,
                command.ToBytes().Concat(file.ToBytes()).ToList());

            var icsChecksum = TlvEntry.CreateUnsignedIntTlv(ChecksumMethods.GetIcs4PacketChecksum(data.ToBytes()));

            _tlvHandler.AddPacketToSendBuffer(new PacketTlv(
				data.ToBytes().Concat(icsChecksum.ToBytes()).ToList(),
				(entries) =>
				{
					if (entries.Count != 2 || !TlvEntry.VerifyChecksum(entries))
					{
						LogHandler.Log("Invalid response");
						failure.Execute();
						return;
					}

                    var failureOccured = false;
                    var answer = entries[0].Entries(ref failureOccured);
                    // For reads the layout is command code, file data, status and an optional
                    // checksum. The status is at index 2 here, not at index 1 as in WriteFile.
                    if (failureOccured || answer.Count < 3 || answer[0].CreateUnsignedIntValue() !=
						(uint)CommandIds.ReadFile)
					{
						LogHandler.Log("Invalid response");
						failure.Execute();
						return;
					}

					// Status 0 means the data element is valid. Any other status fails the read.
					if (answer[2].CreateUnsignedIntValue() == 0)
					{
						// The file bytes are decoded before the optional checksum check, so the
						// same list is both verified and handed back.
						var fileData = answer[1].CreateStringValue();
						if (answer.Count < 4)
						{
							LogHandler.Log("Read successful without checksum verification");
							success.Execute(fileData);
							return;
						}

						// Check file crc
						var serverCrc = answer[3].CreateUnsignedIntValue();
						// The module's checksum must equal GetFlashChecksum over the received
						// bytes. Otherwise the data is discarded and failure runs.
						var localCrc = ChecksumMethods.GetFlashChecksum(fileData);
						if (serverCrc == localCrc)
						{
							LogHandler.Log("Read successful");
							success.Execute(fileData);
						}
						else
						{
							LogHandler.Log("Incorrect checksum received");
							failure.Execute();
						}
					}
					else
					{
						LogHandler.Log("Read not successful");
						failure.Execute();
					}
				},
				failure));
		}

        public void ReadParameter(uint id, Action<TlvEntry> success, Action failure)
        {
            // A range of one, first = last = id. Exactly one entry must come back, and zero or
            // several entries count as failure.
            ReadParameters(id, id, (entries) =>
            {
                if (entries.Count == 1)
                {
                    success.Execute(entries.First());
                    return;
                }

                failure.Execute();
            }, failure);
        }


        public void ReadParameter(IdDefinition idDef, Action<SettingElement> success, Action failure)
        {
            // Same single-id range read, with the raw entry wrapped in a SettingElement together
            // with its definition.
            ReadParameters(idDef.Id, idDef.Id, (entries) =>
            {
                if (entries.Count == 1)
                {
                    success.Execute(new SettingElement(idDef, entries.First()));
                    return;
                }

                failure.Execute();
            }, failure);
        }

        public void ReadParameters(uint first, uint last, Action<List<TlvEntry>> success, Action failure)
        {
            if (!ConnectionHandler.ConnectedToIcs4
                || FtdiHandler.Ics4MasterModuleHandler.SerialNumber.IsNullOrEmpty())
            {
                failure.Execute();
                return;
            }

            // The request carries the command code and then the first and last parameter ids of
            // the range, in that order.
            var command = TlvEntry.CreateUnsignedIntTlv((uint)CommandIds.ParametersRead);
            var firstId = TlvEntry.CreateUnsignedIntTlv(first);
            var lastId = TlvEntry.CreateUnsignedIntTlv(last);

            var params1 = new TlvEntry(
							TlvIdentifierClass.ContextSpecific,
							TlvIdentifierMeaning.Composite,
							(byte)Ics4CommandNumbers.HandleCommand,
							command.ToBytes().Concat(firstId.ToBytes()).Concat(lastId.ToBytes()).ToList());

            var icsChecksum = TlvEntry.CreateUnsignedIntTlv(ChecksumMethods.GetIcs4PacketChecksum(params1.ToBytes()));

            _tlvHandler.AddPacketToSendBuffer(new PacketTlv(
				params1.ToBytes().Concat(icsChecksum.ToBytes()).ToList(),
				(entries) =>
				{
					if (entries.Count != 2 || !TlvEntry.VerifyChecksum(entries))
					{
						failure.Execute();
						return;
					}

                    var failureOccured = false;
                    var answer = entries[0].Entries(ref failureOccured);
                    // The answer must hold at least the echoed ParametersRead code and the
                    // parameter list.
                    if (failureOccured || answer.Count < 2 || answer[0].CreateUnsignedIntValue() !=
						(uint)CommandIds.ParametersRead)
					{
						failure.Execute();
						return;
					}

					// The list must be a universal-class composite Sequence. Anything else at
					// index 1 fails the whole read.
					if (answer[1].Class != TlvIdentifierClass.Universal || !answer[1].IsComposit ||
						answer[1].Tag != TlvIdentifierUniversal.Sequence)
					{
						failure.Execute();
						return;
					}

					// An optional third element is a status. It must be a private-class primitive
					// equal to 0, or the read fails.
					if (answer.Count >= 3)
					{
						if (answer[2].Class != TlvIdentifierClass.Private || answer[2].IsComposit ||
						    answer[2].CreateUnsignedIntValue() != 0)
						{
							failure.Execute();
							return;
						}
					}

                    failureOccured = false;
                    // failureOccured is reset so that only this decode of the sequence decides the
                    // outcome.
                    var parameters = answer[1].Entries(ref failureOccured);
					if (failureOccured)
					{
						failure.Execute();
						return;
					}

					// Each element must be an application-class composite tagged Parameter. One
					// element that is not fails the whole read, while an empty sequence succeeds
					// with an empty list.
					if (parameters.Any(
						parameter => parameter.Class != TlvIdentifierClass.Application || !parameter.IsComposit ||
                                     parameter.Tag != TlvIdentifierApplication.Parameter))
					{
						failure.Execute();
						return;
					}

					success.Execute(parameters);
				},
				failure));
		}

		public void WriteParameter(SettingElement setting, Action success, Action failure)
		{
			// A setting that cannot be turned into a parameter TLV fails at once, without sending
			// anything.
			var tlvParameter = setting.ConvertToParameterTlvEntry();
			if (tlvParameter == null)
			{
				failure.Execute();
				return;
			}

			var parameters = new List<TlvEntry> {tlvParameter};
			// The failure message and dongle flag from WriteParameters are dropped, and only plain
			// failure is reported.
			WriteParameters(parameters, success, (s, b) => { failure.Execute(); });
		}

		public void WriteParameters(List<TlvEntry> parameters, Action success, Action<string, bool> failure)
		{
			if (!ConnectionHandler.ConnectedToIcs4
				|| FtdiHandler.Ics4MasterModuleHandler.SerialNumber.IsNullOrEmpty())
			{
				// The dongle flag is false when the write is refused for lack of a connection,
				// because nothing was sent.
				failure.Execute("Not connected to ICS4", false);
				return;
			}

			var command = TlvEntry.CreateUnsignedIntTlv((uint)CommandIds.ParametersWrite);
			var data = new List<byte>();
			// The encoded parameters are joined one after another. An empty list gives an empty
			// Sequence, which is still sent.
			foreach (var parameter in parameters)
			{
				data.AddRange(parameter.ToBytes());
			}

			// The parameters are wrapped in a universal Sequence, the same form ParametersRead
			// returns, and the Sequence is placed after the command code.
			var items = new TlvEntry(
							TlvIdentifierClass.Universal,
							TlvIdentifierMeaning.Composite,
							TlvIdentifierUniversal.Sequence,
							data);

			var data1 = new TlvEntry(
							TlvIdentifierClass.ContextSpecific,
							TlvIdentifierMeaning.Composite,
							(byte)Ics4CommandNumbers.HandleCommand,
							command.ToBytes().Concat(items.ToBytes()).ToList());

			var icsChecksum = TlvEntry.CreateUnsignedIntTlv(ChecksumMethods.GetIcs4PacketChecksum(data1.ToBytes()));

			_tlvHandler.AddPacketToSendBuffer(new PacketTlv(
				data1.ToBytes().Concat(icsChecksum.ToBytes()).ToList(),
				(entries) =>
				{
					if (entries.Count != 2 || !TlvEntry.VerifyChecksum(entries))
					{
						failure.Execute("Invalid response or checksum", false);
						return;
					}

                    var failureOccured = false;
                    var answer = entries[0].Entries(ref failureOccured);
                    // The answer must be exactly the echoed ParametersWrite code and one status
                    // value.
                    if (failureOccured || answer.Count != 2 || answer[0].CreateUnsignedIntValue() !=
						(uint)CommandIds.ParametersWrite)
					{
						failure.Execute("Invalid response", false);
						return;
					}

					// Status 0 means every parameter was written. Codes 1 to 3 map to the messages
					// below, and only code 3 sets the dongle-not-connected flag to true.
					if (answer[1].CreateUnsignedIntValue() == 0)
					{
						success.Execute();
						return;
					}

					if (answer[1].CreateUnsignedIntValue() == 1)
					{
						failure.Execute("One of the parameters had an inconsistent value", false);
						return;
					}

					if (answer[1].CreateUnsignedIntValue() == 2)
					{
						failure.Execute("One of the parameters could not be written", false);
						return;
					}

					if (answer[1].CreateUnsignedIntValue() == 3)
					{
						failure.Execute("The R-Net Dongle is not connected", true);
						return;
					}

					// Any other status, e.g. 4, is reported as an unknown error with the dongle
					// flag false.
					failure.Execute("Unknown error code", false);
				},
				() =>
				{
					// The packet's own failure callback is wrapped here, so the caller gets "No
					// response" with the flag false.
					failure.Execute("No response", false);
				}));
		}

		#endregion //IRnetHandler methods
	}


}
