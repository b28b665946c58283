/*
 * Keeps a list of memory sectors sorted by MemoryRange order and refuses any sector that overlaps
 * one already held. Each insert finds its place by binary search and only has to check the two
 * neighbours, because the list stays sorted and free of overlaps.
 */
using System.Linq;
using System.Collections;
using System.Collections.Generic;

namespace MiriRio
{
    [ClassName("MemorySectorList")]
    public class MemorySectorList : IEnumerable
    {
        public IEnumerable<MemorySector> Sectors { get { return _sectors; } }

        public MemorySector GetSingleSector { get { if (_sectors.Count != 1) throw new MemoryRangeException($"GetSingleSector: Expecting 1 sector (count: {_sectors.Count})", null, null); return _sectors.First(); } }

        public IEnumerable<MemoryRange> Ranges { get { return Sectors.Cast<MemoryRange>(); } }

        public IEnumerator GetEnumerator()
        {
            throw new ImplementationException("GetEnumerator not implemented");
        }

        public void Add(MemorySector sector)
        {
            int index = _sectors.BinarySearch(sector);

            if (index < 0)
                index = ~index;

            // A non-negative index means an equal-comparing sector exists; the complement turns a
            // miss into the insertion point.
            if ((index > 0) && (_sectors[index - 1].Intersects(sector)))
                throw new MemoryRangeException("Add: New sector may not intersect with exsisting sectors", sector, _sectors[index - 1]);

            if ((index < _sectors.Count) && (_sectors[index].Intersects(sector)))
                throw new MemoryRangeException("Add: New sector may not intersect with exsisting sectors", sector, _sectors[index]);

            _sectors.Insert(index, sector);
        }
        /// <summary>
        /// Adds sectors one at a time, so if one fails, the sectors added before it stay in the
        /// list.
        /// </summary>
        public void Add(IEnumerable<MemorySector> sectors)
        {
            foreach (var sector in sectors)
                Add(sector);
        }

        private readonly List<MemorySector> _sectors = new List<MemorySector>();
    }
}
