/*
 * Computes checksums over byte sequences: a byte-wise 16-bit CRC seeded with 0xFFFF in several
 * variants, and a 32-bit CRC over little-endian words that uses a 16-entry nibble table. The
 * methods share no state. UribHexFile uses GetFlashChecksum and GetFlashChecksum32 to check and
 * sign firmware images.
 */
using System;
using System.Collections.Generic;

namespace MiriRio
{
    /// <summary>
    /// This class is used to generate checksums.
    /// </summary>
    
    [ClassName("ChecksumMethods")]
    public static class ChecksumMethods
    {
        /// <summary>
        /// Runs the same steps as GetFlashChecksum, so both return equal values for equal input. An
        /// empty list returns the seed, 0xFFFF. Each step swaps the register's two bytes before
        /// folding in the next byte.
        /// </summary>
        public static UInt16 GetIcs4PacketChecksum(List<byte> bytes)
        {
            UInt16 crc = 0xFFFF;
            foreach (byte x in bytes)
            {
                crc = (ushort)(crc >> 8 | crc << 8);
                crc ^= x;
                crc ^= (ushort)((crc & 0xFF) >> 4);
                crc ^= (ushort)(crc << 8 << 4);
                crc ^= (ushort)((crc & 0xFF) << 4 << 1);
            }
            return crc;
        }

        /// <summary>
        /// Gets the checksum for the flash.
        /// </summary>
        /// <param name="bytes">The bytes.</param>
        /// <returns></returns>
        public static UInt16 GetFlashChecksum(List<byte> bytes)
        {
            UInt16 crc = 0xFFFF;
            foreach (byte x in bytes)
            {
                crc = (ushort)(crc >> 8 | crc << 8);
                crc ^= x;
                crc ^= (ushort)((crc & 0xFF) >> 4);
                crc ^= (ushort)(crc << 8 << 4);
                crc ^= (ushort)((crc & 0xFF) << 4 << 1);
            }
            return crc;
        }

        /// <summary>
        /// Gets the checksum for the Rescue app.
        /// </summary>
        /// <param name="bytes">The bytes.</param>
        /// <returns></returns>
        public static UInt32 GetRescueChecksum(IEnumerable<byte> bytes)
        {
            // Works in a 32-bit register, but the byte swap reads only bits 0 to 15, which drops
            // whatever the shift by 12 pushed above them, and the final mask does the same. The
            // result therefore equals GetFlashChecksum for the same bytes.
            uint value = 0xFFFF;
            foreach (byte x in bytes)
            {
                value = ((value >> 8) & 0xFF) | ((value << 8) & 0xFF00);
                value ^= (uint)(x & 0xFF);
                value ^= ((value >> 4) & 0x0F);
                value ^= value << 12;
                value ^= (value & 0xFF) << 5;
            }

            return (value & 0xFFFF);
        }

        public static UInt16 GetFlashChecksum16(IEnumerable<byte> bytes, long? maxBytes = null)
        {
            // A null maxBytes means no limit. Zero is allowed: it hashes nothing and returns
            // 0xFFFF. The exception thrown here is this namespace's ArgumentException, which logs.
            if (maxBytes != null)
            {
                if (maxBytes < 0)
                    throw new ArgumentException(string.Format("MaxBytes argument must be positive or zero (maxBytes: {0})", maxBytes));
            }
            ushort value = 0xFFFF;
            // A countdown of -1 marks no limit and is never decremented. Example: maxBytes 2 over
            // five bytes hashes the first two, then breaks once the countdown reaches 0.
            long countdown = maxBytes != null ? (long)maxBytes : -1;
            foreach (byte x in bytes)
            {
                if (countdown >= 0)
                {
                    if (countdown == 0)
                        break;

                    countdown--;
                }

                value = (ushort)(value >> 8 | value << 8);
                value ^= x;
                value ^= (ushort)((value & 0xFF) >> 4);
                value ^= (ushort)(value << 8 << 4);
                value ^= (ushort)((value & 0xFF) << 4 << 1);
            }
            return value;
        }

        /// <summary>
        /// Gets the flash checksum32.
        /// </summary>
        /// <param name="bytes">Input bytes</param>
        /// <returns>Calculated Crc as a 32 bit unsigned int</returns>
        // New generation flash Urib / Urib2 /* Crc is stored into a file with least significant byte first */
        public static UInt32 GetFlashChecksum32(List<byte> bytes, Int64 maxBytes)
        {
            // maxBytes sets how many leading bytes are hashed and must be a multiple of 4; bytes
            // beyond it are ignored. The list must hold at least maxBytes entries, or the indexer
            // throws.
            if (maxBytes % 4 != 0)
                throw new ArgumentException("Bytes count needs to be a multiple of 4");

            List<UInt32> crcBytes = new List<uint>();
            for (int i = 0; i < maxBytes - 3; i = i + 4)
            {
                // Packs four bytes least significant first: the bytes 01 02 03 04 become the word
                // 0x04030201.
                crcBytes.Add(((UInt32)bytes[i + 3] << 24) + ((UInt32)bytes[i + 2] << 16) + ((UInt32)bytes[i + 1] << 8) + ((UInt32)bytes[i]));
            }

            UInt32 crc = 0xFFFFFFFF;
            List<UInt32> table = new List<UInt32>() { 0, 0x04c11db7, 0x09823b6e, 0x0d4326d9, 0x130476dc, 0x17c56b6b, 0x1a864db2, 0x1e475005, 0x2608edb8, 0x22c9f00f, 0x2f8ad6d6, 0x2b4bcb61, 0x350c9b64, 0x31cd86d3, 0x3c8ea00a, 0x384fbdbd };
            foreach (UInt32 x in crcBytes)
            {
                // Each word is XORed in whole. Eight 4-bit steps then shift out its 32 bits, each
                // using the top nibble to pick a table entry. No final XOR is applied.
                crc ^= x;          // Init data
                crc = ((crc << 4) ^ table[(int)(crc >> 28)]);
                crc = ((crc << 4) ^ table[(int)(crc >> 28)]);
                crc = ((crc << 4) ^ table[(int)(crc >> 28)]);
                crc = ((crc << 4) ^ table[(int)(crc >> 28)]);
                crc = ((crc << 4) ^ table[(int)(crc >> 28)]);
                crc = ((crc << 4) ^ table[(int)(crc >> 28)]);
                crc = ((crc << 4) ^ table[(int)(crc >> 28)]);
                crc = ((crc << 4) ^ table[(int)(crc >> 28)]);
            }

            return crc;
        }
    }
}
