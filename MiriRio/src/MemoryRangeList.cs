/*
 * Keeps non-empty memory ranges sorted by MemoryRange's own ordering, with no two intersecting;
 * Add rejects any range that would overlap. Bounds and GetSingleRange read that sorted list, so
 * both depend on Add keeping it ordered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MiriRio
{
    [ClassName("MemoryRangeList")]
    public class MemoryRangeList : IEnumerable
    {
        private List<MemoryRange> _ranges = new List<MemoryRange>();
        public IEnumerable<MemoryRange> Ranges { get { return _ranges; } }

        public MemoryRangeList() { }

        public MemoryRangeList(MemoryRangeList orig)
        {
            // GetRange returns a new list holding the same elements, so adding to the copy leaves
            // the original's list unchanged.
            this._ranges = orig._ranges.GetRange(0, orig._ranges.Count);
        }

        public IEnumerator GetEnumerator()
        {
            throw new Exception("GetEnumerator not implemented");
        }

        public void Add(MemoryRange range)
        {
            if (range.Size == 0)
                return; // No need to add an empty address range

            // When the search misses, it returns the bitwise complement of the insertion point.
            // Only the neighbours on each side of that point are tested, which is enough because
            // the list already holds no intersections.
            var index = _ranges.BinarySearch(range);
            if (index < 0)
                index = ~index; // Find where to insert, if it is a total miss

            if (index > 0 && _ranges[index - 1].Intersects(range))
                throw new MemoryRangeException ("Add: New range may not intersect with exsisting ranges", range, _ranges[index - 1]);

            if (index < _ranges.Count && _ranges[index].Intersects(range))
                throw new MemoryRangeException("Add: New range may not intersect with exsisting ranges", range, _ranges[index]);

            _ranges.Insert(index, range);
        }

        public void Add(IEnumerable<MemoryRange> ranges)
        {
            // Stops at the first rejected range; ranges added before it stay in the list.
            foreach (var range in ranges)
                Add(range);
        }

        public MemoryRange GetSingleRange
        {
            get
            {
                if (_ranges.Count != 1)
                    throw new MemoryRangeException(string.Format("GetSingleRange: Expecting 1 range (count: {0})", _ranges.Count), null, null);

                return _ranges.First();
            }
        }

        public MemoryRange Bounds
        {
            get
            {
                // Example: a first range at 0x100 and a last range ending at 0x420 give bounds at
                // 0x100 with size 0x320, including any gaps between them.
                if (_ranges.Count != 0)
                    return new MemoryRange(_ranges.First().Address, _ranges.Last().End - _ranges.First().Address);
                else
                    return MemoryRange.EmptyRange();
            }
        }
    }
}
