using System.Collections.Generic;
using System.Linq;

namespace MiriRio
{
    /// <summary>
    /// The bytes held at a memory range; the size is the number of bytes.
    /// </summary>
    [ClassName("MemoryChunk")]
    public class MemoryChunk : MemoryRange
    {
        private readonly byte[] _data;

        public IEnumerable<byte> Data { get { return _data; } }

        public MemoryChunk(long address, IEnumerable<byte> data) : base(address, 0)
        {
            _data = data.ToArray();
            Size = _data.Length;
        }

        /// <summary>
        /// The byte at an absolute address inside the chunk.
        /// </summary>
        public byte this[long address]
        {
            get { return _data[address - Address]; }
            set { _data[address - Address] = value; }
        }
    }
}
