/*
 * Turns memory chunks into text load commands for serial transfer. SplitChunksToBlockSize first
 * cuts each chunk into consecutive pieces no larger than a block size, taking each piece from the
 * chunk's data with TakeMax. ConvertChunksToLoadCommands then trims the trailing pad bytes from
 * each piece and packs the count, address, data and checksum bytes into a B46Line. B46Line writes
 * them out as base64 alphabet characters. Everything is lazy, so no work happens until a caller
 * enumerates the results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace MiriRio
{
    [ClassName("MemoryChunkTools")]
    public static class MemoryChunkTools
    {
        #region private tools

        /// <summary>
        /// Packs bytes into a string six bits at a time, using the base64 alphabet with no '='
        /// padding; bits that do not yet fill a six-bit group wait in _bits until more bytes arrive
        /// or ToString is called.
        /// </summary>
        private class B46Line : IEnumerable
        {
            private string _line = "";
            private int _nBits = 0;
            /// <summary>
            /// Only the low _nBits bits count; older bits are shifted out or removed by the 0x3f
            /// mask in EncodeTopWord, so the value never has to be cleared.
            /// </summary>
            private uint _bits = 0;

            /// <summary>
            /// Adds the partial group on the fly without consuming it, so calling ToString twice
            /// gives the same text.
            /// </summary>
            public override string ToString()
            {
                if (_nBits <= 0)
                    return _line;

                return _line + EncodeTopWord();
            }
            public IEnumerator GetEnumerator()
            {
                throw new ImplementationException("GetEnumerator not implemented");
            }
            public void Add(byte b)
            {
                _nBits += 8;
                _bits <<= 8;
                _bits |= b;
                CommitBits();
            }

            /// <summary>
            /// Takes the top six pending bits, shifting left to zero-fill when fewer than six
            /// remain. Example: after Add(0x4D), the top six bits are 19, giving 'T'; in ToString
            /// the two remaining bits (01) become 010000 = 16, giving 'Q', so the result is "TQ".
            /// </summary>
            private char EncodeTopWord()
            {
                int shift = _nBits - 6;
                uint val = shift < 0 ? _bits << -shift : _bits >> shift;
                val &= 0x3f;

                if (val <= 25) return (char)(0x41 + val);
                if (val <= (26 + 25)) return (char)(0x61 + val - (26));
                if (val <= (26 + 26 + 9)) return (char)(0x30 + val - (26 + 26));
                if (val == (26 + 26 + 10)) return '+';
                if (val == (26 + 26 + 10 + 1)) return '/';
                throw new BusinessException("EncodeTopWord", true);
            }
            private void RemoveTopWord()
            {
                if (_nBits < 6)
                    throw new BusinessException($"RemoveTopWord: at least 6 bits expected (count: {_nBits})", true);
                _nBits -= 6;
            }
            private void CommitBits()
            {
                while (_nBits >= 6)
                {
                    _line += EncodeTopWord();
                    RemoveTopWord();
                }
            }
        }

        #endregion
        #region functions

        // Creates enumerable: split into mem units, split into sectors
        static public IEnumerable<KeyValuePair<MemorySector, MemoryChunk>> SplitChunksToBlockSize(IEnumerable<KeyValuePair<MemorySector, MemoryChunk>> chunkEnumeration)
        {
            foreach (var chunk in chunkEnumeration)
            {
                var blockSize = chunk.Key.BlockSize;

                if (chunk.Value.Size <= blockSize)
                {
                    yield return chunk;
                }
                else
                {
                    // Split chunk in blocks
                    var memBlocksEnumerator = chunk.Value.Data.GetEnumerator();
                    var bytesRemaining = chunk.Value.Size;
                    var memAdress = chunk.Value.Address;
                    // The data enumerator is shared across iterations, so each block continues
                    // where the previous one stopped; if Data is shorter than Size, splitting
                    // stops once Data runs out.
                    while (bytesRemaining > 0)
                    {
                        var block = TakeMax(ref memBlocksEnumerator, blockSize, out var totalTaken);
                        if (totalTaken == 0)
                            break;
                        yield return new KeyValuePair<MemorySector, MemoryChunk>(chunk.Key,
                            new MemoryChunk(memAdress, block));
                        // Example: Size 0x250 with BlockSize 0x100 yields pieces of 0x100, 0x100
                        // and 0x50 bytes, at Address, Address+0x100 and Address+0x200.
                        memAdress += totalTaken;
                        bytesRemaining -= totalTaken;
                    }
                }
            }
        }

        // Creates enumerable: convert Values to load commands for serial transfer
        static public IEnumerable<KeyValuePair<string, int>> ConvertChunksToLoadCommands(IEnumerable<KeyValuePair<MemorySector, MemoryChunk>> chunkEnumeration)
        {
            foreach (var chunk in SplitChunksToBlockSize(chunkEnumeration))
            {
                // Skip trailing padding
                var trimmedData = chunk.Value.Data.ToList();
                // Only trailing pad bytes are dropped, so the start address stays valid; a piece
                // made up entirely of PadValue gives -1 and produces no command.
                var lastNotPad = trimmedData.FindLastIndex(d => (d != chunk.Key.PadValue));
                if (lastNotPad >= 0)
                {
                    var redundant = trimmedData.Count - (lastNotPad + 1);
                    trimmedData.RemoveRange(lastNotPad + 1, redundant);

                    // Do the thing
                    byte checkSum = (byte)(trimmedData.Count + chunk.Value.Address + (chunk.Value.Address >> 8) + (chunk.Value.Address >> 16));

                    // Line layout: count byte, three address bytes (high to low), the data, then
                    // the checksum. The checksum is the byte sum of every earlier field, because
                    // truncating the long sum to a byte equals adding each low byte mod 256.
                    // Example: data 01 02 FF FF at 0x000100 with pad FF gives count 2 and checksum
                    // 2+0+1+0+1+2 = 6.
                    var line = new B46Line();
                    line.Add((byte)trimmedData.Count);
                    line.Add((byte)(chunk.Value.Address >> 16));
                    line.Add((byte)(chunk.Value.Address >> 8));
                    line.Add((byte)(chunk.Value.Address));

                    foreach (var b in trimmedData)
                    {
                        line.Add(b);
                        checkSum += b;
                    }
                    line.Add(checkSum);

                    yield return new KeyValuePair<string, int>(line.ToString(), trimmedData.Count);
                }
            }
        }

        // Creates enumerable: split into mem units
        static public IEnumerable<MemoryChunk> SplitChunksToBlockSize(IEnumerable<MemoryChunk> chunkEnumeration, long blockSize)
        {
            foreach (var chunk in chunkEnumeration)
            {
                if (chunk.Size <= blockSize)
                {
                    yield return chunk;
                }
                else
                {
                    // Split chunk in blocks
                    var memBlocksEnumerator = chunk.Data.GetEnumerator();
                    var bytesRemaining = chunk.Size;
                    var memAdress = chunk.Address;
                    while (bytesRemaining > 0)
                    {
                        var block = TakeMax(ref memBlocksEnumerator, blockSize, out var totalTaken);
                        if (totalTaken == 0)
                            break;
                        yield return new MemoryChunk(memAdress, block);
                        memAdress += totalTaken;
                        bytesRemaining -= totalTaken;
                    }
                }
            }
        }

        // Takes <= maxElements from seq, removes those from yield from
        static public T[] TakeMax<T>(ref IEnumerator<T> seq, long maxElements, out long taken)
        {
            // The upper bound keeps the array allocation within the int size limit; a zero or
            // negative block size is rejected here, not in the callers.
            if (maxElements <= 0 || maxElements > int.MaxValue)
                throw new ArgumentException($"TakeMax: MaxElements must be in [1..0x7FFFFFFF] (maxElements: {maxElements})");

            // The full-size buffer is allocated up front and cut down to the number of elements
            // actually read, so the array length always equals taken.
            var arr = new T[maxElements];

            var i = 0;
            while (maxElements-- > 0)
            {
                if (!seq.MoveNext())
                    break;
                arr[i] = seq.Current;
                ++i;
            }

            taken = i;

            Array.Resize(ref arr, i);

            return arr;
        }

        #endregion
    }
}
