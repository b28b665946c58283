using System.Collections.Generic;
using System.Linq;

namespace MiriRio
{
    /// <summary>
    /// Memory chunks kept sorted by address and never overlapping, as read from hex and bin files.
    /// </summary>
    [ClassName("MemoryChunkList")]
    public class MemoryChunkList
    {
        private List<MemoryChunk> _chunks = new List<MemoryChunk>();

        public IEnumerable<MemoryChunk> Chunks { get { return _chunks; } }

        public IEnumerable<MemoryRange> Ranges { get { return _chunks.Cast<MemoryRange>(); } }

        public MemoryChunkList() { }

        /// <summary>
        /// The copy holds copies of the chunks, so writing to it leaves the original as it was.
        /// </summary>
        public MemoryChunkList(MemoryChunkList orig)
        {
            _chunks = orig._chunks.Select(c => new MemoryChunk(c.Address, c.Data)).ToList();
        }

        /// <summary>
        /// Empty chunks are not added; a chunk overlapping one already in the list is refused.
        /// </summary>
        public void Add(MemoryChunk chunk)
        {
            if (chunk.Size == 0)
                return;

            var index = _chunks.BinarySearch(chunk);
            if (index < 0)
                index = ~index;

            if (index > 0 && _chunks[index - 1].Intersects(chunk))
                throw new MemoryRangeException("Add: New chunk may not intersect with exsisting chunks", chunk, _chunks[index - 1]);

            if (index < _chunks.Count && _chunks[index].Intersects(chunk))
                throw new MemoryRangeException("Add: New chunk may not intersect with exsisting chunks", chunk, _chunks[index]);

            _chunks.Insert(index, chunk);
        }

        public MemoryChunk GetSingleChunk
        {
            get
            {
                if (_chunks.Count != 1)
                    throw new MemoryRangeException($"GetSingleChunk: Expecting 1 chunk (count: {_chunks.Count})", null, null);

                return _chunks.First();
            }
        }

        /// <summary>
        /// From the lowest start to the highest end, gaps included.
        /// </summary>
        public MemoryRange Bounds
        {
            get
            {
                if (_chunks.Count != 0)
                    return new MemoryRange(_chunks.First().Address, _chunks.Last().End - _chunks.First().Address);
                else
                    return MemoryRange.EmptyRange();
            }
        }

        /// <summary>
        /// Joins every chunk that ends where the next one starts, so data without gaps becomes one
        /// chunk.
        /// </summary>
        public void MergeAdjacentChunks()
        {
            var merged = new List<MemoryChunk>();
            var i = 0;
            while (i < _chunks.Count)
            {
                var address = _chunks[i].Address;
                var data = new List<byte>(_chunks[i].Data);
                var end = _chunks[i].End;
                while (++i < _chunks.Count && _chunks[i].Address == end)
                {
                    data.AddRange(_chunks[i].Data);
                    end = _chunks[i].End;
                }
                merged.Add(new MemoryChunk(address, data));
            }
            _chunks = merged;
        }

        /// <summary>
        /// Leaves one chunk covering exactly the range: gaps are filled with the pad value, which
        /// is 0xFF as erased flash reads back, and bytes outside the range are left out.
        /// </summary>
        public void PadToRange(MemoryRange range, byte padValue = 0xFF)
        {
            var data = Enumerable.Repeat(padValue, (int)range.Size).ToArray();
            foreach (var chunk in _chunks.Where(c => c.Intersects(range)))
            {
                for (var address = System.Math.Max(chunk.Address, range.Address); address < System.Math.Min(chunk.End, range.End); address++)
                    data[address - range.Address] = chunk[address];
            }
            _chunks = new List<MemoryChunk>() { new MemoryChunk(range.Address, data) };
        }

        /// <summary>
        /// Reads a value of 1 to 8 bytes; every byte must lie inside one chunk.
        /// </summary>
        public long Read(long address, int length, Endian endian)
        {
            var chunk = FindChunk(address, length);
            long value = 0;
            for (var i = 0; i < length; i++)
            {
                var b = chunk[endian == Endian.LittleEndian ? address + length - 1 - i : address + i];
                value = (value << 8) | b;
            }
            return value;
        }

        /// <summary>
        /// Overwrites bytes already held by one chunk; it does not add memory.
        /// </summary>
        public void Write(long value, long address, int length, Endian endian)
        {
            var chunk = FindChunk(address, length);
            for (var i = 0; i < length; i++)
            {
                var b = (byte)(value >> (8 * i));
                chunk[endian == Endian.LittleEndian ? address + i : address + length - 1 - i] = b;
            }
        }

        private MemoryChunk FindChunk(long address, int length)
        {
            var chunk = _chunks.FirstOrDefault(c => c.Address <= address && address + length <= c.End);
            if (chunk == null)
                throw new MemoryRangeException($"Address range not held by one chunk (address: 0x{address:X8} length: {length})", new MemoryRange(address, length));
            return chunk;
        }
    }
}
