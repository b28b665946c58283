using System;
using System.Collections.Generic;
using System.Linq;

namespace MiriRio
{
    /// <summary>
    /// A block of addresses from Address up to, but not including, End.
    /// </summary>
    [ClassName("MemoryRange")]
    public class MemoryRange : IComparable<MemoryRange>
    {
        public virtual long Address { get; protected set; }
        public virtual long Size { get; protected set; }

        /// <summary>
        /// The first address after the range.
        /// </summary>
        public long End { get { return Address + Size; } }

        public MemoryRange() { }

        public MemoryRange(long address, long size)
        {
            Address = address;
            Size = size;
        }

        public static MemoryRange EmptyRange()
        {
            return new MemoryRange(0, 0);
        }

        /// <summary>
        /// Ranges are ordered by address, then by size; the range lists keep no overlaps, so the
        /// address alone orders them there.
        /// </summary>
        public int CompareTo(MemoryRange other)
        {
            if (other == null)
                return 1;
            var result = Address.CompareTo(other.Address);
            return result != 0 ? result : Size.CompareTo(other.Size);
        }

        /// <summary>
        /// True when the two ranges share at least one address; an empty range shares none.
        /// </summary>
        public bool Intersects(MemoryRange other)
        {
            return other != null && Size > 0 && other.Size > 0 && Address < other.End && other.Address < End;
        }

        public bool Intersects(IEnumerable<MemoryRange> others)
        {
            return others.Any(Intersects);
        }

        public override string ToString()
        {
            return $"Address 0x{Address:X8}, Size 0x{Size:X8}";
        }
    }
}
