using System.Collections.Generic;

// LZW-encoded data sent 8-bits at a time using 9-bit code words
// The following values have special meanings for the 9-bit code...
//  0 to 255 --> same-ordinal BYTEs
//      256  --> clear code, reset code, first reference
//      257  --> end-of-data
//  258 to 511 --> available for references

namespace MiriRio
{
	[ClassName("Lzw9BitDecode")]
	public class Lzw9BitDecode   // Lempel-Ziv-Welch decoding using 9-bit codes
	{
		// LZW codes
		private const uint CodeClear = 0x100;   // if encountered in bit stream, reset state
		private const uint CodeEndOfData = 0x101;   // if encountered in bit stream, decode terminated
		private const uint CodeFirstComposit = 0x102;   // first reference code
		private const uint CodeFirst10bit = 0x200;   // first reference to exceed 9 bits

		// state variables for encoder and decoder
		private uint _bitAcc;
		private int _bitCnt;
		/// <summary>
		/// Indexed by code minus 0x102, giving 254 slots for codes 0x102..0x1FF.
		/// </summary>
		private byte[] _codeBytes = new byte[CodeFirst10bit - CodeFirstComposit];           // array of last byte of composits
		private uint[] _codeRefs = new uint[CodeFirst10bit - CodeFirstComposit];            // matching references to reduce to unit bytes
		private bool _singleUse = true;

		// method to get data from input as encoded bits
		private uint GetNextCode(IEnumerator<byte> inBytes)
		{
			// Reads whole bytes until at least 9 bits are buffered; a stream that ends before
			// end-of-data raises an error.
			while (_bitCnt < 9)
			{
				if (!inBytes.MoveNext())
				{
					throw new BusinessException("End of stream encountered", true);
				}

				_bitAcc = (_bitAcc << 8) | inBytes.Current;
				_bitCnt += 8;
				// get more input
			}
			_bitCnt -= 9;
			uint byteCoded = _bitAcc >> _bitCnt;
			// Only the unread low bits are kept, so at most 16 bits are ever held in the
			// accumulator.
			_bitAcc &= (uint)((1 << _bitCnt) - 1);
			return byteCoded;
		}

		// write out unit bytes for expanded composit value
		private byte GetByteAtCode(uint code)
		{
			if (code < CodeFirstComposit)
			{
				return (byte)code;
			}
			return _codeBytes[code - CodeFirstComposit];
		}

		// decode input stream to output stream
		public IEnumerable<byte> Decode(IEnumerable<byte> inputStream)
		{
			if (!_singleUse)
			{
				throw new BusinessException("Single use only", true);
			}

			_singleUse = false;

			IEnumerator<byte> inBytes = inputStream.GetEnumerator();
			List<uint> codes = new List<uint>();   // list of reference codes for an expanded byte sequence - different each time
			uint newCode = CodeFirstComposit;          // available code for composit byte sequence reference

			uint code;                             // current code - different each time
			while (true)
			{
				code = GetNextCode(inBytes);
				if (code == CodeEndOfData)        // end of encoding
				{
					yield break;
				}
				else if (code == CodeClear)           // clear received
				{
					// Only the next-code counter is reset; old table entries are left in place and
					// overwritten as new codes are assigned.
					newCode = CodeFirstComposit;          // reset composits and just get back to len 1 code root values
				}
				else
				{
					// check for properly formed byte sequence
					if (code >= newCode || newCode >= CodeFirst10bit)
					{          // first reference above 9bit code - would need to use 11th bit, which we do not decode
						throw new BusinessException("Bad code sequence", true);                     // treat as file corruption
					}

					// byte sequences get remembered in the context of the last composite code root...
					_codeRefs[newCode - CodeFirstComposit] = code;       // remember which codes are referenced with this one for expansion 

					// expand this code - could be the extended last byte code value or a tree of known codes ending in
					//      a final root value.  Roots occur at code values 0 to CodeFirstComposite - 1, below that value
					//      it is itself a byte value
					codes.Clear();     // use the list of references to expand out this reference back to the root
					while (code >= CodeFirstComposit)
					{                               // first extended byte code
						codes.Insert(0, code);        // build in reverse as we search for the root
						code = _codeRefs[code - CodeFirstComposit];
					}
					if (newCode > CodeFirstComposit)
					{
						// Fills in the previous entry's last byte with this sequence's first byte,
						// which is why an entry's last byte is known only one code later.
						_codeBytes[newCode - CodeFirstComposit - 1] = (byte)code;             // this ends up being the last byte of the written child sequence
					}
					// write out the root byte value
					yield return GetByteAtCode(code);        // root value is always a byte value < 256

					foreach (uint step in codes)
					{      // this ends up creating the child nodes of the code
						yield return GetByteAtCode(step);
					}
					// Every data code defines exactly one new entry, matching the encoder, which
					// adds one entry per emitted code.
					newCode++;                              // next code, reuse can occur if encoder has reset code
				}
			}
		}
	}
}
