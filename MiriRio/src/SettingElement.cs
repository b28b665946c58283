/*
 * Defines the XML-serialised settings model: a SettingElement holds a named list of SettingsValue
 * entries, and each value can carry SettingLink records. The second SettingElement constructor
 * decodes a TLV entry against an IdDefinition. It checks the id and type, then flattens a scalar,
 * array or matrix payload into plain int values. ConvertToParameterTlvEntry goes the other way: it
 * finds the definition again by the stored Id name and builds a parameter TLV from the values.
 * SetValues and HaveSameValues work position by position and need both elements to hold the same
 * number of values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace MiriRio
{
    /// <summary>
    /// Settings entry.
    /// </summary>
    [ClassName("SettingElement")]
    public class SettingElement
    {
        #region Properties

        /// <summary>
        /// ID of the setting.
        /// </summary>
        [XmlAttribute]
        public string Id { get; set; }

        /// <summary>
        /// List of setting values.
        /// </summary>
        [XmlElement("Value")]
        public List<SettingsValue> Values { get; set; }

        /// <summary>
        /// Optional note.
        /// </summary>
        [XmlElement]
        public AttributesElement Note { get; set; }

        /// <summary>
        /// True if value has been handled/processed/read.
        /// </summary>
        public bool ValueRead { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// XmlSerializer needs this parameterless constructor; every member is set to an empty or
        /// default value, so deserialised objects start with non-null collections.
        /// </summary>
        public SettingElement()
        {
            Id = String.Empty;
            Values = new List<SettingsValue>();
            Note = new AttributesElement();
            // ValueRead has no Xml attribute, but it is a public read/write property, so
            // XmlSerializer still writes it as a child element; it starts false here and is
            // changed only by code outside this class.
            ValueRead = false;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="idDefinition">ID definition that is the template for the setting values.</param>
        /// <param name="entry">TLV entry containing settings value.</param>
        public SettingElement(IdDefinition idDefinition, TlvEntry entry)
        {
            // Id takes the definition's Name rather than its numeric id.
            // ConvertToParameterTlvEntry looks the definition up by this name, so a round trip
            // depends on the name staying the same.
            Id = idDefinition.Name;
            Values = new List<SettingsValue>();
            Note = new AttributesElement();
            ValueRead = false;

            // Check that number of items in entry is as expected
            bool isConstructed = false;
            // The entry must split into exactly three children: [0] numeric id, [1] parameter type
            // and [2] the payload. Entries reports through the ref flag, and the code rejects the
            // entry whenever that flag comes back true.
            List<TlvEntry> entries = entry.Entries(ref isConstructed);
            // Structural mismatches return silently with Values empty; nothing is logged for this
            // case, unlike the id/type check below.
            if (isConstructed || entries.Count != 3)
            {
                return;
            }

            // Get ID and type
            uint id = TlvEntry.CreateUnsignedIntValue(entries[0]);
            // Both the id and the type read from the entry must match the definition. The enum is
            // cast to uint so it can be compared with the decoded number.
            uint type = TlvEntry.CreateUnsignedIntValue(entries[1]);
            if (idDefinition.Id != id || (uint)idDefinition.Type != type)
            {
                // Only this mismatch and the count mismatches below are logged; on every early
                // return the element keeps an empty Values list.
                LogHandler.Log("Invalid ID definition found for ID {0} and type {1}", id.ToHexString(true, 2), type);
                return;
            }

            // Segment value based on type of ID definition
            switch (type)
            {
                // A Void parameter is accepted but carries no data, so the element ends up with
                // zero values.
                case (uint)RnetFtdiHandler.ParameterTypes.Void:
                    return;

                // Scalar types yield exactly one value. Float32 is grouped with the signed types,
                // so its payload goes through CreateSignedIntValue like an Int32.
                case (uint)RnetFtdiHandler.ParameterTypes.Int8:
                case (uint)RnetFtdiHandler.ParameterTypes.Int16:
                case (uint)RnetFtdiHandler.ParameterTypes.Int32:
                case (uint)RnetFtdiHandler.ParameterTypes.Float32:
                    this.Values.Add(new SettingsValue(TlvEntry.CreateSignedIntValue(entries[2])));
                    break;

                // The unsigned result is cast to int; in an unchecked context the bit pattern is
                // kept, so 0xFFFFFFFF would be stored as -1.
                case (uint)RnetFtdiHandler.ParameterTypes.Uint8:
                case (uint)RnetFtdiHandler.ParameterTypes.Uint16:
                case (uint)RnetFtdiHandler.ParameterTypes.Uint32:
                    this.Values.Add(new SettingsValue((int)TlvEntry.CreateUnsignedIntValue(entries[2])));
                    break;

                // Array payload layout: child [0] is the element count n, followed by n element
                // children. For example, count 4 with 5 children in total is accepted when the
                // definition also lists 4 values.
                case (uint)RnetFtdiHandler.ParameterTypes.Int8Array:
                {
                    // Check that entry data is as expected
                    List<TlvEntry> values = entries[2].Entries(ref isConstructed);
                    // At least two children are required, so an array declaring zero elements is
                    // rejected here without a log message.
                    if (isConstructed || values.Count < 2 || values.Count != (TlvEntry.CreateUnsignedIntValue(values[0]) + 1))
                    {
                        return;
                    }
                    // Check that wanted number of values are available
                    uint arrayLen = TlvEntry.CreateUnsignedIntValue(values[0]);
                    // The declared length must match both the children present and the number of
                    // values in the definition. This is the only array failure that is logged.
                    if (arrayLen != values.Count - 1 || idDefinition.Values.Count != arrayLen)
                    {
                        LogHandler.Log("Settings entry {0} should have {1} values.", this.Id, idDefinition.Values.Count);
                        return;
                    }
                    // Add all values
                    for (int i = 0; i < values.Count - 1; i++)
                    {
                        // Children are offset by one because index 0 holds the count; element i
                        // comes from values[i + 1].
                        this.Values.Add(new SettingsValue(TlvEntry.CreateSignedIntValue(values[i + 1])));
                    }
                    break;
                }

                // Same layout and checks as Int8Array, but each element is read unsigned and cast
                // to int.
                case (uint)RnetFtdiHandler.ParameterTypes.Uint8Array:
                {
                    // Check that entry data is as expected
                    List<TlvEntry> values = entries[2].Entries(ref isConstructed);
                    if (isConstructed || values.Count < 2 || values.Count != (TlvEntry.CreateUnsignedIntValue(values[0]) + 1))
                    {
                        return;
                    }
                    // Check that wanted number of values are available
                    uint arrayLen = TlvEntry.CreateUnsignedIntValue(values[0]);
                    if (arrayLen != values.Count - 1 || idDefinition.Values.Count != arrayLen)
                    {
                        LogHandler.Log("Settings entry {0} should have {1} values.", this.Id, idDefinition.Values.Count);
                        return;
                    }
                    // Add all values
                    for (int i = 0; i < values.Count - 1; i++)
                    {
                        // The uint-to-int cast behaves as for unsigned scalars.
                        this.Values.Add(new SettingsValue((int)TlvEntry.CreateUnsignedIntValue(values[i + 1])));
                    }
                    break;
                }

                // Same layout as the other arrays; elements are read as signed integers.
                case (uint)RnetFtdiHandler.ParameterTypes.Int16Array:
                {
                    // Check that entry data is as expected
                    List<TlvEntry> values = entries[2].Entries(ref isConstructed);
                    if (isConstructed || values.Count < 2 || values.Count != (TlvEntry.CreateUnsignedIntValue(values[0]) + 1))
                    {
                        return;
                    }
                    // Check that wanted number of values are available
                    uint arrayLen = TlvEntry.CreateUnsignedIntValue(values[0]);
                    if (arrayLen != values.Count - 1 || idDefinition.Values.Count != arrayLen)
                    {
                        LogHandler.Log("Settings entry {0} should have {1} values.", this.Id, idDefinition.Values.Count);
                        return;
                    }
                    // Add all values
                    for (int i = 0; i < values.Count - 1; i++)
                    {
                        this.Values.Add(new SettingsValue(TlvEntry.CreateSignedIntValue(values[i + 1])));
                    }
                    break;
                }

                // Same layout as the other arrays; elements are read unsigned and cast to int.
                case (uint)RnetFtdiHandler.ParameterTypes.Uint16Array:
                {
                    // Check that entry data is as expected
                    List<TlvEntry> values = entries[2].Entries(ref isConstructed);
                    if (isConstructed || values.Count < 2 || values.Count != (TlvEntry.CreateUnsignedIntValue(values[0]) + 1))
                    {
                        return;
                    }
                    // Check that wanted number of values are available
                    uint arrayLen = TlvEntry.CreateUnsignedIntValue(values[0]);
                    if (arrayLen != values.Count - 1 || idDefinition.Values.Count != arrayLen)
                    {
                        LogHandler.Log("Settings entry {0} should have {1} values.", this.Id, idDefinition.Values.Count);
                        return;
                    }
                    // Add all values
                    for (int i = 0; i < values.Count - 1; i++)
                    {
                        this.Values.Add(new SettingsValue((int)TlvEntry.CreateUnsignedIntValue(values[i + 1])));
                    }
                    break;
                }


                // Same layout as the other arrays; elements are read as signed integers.
                case (uint)RnetFtdiHandler.ParameterTypes.Int32Array:
                {
                    // Check that entry data is as expected
                    List<TlvEntry> values = entries[2].Entries(ref isConstructed);
                    if (isConstructed || values.Count < 2 || values.Count != (TlvEntry.CreateUnsignedIntValue(values[0]) + 1))
                    {
                        return;
                    }
                    // Check that wanted number of values are available
                    uint arrayLen = TlvEntry.CreateUnsignedIntValue(values[0]);
                    if (arrayLen != values.Count - 1 || idDefinition.Values.Count != arrayLen)
                    {
                        LogHandler.Log("Settings entry {0} should have {1} values.", this.Id, idDefinition.Values.Count);
                        return;
                    }
                    // Add all values
                    for (int i = 0; i < values.Count - 1; i++)
                    {
                        this.Values.Add(new SettingsValue(TlvEntry.CreateSignedIntValue(values[i + 1])));
                    }
                    break;
                }

                // Same layout as the other arrays; elements are read unsigned and cast to int, so
                // values above int.MaxValue turn negative.
                case (uint)RnetFtdiHandler.ParameterTypes.Uint32Array:
                {
                    // Check that entry data is as expected
                    List<TlvEntry> values = entries[2].Entries(ref isConstructed);
                    if (isConstructed || values.Count < 2 || values.Count != (TlvEntry.CreateUnsignedIntValue(values[0]) + 1))
                    {
                        return;
                    }
                    // Check that wanted number of values are available
                    uint arrayLen = TlvEntry.CreateUnsignedIntValue(values[0]);
                    if (arrayLen != values.Count - 1 || idDefinition.Values.Count != arrayLen)
                    {
                        LogHandler.Log("Settings entry {0} should have {1} values.", this.Id, idDefinition.Values.Count);
                        return;
                    }
                    // Add all values
                    for (int i = 0; i < values.Count - 1; i++)
                    {
                        this.Values.Add(new SettingsValue((int)TlvEntry.CreateUnsignedIntValue(values[i + 1])));
                    }
                    break;
                }

                // Float32 arrays are decoded through CreateSignedIntValue, the same path used for
                // the signed integer arrays.
                case (uint)RnetFtdiHandler.ParameterTypes.Float32Array:
                {
                    // Check that entry data is as expected
                    List<TlvEntry> values = entries[2].Entries(ref isConstructed);
                    if (isConstructed || values.Count < 2 || values.Count != (TlvEntry.CreateUnsignedIntValue(values[0]) + 1))
                    {
                        return;
                    }
                    // Check that wanted number of values are available
                    uint arrayLen = TlvEntry.CreateUnsignedIntValue(values[0]);
                    if (arrayLen != values.Count - 1 || idDefinition.Values.Count != arrayLen)
                    {
                        LogHandler.Log("Settings entry {0} should have {1} values.", this.Id, idDefinition.Values.Count);
                        return;
                    }
                    // Add all values
                    for (int i = 0; i < values.Count - 1; i++)
                    {
                        this.Values.Add(new SettingsValue(TlvEntry.CreateSignedIntValue(values[i + 1])));
                    }
                    break;
                }

                // Matrix payload layout: [0] rows, [1] columns, then rows*columns element children
                // in sequence. For example, rows 2 and columns 3 need 8 children in total, and the
                // definition must list 6 values.
                case (uint)RnetFtdiHandler.ParameterTypes.Int8Matrix:
                {
                    // Check that entry data is as expected
                    List<TlvEntry> values = entries[2].Entries(ref isConstructed);
                    // Fewer than three children means no element data, so an empty matrix is
                    // rejected here without logging.
                    if (isConstructed || values.Count < 3)
                    {
                        return;
                    }
                    // Check that wanted number of values are available
                    uint rows = TlvEntry.CreateUnsignedIntValue(values[0]);
                    uint columns = TlvEntry.CreateUnsignedIntValue(values[1]);
                    // The product rows*columns is computed in uint and compared with the element
                    // count. The definition is compared only on the total count; its Rows and
                    // Columns are not checked against the decoded dimensions.
                    if (rows * columns != values.Count() - 2 || idDefinition.Values.Count != values.Count() - 2)
                    {
                        LogHandler.Log("Settings entry {0} should have {1} values.", this.Id, idDefinition.Values.Count);
                        return;
                    }
                    // Add all values
                    for (int i = 0; i < values.Count() - 2; i++)
                    {
                        // Elements start at index 2, after the two dimension children, and are
                        // stored flat in the order they arrive.
                        this.Values.Add(new SettingsValue(TlvEntry.CreateSignedIntValue(values[i + 2])));
                    }
                    break;
                }

                // Same matrix layout and checks as Int8Matrix, with elements read unsigned and
                // cast to int.
                case (uint)RnetFtdiHandler.ParameterTypes.Uint8Matrix:
                {
                    // Check that entry data is as expected
                    List<TlvEntry> values = entries[2].Entries(ref isConstructed);
                    if (isConstructed || values.Count < 3)
                    {
                        return;
                    }
                    // Check that wanted number of values are available
                    uint rows = TlvEntry.CreateUnsignedIntValue(values[0]);
                    uint columns = TlvEntry.CreateUnsignedIntValue(values[1]);
                    if (rows * columns != values.Count() - 2 || idDefinition.Values.Count != values.Count() - 2)
                    {
                        LogHandler.Log("Settings entry {0} should have {1} values.", this.Id, idDefinition.Values.Count);
                        return;
                    }
                    // Add all values
                    for (int i = 0; i < values.Count() - 2; i++)
                    {
                        this.Values.Add(new SettingsValue((int)TlvEntry.CreateUnsignedIntValue(values[i + 2])));
                    }
                    break;
                }

                // Same matrix layout; elements are read as signed integers.
                case (uint)RnetFtdiHandler.ParameterTypes.Int16Matrix:
                {
                    // Check that entry data is as expected
                    List<TlvEntry> values = entries[2].Entries(ref isConstructed);
                    if (isConstructed || values.Count < 3)
                    {
                        return;
                    }
                    // Check that wanted number of values are available
                    uint rows = TlvEntry.CreateUnsignedIntValue(values[0]);
                    uint columns = TlvEntry.CreateUnsignedIntValue(values[1]);
                    if (rows * columns != values.Count() - 2 || idDefinition.Values.Count != values.Count() - 2)
                    {
                        LogHandler.Log("Settings entry {0} should have {1} values.", this.Id, idDefinition.Values.Count);
                        return;
                    }
                    // Add all values
                    for (int i = 0; i < values.Count() - 2; i++)
                    {
                        this.Values.Add(new SettingsValue(TlvEntry.CreateSignedIntValue(values[i + 2])));
                    }
                    break;
                }

                // Same matrix layout; elements are read unsigned and cast to int.
                case (uint)RnetFtdiHandler.ParameterTypes.Uint16Matrix:
                {
                    // Check that entry data is as expected
                    List<TlvEntry> values = entries[2].Entries(ref isConstructed);
                    if (isConstructed || values.Count < 3)
                    {
                        return;
                    }
                    // Check that wanted number of values are available
                    uint rows = TlvEntry.CreateUnsignedIntValue(values[0]);
                    uint columns = TlvEntry.CreateUnsignedIntValue(values[1]);
                    if (rows * columns != values.Count() - 2 || idDefinition.Values.Count != values.Count() - 2)
                    {
                        LogHandler.Log("Settings entry {0} should have {1} values.", this.Id, idDefinition.Values.Count);
                        return;
                    }
                    // Add all values
                    for (int i = 0; i < values.Count() - 2; i++)
                    {
                        this.Values.Add(new SettingsValue((int)TlvEntry.CreateUnsignedIntValue(values[i + 2])));
                    }
                    break;
                }

                // Same matrix layout; elements are read as signed integers.
                case (uint)RnetFtdiHandler.ParameterTypes.Int32Matrix:
                {
                    // Check that entry data is as expected
                    List<TlvEntry> values = entries[2].Entries(ref isConstructed);
                    if (isConstructed || values.Count < 3)
                    {
                        return;
                    }
                    // Check that wanted number of values are available
                    uint rows = TlvEntry.CreateUnsignedIntValue(values[0]);
                    uint columns = TlvEntry.CreateUnsignedIntValue(values[1]);
                    if (rows * columns != values.Count() - 2 || idDefinition.Values.Count != values.Count() - 2)
                    {
                        LogHandler.Log("Settings entry {0} should have {1} values.", this.Id, idDefinition.Values.Count);
                        return;
                    }
                    // Add all values
                    for (int i = 0; i < values.Count() - 2; i++)
                    {
                        this.Values.Add(new SettingsValue(TlvEntry.CreateSignedIntValue(values[i + 2])));
                    }
                    break;
                }

                // Same matrix layout; elements are read unsigned and cast to int.
                case (uint)RnetFtdiHandler.ParameterTypes.Uint32Matrix:
                {
                    // Check that entry data is as expected
                    List<TlvEntry> values = entries[2].Entries(ref isConstructed);
                    if (isConstructed || values.Count < 3)
                    {
                        return;
                    }
                    // Check that wanted number of values are available
                    uint rows = TlvEntry.CreateUnsignedIntValue(values[0]);
                    uint columns = TlvEntry.CreateUnsignedIntValue(values[1]);
                    if (rows * columns != values.Count() - 2 || idDefinition.Values.Count != values.Count() - 2)
                    {
                        LogHandler.Log("Settings entry {0} should have {1} values.", this.Id, idDefinition.Values.Count);
                        return;
                    }
                    // Add all values
                    for (int i = 0; i < values.Count() - 2; i++)
                    {
                        this.Values.Add(new SettingsValue((int)TlvEntry.CreateUnsignedIntValue(values[i + 2])));
                    }
                    break;
                }

                // Float32 matrix elements are decoded through CreateSignedIntValue, the same path
                // as the signed integer matrices.
                case (uint)RnetFtdiHandler.ParameterTypes.Float32Matrix:
                {
                    // Check that entry data is as expected
                    List<TlvEntry> values = entries[2].Entries(ref isConstructed);
                    if (isConstructed || values.Count < 3)
                    {
                        return;
                    }
                    // Check that wanted number of values are available
                    uint rows = TlvEntry.CreateUnsignedIntValue(values[0]);
                    uint columns = TlvEntry.CreateUnsignedIntValue(values[1]);
                    if (rows * columns != values.Count() - 2 || idDefinition.Values.Count != values.Count() - 2)
                    {
                        LogHandler.Log("Settings entry {0} should have {1} values.", this.Id, idDefinition.Values.Count);
                        return;
                    }
                    // Add all values
                    for (int i = 0; i < values.Count() - 2; i++)
                    {
                        this.Values.Add(new SettingsValue(TlvEntry.CreateSignedIntValue(values[i + 2])));
                    }
                    break;
                }

                // Any type code not listed above leaves Values empty and logs nothing.
                default:
                    // Unknown type
                    return;
            }
        }

        #endregion

        /// <summary>
        /// Set vales to those in the specified setting.
        /// </summary>
        public bool SetValues(SettingElement setting)
        {
            // When the counts differ, nothing is copied and false is returned, so the caller can
            // tell the setting did not apply.
            if (this.Values.Count != setting.Values.Count)
            {
                return false;
            }

            // Only the integer Value is copied into the existing SettingsValue objects; this
            // element keeps its own Default labels and Links.
            for (int i = 0; i < this.Values.Count; i++)
            {
                this.Values[i].Value = setting.Values[i].Value;
            }

            return true;
        }

        /// <summary>
        /// Compare values with the values of the specified setting.
        /// </summary>
        /// <returns>True if values are the same, false otherwise.</returns>
        public bool HaveSameValues(SettingElement setting)
        {
            // Two elements with no values compare as equal, since the loop never runs.
            if (this.Values.Count != setting.Values.Count)
            {
                return false;
            }
            for (int i = 0; i < this.Values.Count; i++)
            {
                // Only Value is compared, position by position; Default and Links play no part in
                // equality.
                if (this.Values[i].Value != setting.Values[i].Value)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Convert setting to parameter entry.
        /// </summary>
        public TlvEntry ConvertToParameterTlvEntry()
        {
            // The definition is found again by the Id name taken from the decoding constructor. If
            // no definition has that name, no TLV is produced.
            IdDefinition idDefinition = EnvironmentHandler.IdSettings.GetIdDefinition(Id);
            if (idDefinition == null)
            {
                return null;
            }

            switch (idDefinition.Type)
            {
                case RnetFtdiHandler.ParameterTypes.Int8:
                case RnetFtdiHandler.ParameterTypes.Uint8:
                case RnetFtdiHandler.ParameterTypes.Int16:
                case RnetFtdiHandler.ParameterTypes.Uint16:
                case RnetFtdiHandler.ParameterTypes.Int32:
                case RnetFtdiHandler.ParameterTypes.Uint32:
                case RnetFtdiHandler.ParameterTypes.Float32:
                    // A scalar is encoded only when both the definition and this element hold
                    // exactly one value; otherwise the switch breaks and null is returned.
                    if (idDefinition.Values.Count == 1 && Values.Count == 1)
                    {
                        return TlvEntry.CreateParameterTlv(idDefinition.Id, idDefinition.Type, Values[0].Value);
                    }
                    break;

                case RnetFtdiHandler.ParameterTypes.Int8Array:
                case RnetFtdiHandler.ParameterTypes.Uint8Array:
                case RnetFtdiHandler.ParameterTypes.Int16Array:
                case RnetFtdiHandler.ParameterTypes.Uint16Array:
                case RnetFtdiHandler.ParameterTypes.Int32Array:
                case RnetFtdiHandler.ParameterTypes.Uint32Array:
                case RnetFtdiHandler.ParameterTypes.Float32Array:
                    // Arrays need the same count as the definition; the values are passed as a
                    // flat int array in stored order.
                    if (idDefinition.Values.Count == Values.Count)
                    {
                        return TlvEntry.CreateParameterArrayTlv(idDefinition.Id, idDefinition.Type, Values.Select(v => v.Value).ToArray());
                    }
                    break;

                case RnetFtdiHandler.ParameterTypes.Int8Matrix:
                case RnetFtdiHandler.ParameterTypes.Uint8Matrix:
                case RnetFtdiHandler.ParameterTypes.Int16Matrix:
                case RnetFtdiHandler.ParameterTypes.Uint16Matrix:
                case RnetFtdiHandler.ParameterTypes.Int32Matrix:
                case RnetFtdiHandler.ParameterTypes.Uint32Matrix:
                case RnetFtdiHandler.ParameterTypes.Float32Matrix:
                    // Matrices need the same total count. The dimensions come from the
                    // definition's Rows and Columns, not from anything stored in this element.
                    if (idDefinition.Values.Count == Values.Count)
                    {
                        return TlvEntry.CreateParameterMatrixTlv(idDefinition.Id, idDefinition.Type, idDefinition.Rows, idDefinition.Columns,
                            Values.Select(v => v.Value).ToArray());
                    }
                    break;
            }

            // Void, any type not listed, and every failed count check all end here with null.
            return null;
        }

        public override string ToString()
        {
            // For example, an element with Id "A" and two values yields "A (2 values)".
            return string.Format("{0} ({1} values)", Id, Values.Count);
        }
    }

    /// <summary>
    /// Link to other settings value.
    /// </summary>
    public class SettingLink
    {
        #region Properties

        /// <summary>
        /// Reference type, either value or an other settings ID.
        /// </summary>
        [XmlAttribute]
        public SettingLinkReferences Reference { get; set; }

        /// <summary>
        /// Operation, min, max or same as.
        /// </summary>
        [XmlAttribute]
        public SettingLinkOperations Operation { get; set; }

        /// <summary>
        /// Value 1.
        /// </summary>
        [XmlAttribute]
        public int Value1 { get; set; }
        /// <summary>
        /// Value 2.
        /// </summary>
        [XmlAttribute]
        public int Value2 { get; set; }
        /// <summary>
        /// Value 3.
        /// </summary>
        [XmlAttribute]
        public int Value3 { get; set; }
        /// <summary>
        /// Value 4.
        /// </summary>
        [XmlAttribute]
        public int Value4 { get; set; }
        /// <summary>
        /// Value 5.
        /// </summary>
        [XmlAttribute]
        public int Value5 { get; set; }
        /// <summary>
        /// Value 6.
        /// </summary>
        [XmlAttribute]
        public int Value6 { get; set; }
        /// <summary>
        /// Value 7.
        /// </summary>
        [XmlAttribute]
        public int Value7 { get; set; }
        /// <summary>
        /// Value 8.
        /// </summary>
        [XmlAttribute]
        public int Value8 { get; set; }
        /// <summary>
        /// Value 9.
        /// </summary>
        [XmlAttribute]
        public int Value9 { get; set; }
        /// <summary>
        /// Value 10.
        /// </summary>
        [XmlAttribute]
        public int Value10 { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// XmlSerializer needs this parameterless constructor; the link defaults to a Value
        /// reference with the Min operation and all ten values zero.
        /// </summary>
        public SettingLink()
        {
            Reference = SettingLinkReferences.Value;
            Operation = SettingLinkOperations.Min;
            Value1 = 0;
            Value2 = 0;
            Value3 = 0;
            Value4 = 0;
            Value5 = 0;
            Value6 = 0;
            Value7 = 0;
            Value8 = 0;
            Value9 = 0;
            Value10 = 0;
        }

        /// <summary>
        /// Constructor for value or boolean reference.
        /// </summary>
        /// <param name="reference">Reference type.</param>
        /// <param name="operation">Operation for link.</param>
        /// <param name="value1">First value to link to.</param>
        /// <param name="value2">Second value to link to.</param>
        public SettingLink(SettingLinkReferences reference, SettingLinkOperations operation, int value1, int value2)
        {
            // Only the first two values come from the caller; Value3 to Value10 are zeroed.
            Reference = reference;
            Operation = operation;
            Value1 = value1;
            Value2 = value2;
            Value3 = 0;
            Value4 = 0;
            Value5 = 0;
            Value6 = 0;
            Value7 = 0;
            Value8 = 0;
            Value9 = 0;
            Value10 = 0;
        }

        #endregion

        public override string ToString()
        {
            // All twelve properties are listed in declaration order, including the values that are
            // zero.
            return string.Format("Ref {0}, Op {1}, Value1 {2}, Value2 {3}, Value3 {4}, Value4 {5}, Value5 {6}, Value6 {7}, Value7 {8}, Value8 {9}, Value9 {10}, Value10 {11}", Reference,
                Operation, Value1, Value2, Value3, Value4, Value5, Value6, Value7, Value8, Value9, Value10);
        }
    }

    /// <summary>
    /// The settings value.
    /// </summary>
    public class SettingsValue
    {
        #region Properties

        /// <summary>
        /// Label of the default value.
        /// </summary>
        [XmlAttribute]
        public string Default { get; set; }

        /// <summary>
        /// The setting value.
        /// </summary>
        [XmlAttribute]
        public int Value { get; set; }

        /// <summary>
        /// Setting links.
        /// </summary>
        [XmlElement("Link")]
        public List<SettingLink> Links { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// XmlSerializer needs this parameterless constructor; Default starts empty and Links
        /// starts as an empty list, so neither is null after construction.
        /// </summary>
        public SettingsValue()
        {
            Default = String.Empty;
            Value = 0;
            Links = new List<SettingLink>();
        }

        /// <summary>
        /// The decoding constructor of SettingElement uses this overload, so decoded values always
        /// start with no Default label and no links.
        /// </summary>
        public SettingsValue(int value)
        {
            Default = String.Empty;
            Value = value;
            Links = new List<SettingLink>();
        }

        #endregion
    }
}
