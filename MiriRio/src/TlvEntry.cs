using System;
using System.Collections.Generic;
using System.Linq;

namespace MiriRio
{
    /// <summary>
    /// Class describing an entry for the Tag Length Value (TLV) structure.
    /// </summary>
    [ClassName("TlvEntry")]
    public class TlvEntry
    {
        #region Properties

        /// <summary>
        /// Identifier that describes the entry.
        /// </summary>
        /// <remarks>
        /// MSB: Class (1:0) (Universal, Application, Context, Private)
        /// Primitive / Constructed bit (5)
        /// Tag number (4:0)
        /// </remarks>
        public byte Identifier { get; private set; }
        /// <summary>
        /// List of bytes describing the Length of the Value.
        /// </summary>
        public List<byte> Length { get; private set; }
        /// <summary>
        /// List of bytes describing the Value.
        /// </summary>
        public List<byte> Value { get; private set; }
        /// <summary>
        /// List of bytes describing the ending [00 00]
        /// </summary>
        public List<byte> End { get; private set; }
        /// <summary>
        /// Total length of TLV bytes.
        /// </summary>
        public int TotalLength
        {
            // Counts the identifier byte, every length byte, the value and the two end-of-contents
            // bytes of the indefinite form. A one-byte string value gives 1 + 1 + 1 + 0 = 3.
            get { return 1 + Length.Count + Value.Count + End.Count; }
        }

        /// <summary>
        /// Class that the TLV is from.
        /// </summary>
        public TlvIdentifierClass Class
        {
            // The top two bits select the class. Identifier 0x61 (0110 0001) gives (0x40 >> 6) =
            // 1.
            get { return (TlvIdentifierClass)((Identifier & 0xC0) >> 6); }
        }

        /// <summary>
        /// Indicates if the TLV is composite or primitive.
        /// </summary>
        public bool IsComposit
        {
            get { return (Identifier & 0x20) == 0x20; }
        }

        /// <summary>
        /// Tag number.
        /// </summary>
        public byte Tag
        {
            // The low five bits only, so tag numbers above 31 cannot be represented in this single
            // identifier byte.
            get { return (byte) (Identifier & 0x1F); }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor that initializes the lists.
        /// </summary>
        public TlvEntry()
        {
            Length = new List<byte>();
            Value = new List<byte>();
            End = new List<byte>();
        }

        /// <summary>
        /// Contructor that converts a BER byte array to a TLV type.
        /// </summary>
        /// <param name="bytes">Bytes in Basic Encoding Rules.</param>
        public TlvEntry(List<byte> bytes) : this()
        {
            // non-relevant out parameter
            bool invalid = false;

            // create bytes and verify that it constructed an entry from all the values.
            List<byte> restBytes = Construct(bytes, ref invalid);
            // Any trailing byte after the first entry counts as invalid input, so a buffer holding
            // two concatenated entries throws here rather than silently dropping the second.
            if (restBytes.Count > 0 || invalid)
            {
                throw new FileException(string.Format("TLV contains invalid value bytes: {0}", bytes.ToByteString()), true);
            }
        }

        /// <summary>
        /// Constructor with all the values needed.
        /// </summary>
        /// <param name="tlvClass">Indicates the class of TLV type.</param>
        /// <param name="tlvMeaning">Indicates if the TLV is primitive or composite.</param>
        /// <param name="tag">Tag number.</param>
        /// <param name="value">Value of the TLV.</param>
        /// <param name="indefiniteLength">Indicates if the TLV should have an indefinite length.</param>
        public TlvEntry(TlvIdentifierClass tlvClass, TlvIdentifierMeaning tlvMeaning, byte tag, List<byte> value, bool indefiniteLength = false)
            : this(CreateIdentifier(tlvClass, tlvMeaning, tag), value, indefiniteLength)
        {
        }

        /// <summary>
        /// Constructor with all the values needed.
        /// </summary>
        /// <param name="identifier">Identifier.</param>
        /// <param name="value">Value of the TLV.</param>
        /// <param name="indefiniteLength">Indicates if the TLV should have an indefinite length.</param>
        public TlvEntry(byte identifier, List<byte> value, bool indefiniteLength = false)
        {
            Identifier = identifier;
            // The value is copied, so later changes to the caller's list do not reach this entry.
            Value = value.ToList();

            // indefinite length
            if (indefiniteLength)
            {
                Length = new List<byte> {0x80};
                End = new List<byte> {0x00, 0x00};
            }
            // definite length
            else
            {
                int length = value.Count;

                // Lengths 0 to 127 fit in the single length byte. Bit 7 set would mean long form
                // or indefinite.
                if (length < 128)
                {
                    // short form
                    Length = new List<byte> {(byte)length};
                }
                // long form
                else if (length >= 128)
                {
                    // get lengths in bytes
                    List<byte> lengthBytes = BitConverter.GetBytes(length).ToList();
                    // reverse to get Big Endian format
                    lengthBytes.Reverse();

                    // remove "alignment" (0s) in the beginning
                    while (lengthBytes.Count > 1 && lengthBytes[0] == 0)
                        lengthBytes.RemoveAt(0);

                    // set the long form list
                    Length = new List<byte> {(byte)(0x80 + lengthBytes.Count)};
                    // Long form is 0x80 plus the count of following big-endian length bytes. A
                    // value of 300 bytes gives length bytes 82 01 2C.
                    Length.AddRange(lengthBytes);
                }

                // set the E.O.C. to 0
                End = new List<byte>();
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Method that combines the lists to a single list of bytes.
        /// </summary>
        /// <returns>A list of bytes.</returns>
        public List<byte> ToBytes()
        {
            List<byte> bytes = new List<byte> {Identifier};
            bytes.AddRange(Length);
            bytes.AddRange(Value);
            bytes.AddRange(End);
            return bytes;
        }

        /// <summary>
        /// Returns the entry as a string with the bytes.
        /// </summary>
        /// <returns>bytes in string format.</returns>
        public override string ToString()
        {
            return ToBytes().ToByteString();
        }

        /// <summary>
        /// Returns a list of TLV entries from the composite value.
        /// </summary>
        public List<TlvEntry> Entries(ref bool invalid)
        {
            
            if (!IsComposit)
            {
                return new List<TlvEntry>();
            }

            // A copy is parsed, so parsing never alters this entry's stored value. Primitive
            // entries yield an empty list and leave the invalid flag untouched.
            return ConstructEntries(Value.Copy(), ref invalid);
        }

        /// <summary>
        /// Method that converts a BER coded byte list to the TLV properties.
        /// </summary>
        /// <param name="bytes">The bytes to convert.</param>
        /// <returns>The rest of the bytes that was not used.</returns>
        public List<byte> Construct(List<byte> bytes, ref bool invalid)
        {
            // too few bytes.
            if (bytes.Count < 2)
            {
                // On every failure path the input list is returned unchanged and no property is
                // touched, so callers can rely on the remaining bytes being the full input.
                invalid = true;
                return bytes;
            }

            // short definite
            if (bytes[1] < 0x80)
            {
                int length = bytes[1];
                if (bytes.Count < 2 + length)
                {
                    invalid = true;
                    return bytes;
                }
                
                Identifier = bytes[0];
                // The raw length byte is kept so ToBytes reproduces the exact input encoding.
                Length = bytes.GetRange(1, 1);  // length could be calculated but is given in BER.
                Value = bytes.GetRange(2, length);
                End = new List<byte>();
                invalid = false;

                return bytes.CopyFrom(2 + length);
            }
                // long definite form
            else if (bytes[1] > 0x80)
            {
                int numberOfLengthBytes = bytes[1] - 0x80;
                if (bytes.Count < 2 + numberOfLengthBytes)
                {
                    invalid = true;
                    return bytes;
                }
                // The length bytes are read big-endian. Encoded lengths that need more than the
                // range of an int are not checked here.
                int length = bytes.GetRange(2, numberOfLengthBytes).ToInt(true); // length of value (Big Endian format).

                if (bytes.Count < 2 + numberOfLengthBytes + length)
                {
                    invalid = true;
                    return bytes;
                }
                Identifier = bytes[0];
                // Length keeps the 0x8n prefix byte and all n length bytes. For 82 01 2C that is
                // three bytes.
                Length = bytes.GetRange(1, 1 + numberOfLengthBytes);
                Value = bytes.GetRange(2 + numberOfLengthBytes, length);
                End = new List<byte>();
                invalid = false;

                return bytes.CopyFrom(2 + numberOfLengthBytes + length);
            }

            // long indefinite form
            else if (bytes[1] == 0x80)
            {
                // At least four bytes are needed: identifier, 0x80, and the two-byte end marker.
                if (bytes.Count < 4)
                {
                    invalid = true;
                    return bytes;
                }

                // Lengths consists of 0x80 since it is 'indefinite'.
                // End of contents has two 0x00
                int subEntriesLength = 0;
                // if it is not indicated as empty, parse sub entries until it hits 0x00 0x00.
                if (!(bytes[2] == 0x00 && bytes[3] == 0x00) && !GetSubEntries(bytes.CopyFrom(2), ref subEntriesLength))
                {
                    invalid = true;
                    return bytes;
                }

                Identifier = bytes[0];
                Length = bytes.GetRange(1, 1);
                // The value covers only the nested entries. The end-of-contents pair is stored
                // separately in End and skipped by the +4 when the rest is computed.
                Value = bytes.GetRange(2, subEntriesLength);
                End = new List<byte> {0x00, 0x00};

                invalid = false;
                return bytes.CopyFrom(4 + subEntriesLength);
            }

            // reserved for future use.
            else
            {
                invalid = true;
                return bytes;
            }
        }        

        /// <summary>
        /// Method in charge of checking the entries in indefinite form.
        /// </summary>
        /// <param name="bytes">Bytes used for constructing the entries.</param>
        /// <param name="subEntriesLength">Sum of subentries lengths.</param>
        /// <returns>True is valid.</returns>
        private bool GetSubEntries(List<byte> bytes, ref int subEntriesLength)
        {
            bool invalid = false;
            
            // Stops at the end marker or at the first entry that failed to parse. A failed
            // Construct consumes nothing, so the loop ends without adding its length.
            while (bytes.Count >= 2)
            {
                TlvEntry subEntry = new TlvEntry();

                // reference bool to TlvEntry.Construct
                if (bytes[0] == 0x00 && bytes[1] == 0x00)
                    break;
                if (invalid)
                    break;

                bytes = subEntry.Construct(bytes, ref invalid);
                // After a failed Construct the sub-entry keeps its empty default lists, so this
                // adds 1 even though nothing was consumed. The loop then ends on the next pass
                // because invalid is set.
                subEntriesLength += subEntry.TotalLength;
            }

            // remaining bytes needs to be [0x00 0x00] to contain the wanted [0x00 0x00] at the end.
            return bytes.Count >= 2 && bytes[0] == 0x00 && bytes[1] == 0x00;
        }

        /// <summary>
        /// Creates a list of entries from bytes.
        /// </summary>
        /// <param name="bytes">byte list</param>
        /// <returns>List of entries.</returns>
        public static List<TlvEntry> ConstructEntries(List<byte> bytes, ref bool invalid)
        {
            List<TlvEntry> entries = new List<TlvEntry>();
            
            // Parsing stops at the first invalid entry, but that partially parsed entry is still
            // added. Callers must check the invalid flag before using the list.
            while (bytes.Count > 0 && !invalid)
            {
                TlvEntry entry = new TlvEntry();
                bytes = entry.Construct(bytes, ref invalid);

                entries.Add(entry);
            }

            return entries;
        }

        #endregion

        #region Static

        /// <summary>
        /// Method for creating an identifier.
        /// </summary>
        /// <param name="tlvClass">Indicates the class of TLV type.</param>
        /// <param name="tlvMeaning">Indicates if the TLV is primitive or composite.</param>
        /// <param name="tagNumber">Tag number.</param>
        /// <returns>Identifier.</returns>
        public static byte CreateIdentifier(TlvIdentifierClass tlvClass, TlvIdentifierMeaning tlvMeaning, byte tagNumber)
        {
            // Each argument is masked to its own bit range, so an out-of-range tag or class cannot
            // spill into the other fields. Application (1), Composite (1), tag 1 gives 0x61.
            return (byte) ((((byte) tlvClass & 3) << 6) | (((byte) tlvMeaning & 1) << 5) | (tagNumber & 0x1F));
        }

        /// <summary>
        /// Creates an TLV object representing a string.
        /// </summary>
        /// <param name="value">String in byte format.</param>
        /// <returns>TLV object.</returns>
        public static TlvEntry CreateStringTlv(List<byte> value)
        {
            // Universal tag 4 marks a string. The value bytes are used unchanged.
            return new TlvEntry(TlvIdentifierClass.Universal, TlvIdentifierMeaning.Primitive, 0x04, value);
        }

        /// <summary>
        /// Creates a string with the TLV value.
        /// </summary>
        /// <param name="entry">Entry to read.</param>
        /// <returns>String in byte format.</returns>
        public List<byte> CreateStringValue() { return CreateStringValue(this); }

        public static List<byte> CreateStringValue(TlvEntry entry)
        {
            if (entry.Class != TlvIdentifierClass.Universal || entry.IsComposit || entry.Tag != 0x04)
            {
                throw new FileException(string.Format("TLV is not a string: {0}", entry), true);
            }

            // Returns the entry's own list, not a copy, so changes by the caller change the entry.
            return entry.Value;
        }

        /// <summary>
        /// Creates an TLV object representing an unsigned integer.
        /// </summary>
        /// <param name="value">Unsigned int value.</param>
        /// <returns>TLV object.</returns>
        public static TlvEntry CreateUnsignedIntTlv(uint value)
        {
            // get lengths in bytes
            List<byte> lengthBytes = BitConverter.GetBytes(value).ToList();
            // reverse to get Big Endian format
            lengthBytes.Reverse();

            // remove "alignment" (0s) in the beginning
            while (lengthBytes.Count > 1 && lengthBytes[0] == 0)
                lengthBytes.RemoveAt(0);

            // Private tag 0 marks an unsigned int. The value is the minimal big-endian form, at
            // least one byte: 0 becomes 00 and 300 becomes 01 2C.
            return new TlvEntry(TlvIdentifierClass.Private, TlvIdentifierMeaning.Primitive, 0, lengthBytes);
        }

        /// <summary>
        /// Creates an unsigned int value from the TLV object.
        /// </summary>
        /// <param name="entry">Entry to read.</param>
        /// <returns>Unsigned int value.</returns>
        public uint CreateUnsignedIntValue() { return CreateUnsignedIntValue(this); }

        public static uint CreateUnsignedIntValue(TlvEntry entry)
        {
            // An empty value is rejected rather than read as 0.
            if (entry.Class != TlvIdentifierClass.Private || entry.IsComposit || entry.Tag != 0 || entry.Value.IsNullOrEmpty())
            {
                throw new FileException(string.Format("TLV is not an unsigned int: {0}", entry), true);
            }

            uint value = 0;
            for (int i = 0; i < entry.Value.Count; i++)
            {
                // Big-endian. Bytes 01 2C give 0x0100 + 0x2C = 300. More than four value bytes
                // shift past 32 bits and those high bits are lost.
                value += ((uint)entry.Value[i]) << ((entry.Value.Count - 1 - i) * 8);
            }

            return value;
        }

        /// <summary>
        /// Creates an TLV object representing a signed integer.
        /// </summary>
        /// <param name="value">Signed int value.</param>
        /// <returns>TLV object.</returns>
        public static TlvEntry CreateSignedIntTlv(int value)
        {
            // get lengths in bytes
            List<byte> lengthBytes = BitConverter.GetBytes(value).ToList();
            // reverse to get Big Endian format
            lengthBytes.Reverse();
            
            // positive value. check for...
            if (value >=0)
            {
                // 000... 0011... 1111
                // remove "000..". 
                while (lengthBytes.Count > 1 && lengthBytes[0] == 0 && (lengthBytes[1] & 0x80) == 0)
                    lengthBytes.RemoveAt(0);
            }
            // negative value. check for...
            else if (value < 0)
            {
                // 111... 1100... 0000
                // remove "111..". 
                while (lengthBytes.Count > 1 && lengthBytes[0] == 0xFF && (lengthBytes[1] & 0x80) == 0x80)
                    lengthBytes.RemoveAt(0);
            }

            // Private tag 1 marks a signed int.
            return new TlvEntry(TlvIdentifierClass.Private, TlvIdentifierMeaning.Primitive, 0x01, lengthBytes);
        }

        /// <summary>
        /// Creates a signed int value from the TLV object.
        /// </summary>
        /// <param name="entry">Entry to read.</param>
        /// <returns>Signed int value.</returns>
        public static int CreateSignedIntValue(TlvEntry entry)
        {
            if (entry.Class != TlvIdentifierClass.Private || entry.IsComposit || entry.Tag != 0x01 || entry.Value.IsNullOrEmpty())
            {
                throw new FileException(string.Format("TLV is not a signed int: {0}", entry), true);
            }

            // first char should be a cast to sbyte with << (count-1 * 8)
            int value = ((sbyte) entry.Value[0]) << (entry.Value.Count - 1)*8;
            for (int i = 1; i < entry.Value.Count; i++)
            {
                value += entry.Value[i] << ((entry.Value.Count - 1 - i) * 8);
            }

            return value;
        }

        /// <summary>
        /// Method that converts a float to a TLV entry.
        /// </summary>
        /// <param name="value">Value as a float.</param>
        /// <returns>TLV entry.</returns>
        public static TlvEntry CreateFloatTlv(double value)
        {
            // get lengths in bytes
            List<byte> lengthBytes = BitConverter.GetBytes((float)value).ToList();
            // reverse to get Big Endian format
            lengthBytes.Reverse();
            
            // Private tag 2 marks a float: always four bytes of IEEE single precision in
            // big-endian order. The double is narrowed to float first, so precision beyond single
            // is lost.
            return new TlvEntry(TlvIdentifierClass.Private, TlvIdentifierMeaning.Primitive, 0x02, lengthBytes);
        }

        /// <summary>
        /// A parameter is an Application tag 1 composite holding the id, the type, then the value
        /// encoded by type. An unknown type leaves the composite empty rather than throwing.
        /// </summary>
        public static TlvEntry CreateParameterTlv(uint id, RnetFtdiHandler.ParameterTypes type, int value)
        {
            // Construct from inner to outer
            List<byte> innerBytes = new List<byte>();
            innerBytes.AddRange(CreateUnsignedIntTlv(id).ToBytes());
            innerBytes.AddRange(CreateUnsignedIntTlv((uint) type).ToBytes());

            switch (type)
            {
                case RnetFtdiHandler.ParameterTypes.Int8:
                case RnetFtdiHandler.ParameterTypes.Int16:
                case RnetFtdiHandler.ParameterTypes.Int32:
                    innerBytes.AddRange(CreateSignedIntTlv(value).ToBytes());
                    break;
                case RnetFtdiHandler.ParameterTypes.Uint8:
                case RnetFtdiHandler.ParameterTypes.Uint16:
                case RnetFtdiHandler.ParameterTypes.Uint32:
                    innerBytes.AddRange(CreateUnsignedIntTlv((uint) value).ToBytes());
                    break;
                case RnetFtdiHandler.ParameterTypes.Float32:
                    // The int value is passed as a double and sent as a float. Fractional values
                    // cannot be expressed through this method.
                    innerBytes.AddRange(CreateFloatTlv(value).ToBytes());
                    break;
                default:
                    innerBytes.Clear();
                    break;
            }

            // outer bytes
            TlvEntry parameter = new TlvEntry(TlvIdentifierClass.Application, TlvIdentifierMeaning.Composite, 0x1,innerBytes);

            // return total
            return parameter;
        }

        /// <summary>
        /// The array is a Universal tag 16 composite (a sequence) holding the element count, then
        /// each element. It is appended after the id and type inside the parameter. An unknown type
        /// throws.
        /// </summary>
        public static TlvEntry CreateParameterArrayTlv(uint id, RnetFtdiHandler.ParameterTypes type, params int[] values)
        {
            // Construct from inner to outer
            List<byte> innerBytes = new List<byte>();
            innerBytes.AddRange(CreateUnsignedIntTlv(id).ToBytes());
            innerBytes.AddRange(CreateUnsignedIntTlv((uint) type).ToBytes());

            List<byte> arrayValues = new List<byte>();
            arrayValues.AddRange(CreateUnsignedIntTlv((uint) values.Count()).ToBytes());

            switch (type)
            {
                case RnetFtdiHandler.ParameterTypes.Int8Array:
                case RnetFtdiHandler.ParameterTypes.Int16Array:
                case RnetFtdiHandler.ParameterTypes.Int32Array:
                    foreach (int value in values)
                    {
                        arrayValues.AddRange(CreateSignedIntTlv(value).ToBytes());
                    }
                    break;
                case RnetFtdiHandler.ParameterTypes.Uint8Array:
                case RnetFtdiHandler.ParameterTypes.Uint16Array:
                case RnetFtdiHandler.ParameterTypes.Uint32Array:
                    foreach (int value in values)
                    {
                        arrayValues.AddRange(CreateUnsignedIntTlv((uint) value).ToBytes());
                    }
                    break;
                case RnetFtdiHandler.ParameterTypes.Float32Array:
                    foreach (int value in values)
                    {
                        arrayValues.AddRange(CreateFloatTlv(value).ToBytes());
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException("type");
            }

            // Construct from inner to outer
            TlvEntry arrayTlv = new TlvEntry(TlvIdentifierClass.Universal, TlvIdentifierMeaning.Composite, 16, arrayValues);

            // outer bytes
            TlvEntry parameter = new TlvEntry(TlvIdentifierClass.Application, TlvIdentifierMeaning.Composite, 0x1, innerBytes.Concat(arrayTlv.ToBytes()).ToList());

            // return total
            return parameter;
        }

        public static TlvEntry CreateParameterMatrixTlv(uint id, RnetFtdiHandler.ParameterTypes type, uint rows, uint columns, params int[] values)
        {
            // The value count must equal rows times columns, so no partial matrix is encoded. Zero
            // rows with no values passes.
            if (values.Count() != rows * columns)
            {
                throw new ArgumentOutOfRangeException("values");
            }

            // Construct from inner to outer
            List<byte> innerBytes = new List<byte>();
            innerBytes.AddRange(CreateUnsignedIntTlv(id).ToBytes());
            innerBytes.AddRange(CreateUnsignedIntTlv((uint)type).ToBytes());

            List<byte> matrixValues = new List<byte>();
            // Rows and columns lead the sequence, followed by the values in the order given, so
            // the reader relies on the caller's row or column order.
            matrixValues.AddRange(CreateUnsignedIntTlv(rows).ToBytes());
            matrixValues.AddRange(CreateUnsignedIntTlv(columns).ToBytes());
            
            switch (type)
            {
                case RnetFtdiHandler.ParameterTypes.Int8Matrix:
                case RnetFtdiHandler.ParameterTypes.Int16Matrix:
                case RnetFtdiHandler.ParameterTypes.Int32Matrix:
                    foreach (int value in values)
                    {
                        matrixValues.AddRange(CreateSignedIntTlv(value).ToBytes());
                    }
                    break;
                case RnetFtdiHandler.ParameterTypes.Uint8Matrix:
                case RnetFtdiHandler.ParameterTypes.Uint16Matrix:
                case RnetFtdiHandler.ParameterTypes.Uint32Matrix:
                    foreach (int value in values)
                    {
                        matrixValues.AddRange(CreateUnsignedIntTlv((uint) value).ToBytes());
                    }
                    break;
                case RnetFtdiHandler.ParameterTypes.Float32Matrix:
                    foreach (int value in values)
                    {
                        matrixValues.AddRange(CreateFloatTlv(value).ToBytes());
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException("type");
            }

            // Construct from inner to outer
            TlvEntry matrixTlv = new TlvEntry(TlvIdentifierClass.Universal, TlvIdentifierMeaning.Composite, 0x10, matrixValues);

            // outer bytes
            TlvEntry parameter = new TlvEntry(TlvIdentifierClass.Application, TlvIdentifierMeaning.Composite, 0x1, innerBytes.Concat(matrixTlv.ToBytes()).ToList());

            // return total
            return parameter;
        }

        /// <summary>
        /// Each byte is encoded as an unsigned int TLV, not as raw bytes, so each element takes at
        /// least three bytes.
        /// </summary>
        public static TlvEntry CreateUnsignedIntSequenceTlv(params byte[] values)
        {
            List<byte> sequenceValues = new List<byte>();
            foreach (byte value in values)
            {
                sequenceValues.AddRange(CreateUnsignedIntTlv(value).ToBytes());
            }

            TlvEntry sequenceTlv = new TlvEntry(TlvIdentifierClass.Universal,
                TlvIdentifierMeaning.Composite, 0x10, sequenceValues);
            return sequenceTlv;
        }

        public static TlvEntry CreateUnsignedIntSequenceTlv(params uint[] values)
        {
            List<byte> sequenceValues = new List<byte>();
            foreach (uint value in values)
            {
                sequenceValues.AddRange(CreateUnsignedIntTlv(value).ToBytes());
            }

            TlvEntry sequenceTlv = new TlvEntry(TlvIdentifierClass.Universal,
                TlvIdentifierMeaning.Composite, 0x10, sequenceValues);
            return sequenceTlv;
        }

        public static TlvEntry CreateSignedIntSequenceTlv(params int[] values)
        {
            List<byte> sequenceValues = new List<byte>();
            foreach (int value in values)
            {
                sequenceValues.AddRange(CreateSignedIntTlv(value).ToBytes());
            }

            TlvEntry sequenceTlv = new TlvEntry(TlvIdentifierClass.Universal,
                TlvIdentifierMeaning.Composite, 0x10, sequenceValues);
            return sequenceTlv;
        }

        /// <summary>
        /// Values are narrowed to float here and again inside CreateFloatTlv. Both give the same
        /// single-precision result.
        /// </summary>
        public static TlvEntry CreateFloatSequenceTlv(params double[] values)
        {
            List<byte> sequenceValues = new List<byte>();
            foreach (double value32 in values)
            {
                float value = (float) value32;
                sequenceValues.AddRange(CreateFloatTlv(value).ToBytes());
            }

            TlvEntry sequenceTlv = new TlvEntry(TlvIdentifierClass.Universal,
                TlvIdentifierMeaning.Composite, 0x10, sequenceValues);
            return sequenceTlv;
        }

        /// <summary>
        /// The last entry must hold an unsigned int checksum over the exact re-encoded bytes of all
        /// earlier entries. Fewer than two entries is reported as a mismatch. A last entry that is
        /// not an unsigned int throws instead of returning false.
        /// </summary>
        public static bool VerifyChecksum(List<TlvEntry> tlvEntries)
        {
            // need at least two entries for this to make sense.
            if (tlvEntries.Count < 2)
            {
                return false;
            }

            // Add Everything besides the last TLV (checksum)
            List<byte> entryBytes = new List<byte>();
            for (int i = 0; i < tlvEntries.Count - 1; i++)
            {
                entryBytes.AddRange(tlvEntries[i].ToBytes());
            }

            // Compare checksums
            return ChecksumMethods.GetIcs4PacketChecksum(entryBytes) == CreateUnsignedIntValue(tlvEntries[tlvEntries.Count-1]);
        }

        #endregion
    }
}
