using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MiriRio
{
    /// <summary>
    /// Maintenance of the ICS4 master module's flash through its bootloader (the commands of
    /// BootloaderCommands: each command byte is sent with its complement, every step is answered
    /// with ACK 0x79 or NACK 0x1F, data blocks end with the XOR of their bytes). Open attaches to
    /// the module's FTDI handler; each reset of that handler starts the auto-baudrate handshake
    /// (0x7F), whose outcome AutoBaudrateEvent reports. ProgramBinFiles and ReadFlash then run on
    /// the caller's thread and report through ProgrammingEvent and ReadFlashEvent.
    /// </summary>
    [ClassName("BootloaderHandler")]
    public static class BootloaderHandler
    {
        #region Properties

        private const int AnswerTimeout = 1000;
        private const int EraseTimeout = 30000;
        private const int AutoBaudrateAttempts = 5;
        /// <summary>
        /// Pages erased by one ExtendedErase command, so that erasing reports progress.
        /// </summary>
        private const int PagesPerErase = 16;
        private const int BlockSize = 0x100;

        /// <summary>
        /// True when the bootloader answered the handshake.
        /// </summary>
        public static event Delegates.Generic<bool> AutoBaudrateEvent;
        /// <summary>
        /// Erasing, programming and verification progress in percent; done is true once, at the
        /// end, with the values reached (all 100 on success).
        /// </summary>
        public static event Delegates.Generic<uint, uint, uint, bool> ProgrammingEvent;
        /// <summary>
        /// The whole flash, or an empty list when it could not be read.
        /// </summary>
        public static event Delegates.Generic<List<byte>> ReadFlashEvent;

        private static FtdiDeviceHandler _handler;

        #endregion

        #region Methods

        /// <summary>
        /// Attaches to the given handler, by default FtdiHandler.BootloaderFtdiHandler (the ICS4
        /// master module), whose received bytes are then the bootloader's.
        /// </summary>
        public static void Open(FtdiDeviceHandler handler = null)
        {
            Close();
            _handler = handler ?? FtdiHandler.BootloaderFtdiHandler;
            _handler.BootloaderBegin();
            _handler.ResetEvent += Handler_ResetEvent;
        }

        public static void Close()
        {
            FtdiDeviceHandler handler = _handler;
            _handler = null;
            if (handler == null)
                return;
            handler.BootloaderEnd();
            handler.ResetEvent -= Handler_ResetEvent;
        }

        /// <summary>
        /// The update of a master module's program (FtdiDeviceHandler.WriteUpdateFile, on the
        /// handler's port already at the update rate): the handshake, a mass erase, the blocks
        /// written in order with the percentage done, then the program started at start.
        /// </summary>
        internal static bool WriteBlocks(FtdiDeviceHandler handler, List<KeyValuePair<uint, List<byte>>> blocks, uint start, Action<int> progress)
        {
            Open(handler);
            try
            {
                // Synchronise: the bootloader measures the rate from 0x7F and acknowledges.
                bool synchronised = false;
                for (int attempt = 0; attempt < 3 && !synchronised; attempt++)
                {
                    synchronised = Acknowledged(new byte[] { 0x7F });
                }
                if (!synchronised)
                {
                    LogHandler.Log("Bootloader did not answer");
                    return false;
                }

                // Mass erase: 0xFFFF and its checksum.
                ushort massErase = (ushort)BootloaderExtendedEraseModes.GlobalMassErase;
                if (!Command(BootloaderCommands.ExtendedErase) || !Acknowledged(WithChecksum(new[] { (byte)(massErase >> 8), (byte)massErase }), EraseTimeout))
                {
                    LogHandler.Log("Bootloader erase failed");
                    return false;
                }

                int total = blocks.Sum(b => b.Value.Count);
                int written = 0;
                foreach (KeyValuePair<uint, List<byte>> block in blocks)
                {
                    if (!WriteMemory(block.Key, block.Value.ToArray()))
                    {
                        LogHandler.Log("Bootloader write at 0x{0} failed", block.Key.ToString("X8"));
                        return false;
                    }
                    written += block.Value.Count;
                    progress.Execute(written * 100 / total);
                }

                // Start the written program.
                return Go(start);
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Erases the pages the files cover, writes them, reads them back (verify) and starts the
        /// program. The files are the library's .bin format (BinFile), either may be empty; urib2
        /// selects the Urib2 flash layout instead of the Urib one.
        /// </summary>
        public static void ProgramBinFiles(bool urib2, string file1, string file2, bool verify)
        {
            uint erased = 0, programmed = 0, verified = 0;
            try
            {
                SystemDefinition flash = GetSystemDefinition(urib2);
                MemoryChunkList image = new MemoryChunkList();
                foreach (string file in new[] { file1, file2 }.Where(f => f.IsNotNullOrEmpty()))
                {
                    foreach (MemoryChunk chunk in BinFile.ReadFile(file).Chunks)
                        image.Add(chunk);
                }
                image.MergeAdjacentChunks();
                List<MemoryChunk> blocks = MemoryChunkTools.SplitChunksToBlockSize(image.Chunks, BlockSize).ToList();

                // Every page from the first to the last byte of each chunk.
                List<int> pages = image.Chunks.SelectMany(c => Enumerable.Range(flash.GetPage(c.Address), flash.GetPage(c.End - 1) - flash.GetPage(c.Address) + 1)).Distinct().OrderBy(p => p).ToList();
                if (pages.Count == 0 || pages.Any(p => p < 0))
                    throw new MemoryRangeException("The files lie outside the flash");

                for (int i = 0; i < pages.Count; i += PagesPerErase)
                {
                    if (!Erase(pages.Skip(i).Take(PagesPerErase).ToList()))
                        throw new InvalidOperationException("Erase failed");
                    erased = (uint)(Math.Min(i + PagesPerErase, pages.Count) * 100 / pages.Count);
                    ProgrammingEvent?.Invoke(erased, programmed, verified, false);
                }

                for (int i = 0; i < blocks.Count; i++)
                {
                    if (!WriteMemory((uint)blocks[i].Address, blocks[i].Data.ToArray()))
                        throw new InvalidOperationException(string.Format("Write at 0x{0:X8} failed", blocks[i].Address));
                    programmed = (uint)((i + 1) * 100 / blocks.Count);
                    ProgrammingEvent?.Invoke(erased, programmed, verified, false);
                }

                for (int i = 0; i < blocks.Count; i++)
                {
                    if (verify && !blocks[i].Data.SequenceEqual(ReadMemory((uint)blocks[i].Address, (int)blocks[i].Size) ?? new byte[0]))
                        throw new InvalidOperationException(string.Format("Verification at 0x{0:X8} failed", blocks[i].Address));
                    verified = (uint)((i + 1) * 100 / blocks.Count);
                    ProgrammingEvent?.Invoke(erased, programmed, verified, false);
                }

                if (!Go((uint)flash.FlashFirstAddress))
                    LogHandler.Log("The program was not started");
            }
            catch (Exception e)
            {
                LogHandler.Log("Programming failed: {0}", e.Message);
            }
            ProgrammingEvent?.Invoke(erased, programmed, verified, true);
        }

        /// <summary>
        /// Reads the whole flash of the Urib (or Urib2) layout.
        /// </summary>
        public static void ReadFlash(bool urib2)
        {
            SystemDefinition flash = GetSystemDefinition(urib2);
            List<byte> data = new List<byte>();
            for (long address = flash.FlashFirstAddress; address <= flash.FlashLastAddress; address += BlockSize)
            {
                byte[] block = ReadMemory((uint)address, (int)Math.Min(BlockSize, flash.FlashLastAddress + 1 - address));
                if (block == null)
                {
                    LogHandler.Log("Could not read the flash at 0x{0:X8}", address);
                    data.Clear();
                    break;
                }
                data.AddRange(block);
            }
            ReadFlashEvent?.Invoke(data);
        }

        #endregion

        #region Private methods

        private static SystemDefinition GetSystemDefinition(bool urib2)
        {
            return urib2 ? (SystemDefinition)new Urib2SystemDefinition() : new UribSystemDefinition();
        }

        /// <summary>
        /// The module restarts into the bootloader on the reset; the handshake runs on a thread of
        /// its own so that the reset's caller goes on.
        /// </summary>
        private static void Handler_ResetEvent()
        {
            new Thread(() =>
            {
                bool set = false;
                for (int attempt = 0; attempt < AutoBaudrateAttempts && !set; attempt++)
                {
                    // A bootloader already synchronised takes 0x7F as an unknown command: NACK.
                    int answer = Exchange(new byte[] { 0x7F }, AnswerTimeout);
                    set = answer == (int)BootloaderCommands.Ack || answer == (int)BootloaderCommands.Nack;
                }
                LogHandler.Log("Auto baudrate {0}", set ? "set" : "not set");
                AutoBaudrateEvent?.Invoke(set);
            }) { Name = "AutoBaudrate", IsBackground = true }.Start();
        }

        /// <summary>
        /// Sends the bytes and waits for the first byte answered; -1 on timeout.
        /// </summary>
        private static int Exchange(byte[] bytes, int timeout)
        {
            FtdiDeviceHandler handler = _handler;
            return handler != null ? handler.BootloaderExchange(bytes, timeout) : -1;
        }

        private static bool Acknowledged(byte[] bytes, int timeout = AnswerTimeout)
        {
            return Exchange(bytes, timeout) == (int)BootloaderCommands.Ack;
        }

        private static bool Command(BootloaderCommands command)
        {
            return Acknowledged(new[] { (byte)command, (byte)~(byte)command });
        }

        /// <summary>
        /// ExtendedErase of the listed pages: count - 1 and each page as 16-bit big-endian values.
        /// </summary>
        private static bool Erase(List<int> pages)
        {
            List<byte> data = new List<byte> { (byte)((pages.Count - 1) >> 8), (byte)(pages.Count - 1) };
            foreach (int page in pages)
                data.AddRange(new[] { (byte)(page >> 8), (byte)page });
            return Command(BootloaderCommands.ExtendedErase) && Acknowledged(WithChecksum(data.ToArray()), EraseTimeout);
        }

        private static bool WriteMemory(uint address, byte[] data)
        {
            return Command(BootloaderCommands.WriteMemory)
                   && Acknowledged(WithChecksum(ToBigEndian(address)))
                   && Acknowledged(WithChecksum(new[] { (byte)(data.Length - 1) }.Concat(data).ToArray()));
        }

        /// <summary>
        /// ReadMemory of up to 256 bytes; null when the bootloader refuses or does not answer.
        /// </summary>
        private static byte[] ReadMemory(uint address, int count)
        {
            if (!Command(BootloaderCommands.ReadMemory)
                || !Acknowledged(WithChecksum(ToBigEndian(address)))
                || !Acknowledged(new[] { (byte)(count - 1), (byte)~(byte)(count - 1) }))
                return null;
            FtdiDeviceHandler handler = _handler;
            return handler?.BootloaderReceive(count, AnswerTimeout);
        }

        private static bool Go(uint address)
        {
            return Command(BootloaderCommands.Go) && Acknowledged(WithChecksum(ToBigEndian(address)));
        }

        /// <summary>
        /// Appends the XOR of the bytes.
        /// </summary>
        private static byte[] WithChecksum(byte[] bytes)
        {
            byte checksum = 0;
            foreach (byte b in bytes)
                checksum ^= b;
            return bytes.Concat(new[] { checksum }).ToArray();
        }

        private static byte[] ToBigEndian(uint value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        #endregion
    }
}
