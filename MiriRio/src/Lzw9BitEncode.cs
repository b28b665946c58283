using System.Collections.Generic;

// LZW-encoded data should be sent 8-bits at a time using 9-bit code words
// The following values have special meanings for the 9-bit code...
//  0 to 255 --> same-ordinal BYTEs
//      256  --> clear code, reset code, first reference
//      257  --> end-of-data
//  258 to 511 --> available for references

namespace MiriRio
{
	[ClassName("Lzw9BitEncode")]
	public class Lzw9BitEncode  // Lempel-Ziv-Welch encoding using 9-bit codes
	{
		// LZW codes
		private const uint CodeClear = 0x100;       // if encountered in bit stream, reset state
		private const uint CodeEndOfData = 0x101;       // if encountered in bit stream, decode terminated
		private const uint CodeFirstComposit = 0x102;       // first reference code
		private const uint CodeFirst10bit = 0x200;       // first reference to exceed 9 bits

		// state variables for encoder and decoder
		private uint _bitAcc;
		/// <summary>
		/// Bits written into _bitAcc but not yet emitted; stays between 0 and 7 after each
		/// WriteBits call.
		/// </summary>
		private int _bitCnt;

		// buffer composit reference codes (or allow 10 to 12 bit codes)
		private uint[,] _next = new uint[CodeFirst10bit, 256];             // composit value references, indexed by root and appended values

		/// <summary>
		/// Each instance encodes exactly one stream, because the dictionary and bit state are not
		/// reset between calls.
		/// </summary>
		private bool _singleUse = true;

		// write bits out to an output sequence
		private IEnumerable<byte> WriteBits(uint data)
		{
			// Codes are packed MSB-first, so the first code's top 8 bits form the first output
			// byte and its last bit starts the next one.
			_bitAcc = (_bitAcc << 9) | data;
			_bitCnt += 9;
			while (_bitCnt >= 8)
			{
				_bitCnt -= 8;
				yield return (byte)((_bitAcc >> _bitCnt) & 0xFF);
			}
		}

		// flush any remaining bits as final byte with trailing bits zero filled in LSBs
		private IEnumerable<byte> WriteBits()
		{
			if (_bitCnt > 0)
			{
				// Pads the final partial byte with zeros in the low bits; e.g. 3 leftover bits are
				// shifted left by 5.
				int fill = 8 - _bitCnt;
				_bitAcc = _bitAcc << fill;
				_bitCnt = 0;
				yield return (byte)((_bitAcc >> _bitCnt) & 0xFF);
			}
		}

		// clear encode referencing state
		private void Clear() { System.Array.Clear(_next, 0, _next.Length); }

		// encode from input stream to output stream
		public IEnumerable<byte> Encode(IEnumerable<byte> inputStream)
		{
			if (!_singleUse)
			{
				throw new BusinessException("Single use only", true);
			}

			_singleUse = false;

			const uint NoRoot = uint.MaxValue;          // no pending root: a 0x00 byte is a root like any other
			uint root = NoRoot;                         // moving root of value being encoded
			uint newIndex = CodeFirstComposit;           // currently available reference

			foreach (byte item in inputStream)
			{
				if (root == NoRoot)
				{
					root = item;                            // assume root is fully written
				}
				else
				{
					uint encodeValue = _next[root, item];         // attempt to lookup matching composit value encoding
					if (encodeValue != 0)
					{
						root = encodeValue;                       // matches current composit root value
					}
					else
					{
						foreach (byte bits in WriteBits(root))        // writing composit root, record reference for future use
						{
							yield return bits;// first use value to root out -> the index will be read back as this value to
											  // lookup the composit values
						}

						// Since newIndex is reset once it reaches 0x200, this 0x1000 branch is
						// never reached, so codes stay at 9 bits.
						if (newIndex < 0x1000)
						{
							_next[root, item] = newIndex++;           // now we have stored a sequence for LZW compression reference future
						}
						else
						{
							Clear();                                // attempt to allow reuse of codes, the decoder must also
							newIndex = CodeFirstComposit;                 // prune references at the same time - or else they get out of sync!
						}
						// The clear code tells the decoder to start its table again at the same point.
						if (newIndex >= CodeFirst10bit)
						{
							Clear();                                // as encoder, skip only use 9 bit codes - forfeiting some use of 10,11,12 bit codes
							newIndex = CodeFirstComposit;
							foreach (byte bits in WriteBits(CodeClear))
							{
								yield return bits;
							}
						}

						root = item;                            // reset to match the read item as output later
					}
				}
			}       // have more input characters to encode

			// may still have root unwritten if the stream ended with one
			if (root != NoRoot)
			{
				foreach (byte bits in WriteBits(root))
				{
					yield return bits;
				}
			}

			// always a final code for terminating the decoding... will be different each time
			foreach (byte bits in WriteBits(CodeEndOfData))
			{
				yield return bits;
			}

			// write out any remaining bits
			foreach (byte bits in WriteBits())
			{
				yield return bits;
			}
		}
	}
}
