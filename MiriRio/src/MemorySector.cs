/*
 * Describes one region of target memory: its type, start address, size, alignment, the largest
 * chunk that may be sent in one go (BlockSize) and the byte treated as erased padding (PadValue).
 * The constructor rejects a non-positive size, alignment or block size and then requires the
 * address, size and block size to be multiples of the alignment. Sectors order themselves through
 * MemoryRange's comparison, which the sorted sector list relies on.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace MiriRio
{
    [ClassName("MemorySector")]
    public class MemorySector : MemoryRange, IComparable<MemorySector>
    {
        public object Optional { get; set; }

        public MemoryType Type { get; protected set; }

        public override sealed long Address { get; protected set; }
        public override sealed long Size { get; protected set; }

        public long BlockSize { get; private set; } // Max chunkSize
        public byte PadValue { get { return _padValue; } set { _padValue = value; } }

        public long Alignment { get { return _alignment; } }

        private long _alignment = 1;
        private byte _padValue = 0xff;

        /// <summary>
        /// The shorter overloads default to Flash; the three-argument one reuses the alignment as
        /// the block size.
        /// </summary>
        public MemorySector(long address, long size) : this(MemoryType.Flash, address, size, 1, 1) { }
        public MemorySector(long address, long size, long alignment) : this(MemoryType.Flash, address, size, alignment, alignment) { }
        public MemorySector(long address, long size, long alignment, long blockSize) : this(MemoryType.Flash, address, size, alignment, blockSize) { }
        public MemorySector(MemoryType type, long address, long size, long alignment, long blockSize)
        {
            if (size <= 0)
                throw new ArgumentException($"Size must be at least 1 (size: {size})");
            if (alignment <= 0)
                throw new ArgumentException($"Alignment must be at least 1 (alignment: {alignment})");
            if (blockSize <= 0)
                throw new ArgumentException($"Block size must be at least 1 (blockSize: {blockSize})");

            Type = type;
            Address = address;
            Size = size;
            _alignment = alignment;
            BlockSize = blockSize;

            // Runs last so the checks see the stored values. Example: alignment 8 with address
            // 0x1004 throws, because 0x1004 % 8 = 4.
            TestAlignment();
        }

        /// <summary>
        /// Lazily yields back-to-back sectors of equal size; invalid arguments only throw when the
        /// sequence is enumerated.
        /// </summary>
        static public IEnumerable<MemorySector> BuildSectorRange(MemoryType type, long startAddress, long sectorSize, long amountOfSectors, long alignment, long blockSize)
        {
            for (var i = 0; i < amountOfSectors; i++)
                yield return new MemorySector(type, startAddress + i * sectorSize, sectorSize, alignment, blockSize);
        }

        private void TestAlignment()
        {
            if ((Address % Alignment) != 0)
                throw new ArgumentException($"TestAlignment: Address is not aligned (address: 0x{Address:X8} alignment: 0x{Alignment:X8})");
            if ((Size % Alignment) != 0)
                throw new ArgumentException($"TestAlignment: Size is not aligned (size: 0x{Size:X8} alignment: 0x{Alignment:X8})");
            if ((BlockSize % Alignment) != 0)
                throw new ArgumentException($"TestAlignment: BlockSize is not aligned (address: 0x{BlockSize:X8} blocksize: 0x{Alignment:X8})");
        }

        /// <summary>
        /// Lets List.BinarySearch in MemorySectorList order sectors through the default comparer,
        /// using the base range comparison.
        /// </summary>
        public int CompareTo(MemorySector rhs)
        {
            return base.CompareTo(rhs);
        }

        public override string ToString()
        {
            return $"Address 0x{Address:X8}, Size 0x{Size:X8}, BlockSize 0x{BlockSize:X}, Alignment 0x{Alignment:X}";
        }
    }
}
