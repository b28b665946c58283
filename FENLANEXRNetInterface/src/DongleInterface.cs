using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace FENLANEX.RNetInterface
{

    /// <summary>
    /// Connection status enumeration
    /// </summary>
    public enum ConnectionStatus
    {
        /// <summary>
        /// These numbers are returned by the native library as a plain integer, so they must keep
        /// matching its status values. Renumbering them would change how every status is read.
        /// </summary>
        NoConnection = 0,
        Dongle = 1,
        CAN = 2,
        Rnet = 3,
        Upload = 4,
        Download = 5,
        WrongFirmware = 6,
        Initialising = 7,
        // Names the managed handlers use: the native side reports an R-net link as Rnet.
        Connected = Rnet,
        Disconnected = NoConnection,
        NotConnected = NoConnection,
        Unknown = 8,
        Running = 9
    }


    /// <summary>
    /// RNET interface error enumeration
    /// </summary>
    public enum RebusError
    {
        /// <summary>
        /// The native functions return these codes directly as integers, so every value here must
        /// stay aligned with the library's error numbering. Insert or reorder entries only if the
        /// native side changes the same way.
        /// </summary>
        None = 0,
        Communications = 1,
        NoRepository = 2,
        RepositoryTaken = 3,
        Abort = 4,
        SegmentError = 5,
        InvalidNode = 6,
        InvalidParameter = 7,
        UserCancelled = 8,
        FileSlot = 9,
        FileVersion = 10,
        SlotWrite = 11,
        SlotSize = 12,
        SlotLocation = 13,
        DatablockSize = 14,
        UnsupportedVersion = 15,
        Unknown = 16,
        SegmentReject = 17,
        SegmentSize = 18,
        Checksum = 19,
        LastSegment = 20,
        CanManager = 21,
        RepositoyReference = 22,
        RepositoryRelease = 23,
        DongleCommunications = 24,
        ManagerBusy = 25,
        MemoryAllocation = 26,
        Reconfiguring = 27,
        Differences = 28,
        EventLogEmpty = 29,
        RepositoryNodeUndetermined = 30,
        TransferCode = 31,
        TransferSize = 32,
        SegmentBusy = 33,
        Filetype = 34,
        ProductId = 35,
        SystemConfiguration = 36,
        NoConnection = 37,
        InvalidSize = 38,
        // Names the managed handlers use: a transfer broken off by the node is an Abort.
        NoError = None,
        BreakError = Abort
    }

    public enum OdiClass
    {
        /// <summary>
        /// This value is passed by number to the native QuickUpload and QuickDownload calls, so it
        /// must match the library's class numbering.
        /// </summary>
        Eeprom = 0,
        Port = 1,
        Ram = 2,
        Rom = 3,
        Adc = 4,
        Slot = 5,
        Event = 6

    }

    /// <summary>
    /// Abort code enumeration
    /// </summary>
    public enum AbortCode
    {
        /// <summary>
        /// These are the raw abort values that the native Upload and Download functions can return
        /// through abortCode. A code not listed here still arrives as a plain number and can be
        /// cast without error.
        /// </summary>
        NoReasonGiven = 0x000000,
        UnrecognisedCommandCode = 0x000010,
        Timeout = 0x000011,
        SequenceError = 0x000012,
        CrcError = 0x000013,
        UnsupportedOdi = 0x000020,
        WriteOfReadOnly = 0x000021,
        ReadOfWriteOnly = 0x000022,
        SizeError = 0x000023,
        ExistsButUnavailable = 0x000024,
        DoesNotExist = 0x000025,
        ReadOnlyDueToState = 0x000026,
        WriteOnlyDueToState = 0x000027,
        AccessNotPermitted = 0x000028,
        AlignmentError = 0x000029,
        RangeError = 0x00002A,
        ServerBusy = 0x000030,
        NodeInternalError = 0x0000F0,
    };

/// <summary>
    /// User interface to the RNET libraries.
    /// </summary>
    public static class RnetInterface
    {
        /// <summary>
        /// Delegate procedure signature called by the <see cref="Upload(Int32, UInt32, Byte[], Int32, Boolean, UInt32, out UInt32, RnetInterface.ProgressHandler)" /> and <see cref="Download(Int32, UInt32, Byte[], Boolean, out UInt32, RnetInterface.ProgressHandler)" /> functions. 
        /// </summary>
        /// <param name="byteCount">The cumulative number of bytes transferred during the upload or download operation.</param>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ProgressHandler(ref uint byteCount);


        /// <summary>
        /// Opens the interface provided that the connection status indicates a dongle has been detected.
        /// </summary>
        [DllImport(".\\DongleInterface.dll", EntryPoint = "?Open@CRnetInterfacePublic@@QAEXXZ")]
        public static extern void Open();


        /// <summary>
        /// Closes the interface.
        /// </summary>
        [DllImport(".\\DongleInterface.dll", EntryPoint = "?Close@CRnetInterfacePublic@@QAEXXZ")]
        public static extern void Close();


        /// <summary>
        /// Gets the current connection status of the module.
        /// </summary>
        /// <returns>Current status.</returns>
        [DllImport(".\\DongleInterface.dll", EntryPoint = "?GetConnectionStatus@CRnetInterfacePublic@@QAE?AW4CXTN_STATUS@1@XZ")]
        public static extern ConnectionStatus GetConnectionStatus();


        /// <summary>
        /// Reads the product ID of a specific node.
        /// </summary>
        /// <param name="nodeId">Node address (0-63).</param>
        /// <param name="productId">Product ID code.</param> 
        /// <returns>Interface error code.</returns>
        [DllImport(".\\DongleInterface.dll", EntryPoint = "?ReadProductID@CRnetInterfacePublic@@QAE?AW4RB_ERROR@@EAAG@Z")]
        public static extern RebusError ReadProductID(byte nodeId, out UInt16 productId);


        /// <summary>
        /// Uploads a 32-bit value from a node.
        /// </summary>
        /// <param name="nodeId">Node address (0-63).</param>
        /// <param name="odi">32-bit object dictionary index.</param>
        /// <param name="value">32-bit uploaded value.</param>
        /// <returns>Interface error code.</returns>
        [DllImport(".\\DongleInterface.dll", EntryPoint = "?QuickUploadDWORD@CRnetInterfacePublic@@QAE?AW4RB_ERROR@@EKAAK@Z")]
        public static extern RebusError QuickUpload(byte nodeId, uint odi, out uint value);


        /// <summary>
        /// Uploads a data stream of bytes from a node.
        /// </summary>
        /// <param name="nodeId">Node address (0-63).</param>
        /// <param name="odiClass">EEPROM, RAM, ROM, port or slot.</param>
        /// <param name="startAddress">32-bit memory start address.</param>
        /// <param name="buffer">Uploaded data</param>
        /// <param name="numberBytes">Number of bytes</param>
        /// <param name="singleByte">False = 2-byte transfers, TRUE = 1-byte transfers.</param>
        /// <returns>Interface error code.</returns>
        [DllImport(".\\DongleInterface.dll", EntryPoint = "?QuickUpload@CRnetInterfacePublic@@QAE?AW4RB_ERROR@@EW4ODI_CLASS@@KQAEK_N@Z")]
        public static extern RebusError QuickUpload(byte nodeId, OdiClass odiClass, uint startAddress, byte[] buffer, uint numberBytes, bool singleByte);


        /// <summary>
        /// Downloads a 32-bit value to a node.
        /// </summary>
        /// <param name="nodeId">Node address (0-63).</param>
        /// <param name="odi">32-bit object dictionary index.</param>
        /// <param name="data">Downloaded data</param>
        /// <returns>Interface error code.</returns>
        [DllImport(".\\DongleInterface.dll", EntryPoint = "?QuickDownloadDWORD@CRnetInterfacePublic@@QAE?AW4RB_ERROR@@EKK@Z")]
        public static extern RebusError QuickDownload(byte nodeId, uint odi, uint data);


        /// <summary>
        /// Downloads a data stream of bytes to a node.
        /// </summary>
        /// <param name="nodeId">Node address (0-63).</param>
        /// <param name="odiClass">EEPROM, RAM, ROM, port or slot.</param>
        /// <param name="startAddress">32-bit memory start address.</param>
        /// <param name="buffer">Downloaded data</param>
        /// <param name="numberBytes">Number of bytes</param>
        /// <param name="singleByte">False = 2-byte transfers, TRUE = 1-byte transfers.</param>
        /// <returns>Interface error code.</returns>
        [DllImport(".\\DongleInterface.dll", EntryPoint = "?QuickDownload@CRnetInterfacePublic@@QAE?AW4RB_ERROR@@EW4ODI_CLASS@@KPAEK_N@Z")]
        public static extern RebusError QuickDownload(byte nodeId, OdiClass odiClass, uint startAddress, byte[] buffer, uint numberBytes, bool singleByte);


        /// <summary>
        /// Upload a file variable-size buffer from a specified node.
        /// </summary>
        /// <param name="nodeId">Node address (0-63).</param>
        /// <param name="odi">32-bit object dictionary index.</param>
        /// <param name="buffer">Uploaded data</param>
        /// <param name="numberBytes">Number of bytes</param>
        /// <param name="crc">False = use standard checksum, True=Use CRC checksum.</param>
        /// <param name="block">True = 2048-byte blocks, False = 4-byte blocks.</param>
        /// <param name="abortCode">If an abort is received this code will be returned.</param>
        /// <param name="functionCallback">A function is called to indicate upload progress.</param>
        [DllImport(".\\DongleInterface.dll", EntryPoint = "?Upload@CRnetInterfacePublic@@QAE?AW4RB_ERROR@@HKPAEH_NKAAKP6AXABK@Z@Z")]
        public static extern RebusError Upload(int nodeId, uint odi, Byte[] buffer, int numberBytes, bool crc, uint block, out uint abortCode, [MarshalAs(UnmanagedType.FunctionPtr)] ProgressHandler functionCallback);


        /// <summary>
        /// Upload a fixed-size buffer from a specified node.
        /// </summary>
        /// <param name="nodeId">Node address (0-63).</param>
        /// <param name="odi">32-bit object dictionary index.</param>
        /// <param name="buffer">Uploaded data</param>
        /// <param name="numberBytes">Number of bytes</param>
        /// <param name="crc">False = use standard checksum, True=Use CRC checksum.</param>
        /// <param name="block">True = 2048-byte blocks, False = 4-byte blocks.</param>
        /// <param name="abortCode">If an abort is received this code will be returned.</param>
        /// <param name="functionCallback">A function is called to indicate upload progress.</param>
        /// <returns>Interface error code.</returns>
        [DllImport(".\\DongleInterface.dll", EntryPoint = "?Upload@CRnetInterfacePublic@@QAE?AW4RB_ERROR@@HKPAEAAK_NK1P6AXABK@Z@Z")]
        public static extern RebusError Upload(int nodeId, uint odi, byte[] buffer,out uint numberBytes, bool crc, uint block, out uint abortCode, [MarshalAs(UnmanagedType.FunctionPtr)] ProgressHandler functionCallback = null);

        /// <summary>
        /// Downloads a fixed-size buffer to a specified node.
        /// </summary>
        /// <param name="nodeId">Node address (0-63).</param>
        /// <param name="odi">32-bit object dictionary index.</param>
        /// <param name="buffer">Downloaded buffer.</param>
        /// <param name="numberBytes">Number of bytes</param>
        /// <param name="crc">False = 2-byte transfers, True = 1-byte transfers.</param>
        /// <param name="abortCode">If an abort is received this code will be returned.</param>
        /// <param name="functionCallback">A function is called to indicate upload progress.</param>
        /// <returns>Interface error code.</returns>
        [DllImport(".\\DongleInterface.dll", EntryPoint = "?Download@CRnetInterfacePublic@@QAE?AW4RB_ERROR@@HKPAEH_NAAKP6AXABK@Z@Z")]
        static extern RebusError Download(int nodeId, uint odi, byte[] buffer, Int32 numberBytes, bool crc, out uint abortCode, [MarshalAs(UnmanagedType.FunctionPtr)] ProgressHandler functionCallback);

        /// <summary>
        /// Downloads a fixed-size buffer to a specified node.
        /// </summary>
        /// <param name="nodeId">Node address (0-63).</param>
        /// <param name="odi">32-bit object dictionary index.</param>
        /// <param name="buffer">Downloaded buffer.</param>
        /// <param name="crc">False = 2-byte transfers, True = 1-byte transfers.</param>
        /// <param name="abortCode">If an abort is received this code will be returned.</param>
        /// <param name="functionCallback">A function is called to indicate upload progress.</param>
        /// <returns>Interface error code.</returns>
        public static RebusError Download(int nodeId, uint odi, byte[] buffer, bool crc, out uint abortCode, [MarshalAs(UnmanagedType.FunctionPtr)] ProgressHandler functionCallback = null)
        {
            // The managed overload supplies buffer.Length as the byte count, so the whole array is
            // always sent. A null buffer throws here before the native library is reached, and an
            // empty array passes a count of 0. The callback delegate is kept alive by the
            // marshaller only for the duration of this call.
            return Download(nodeId, odi, buffer, buffer.Length, crc, out abortCode, functionCallback);
        }



        /// <summary>
        /// Read a file variable-size buffer.
        /// </summary>
        /// <param name="fileid">32-bit file identifier</param>
        /// <param name="version">File version (0...255). Initially a null reference</param>
        /// <param name="buffer">Buffer of bytes; should be created before the call</param>
        /// <param name="numberBytes">Number of bytes</param>
        /// <returns>Interface error code.</returns>
        [DllImport(".\\DongleInterface.dll", EntryPoint = "?ReadFileData@CRnetInterfacePublic@@QAE?AW4RB_ERROR@@KAAKPAEAAH@Z")]
        public static extern RebusError ReadFileData(uint fileid, ref uint version, byte[] buffer, ref int numberBytes);


        /// <summary>
        /// Write a file variable-size buffer.
        /// </summary>
        /// <param name="fileid">32-bit file identifier</param>
        /// <param name="version">File version (0...255). Initially a null reference.</param>
        /// <param name="buffer">Buffer of bytes.</param>
        /// <param name="numberBytes">Number of bytes</param>
        /// <returns>Interface error code.</returns>
        [DllImport(".\\DongleInterface.dll", EntryPoint = "?WriteFileData@CRnetInterfacePublic@@QAE?AW4RB_ERROR@@KKPAEH@Z")]
        public static extern RebusError WriteFileData(uint fileid, uint version, byte[] buffer, int numberBytes);


        /// <summary>
        /// Reads a 32-bit value from a parameter
        /// </summary>
        /// <param name="nodeId">Node address (0-63).</param>
        /// <param name="param">Parameter.</param>
        /// <param name="value">Value read</param>
        /// <returns>Interface error code.</returns>
        private static RebusError ParamRead(byte nodeId, uint param, out uint value)
        {
            // The default is overwritten on the first pass because the do loop always runs at
            // least once.
            RebusError error;

            // A byte counter is enough because it never goes past 10.
            byte attempts = 0;
            do
            {
                // The value is overwritten on every attempt, so after a failure it holds whatever
                // the last call left in it. Callers should only use it when the result is None.
                error = QuickUpload(nodeId, param, out value);
                // Abort means the node answered and refused the request, so it is returned at once
                // and never retried. Any other non-zero error counts as a failed attempt.
                if (error == RebusError.Abort) //RebusError.Abort
                    return error;
                // The count also rises on a successful pass, but the loop ends on success anyway,
                // so the limit is still 10 calls.
                attempts++;
            } while (error != 0 && attempts < 10); //RebusError.None
            return error;
        }


        /// <summary>
        /// Writes a 32-bit value to a parameter
        /// </summary>
        /// <param name="nodeId">Node address (0-63).</param>
        /// <param name="param">Parameter.</param>
        /// <param name="value">Value to write</param>
        /// <returns>Interface error code.</returns>
        private static RebusError ParamWrite(byte nodeId, uint param, uint value)
        {
            RebusError error;

            byte attempts = 0;
            do
            {
                error = QuickDownload(nodeId, param, value);
                if (error == RebusError.Abort) //RebusError.Abort
                    return error;
                // Only failed calls are counted. A success ends the loop through the error test,
                // so at most 10 calls are made.
                if (error != 0) //RebusError.None
                    attempts++;
            } while (error != 0 && attempts < 10); //RebusError.None
            return error;
        }


        /// <summary>
        /// Reads a byte array from EEPROM.
        /// </summary>
        /// <param name="nodeId">Node address (0-63).</param>
        /// <param name="startAddr">EEPROM start address.</param>
        /// <param name="size">Size in bytes</param>
        /// <param name="buffer">Byte array to read</param>
        /// <param name="single">Single byte mode.</param>
        /// <returns>Interface error code.</returns>
        private static RebusError MemRead(byte nodeId, uint startAddr, uint size, byte[] buffer, bool single)
        {
            // This initial value is always replaced by the first call's result.
            RebusError error = RebusError.None; //RebusError.None

            byte attempts = 0;
            do
            {
                // The buffer must hold at least size bytes, because the native call writes into it
                // directly. Every call reads the same EEPROM range from startAddr, so a retry
                // repeats the whole block.
                error = QuickUpload(nodeId, OdiClass.Eeprom, startAddr, buffer, size, single);
                if (error == RebusError.Abort) //RebusError.Abort
                    return error;
                // Abort is the only error that stops the retries early. Every other code,
                // including InvalidParameter, is tried up to 10 times.
                if (error != 0) //RebusError.None
                    attempts++;
            } while (error != 0 && attempts < 10); //RebusError.None
            return error;
        }



        /// <summary>
        /// Writes a byte array to EEPROM.
        /// </summary>
        /// <param name="nodeId">Node address (0-63).</param>
        /// <param name="startAddr">EEPROM start address.</param>
        /// <param name="size">Size in bytes</param>
        /// <param name="buffer">Byte array to write</param>
        /// <param name="single">Single byte mode.</param>
        /// <returns>Interface error code.</returns>
        private static RebusError MemWrite(byte nodeId, uint startAddr, uint size, byte[] buffer, bool single)
        {
            RebusError error = RebusError.None;

            byte attempts = 0;
            do
            {
                // A retry resends the whole block from startAddr, so EEPROM cells that were
                // already written may be written again.
                error = QuickDownload(nodeId, OdiClass.Eeprom, startAddr, buffer, size, single);
                if (error == RebusError.Abort) //RebusError.Abort
                    return error;
                if (error != 0) //RebusError.None
                    attempts++;
            } while (error != 0 && attempts < 10); //RebusError.None
            return error;
        }





        /// <summary>
        /// Read a fixed-size buffer from a specified node.
        /// </summary>
        /// <param name="nodeId">Node address (0-63).</param>
        /// <param name="odi">32-bit object dictionary index.</param>
        /// <param name="buffer">Uploaded buffer.</param>
        /// <param name="abortCode">If an abort is received this code will be returned.</param>
        /// <returns>Interface error code.</returns>
        public static RebusError UploadGeneric(byte nodeId, uint odi, byte[] buffer, out uint abortCode)
        {
            // Only the 32-bit value read is kept in temp, and it is discarded. The buffer argument
            // is not touched by this method.
            uint temp = 0;

            RebusError error = QuickUpload(nodeId, odi, out temp);
            // abortCode is always 0 on return from this method, so the outcome is reported only
            // through the returned error.
            abortCode = 0;
            return error;
        }



    }
}
