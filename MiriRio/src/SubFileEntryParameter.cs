using System;
using System.Collections.Generic;
using System.Linq;

namespace MiriRio
{
    /// <summary>
    ///     Parameter for POL
    /// </summary>
    [ClassName("SubFileEntryParameter")]
    public class SubFileEntryParameter
    {
        /// <summary>
        ///     Constructor to create a analyse a GW parameter entry and and generate a simple entry for getting this information
        /// </summary>
        /// <param name="parameter">List of parameter of the entry</param>
        public SubFileEntryParameter(List<KeyValuePair<string, string>> parameter)
        {
            // A bitmask of 0xFFFF, which keeps all 16 bits, is used when the key is missing or its
            // value is outside 0..65535. For example, "bitmask=70000" leaves the mask at 0xFFFF.
            Bitmask = 0xFFFF;
            if (parameter.Any(req => req.Key.Equals("bitmask", StringComparison.InvariantCultureIgnoreCase)))
            {
                var item = parameter.First(req => req.Key.Equals("bitmask", StringComparison.InvariantCultureIgnoreCase));
                var value = item.Value;
                // TryParse writes 0 to wert on failure, so this initial value of 0xFFFF is never
                // what gets assigned.
                ushort wert = 0xFFFF;
                if (ushort.TryParse(value, out wert))
                {
                    Bitmask = wert;
                }
            }

            // Keys are compared ignoring case, so "id", "Id" and "ID" all match. If a key appears
            // more than once, only the first pair is used.
            Id = 0;
            if (parameter.Any(req => req.Key.Equals("ID", StringComparison.InvariantCultureIgnoreCase)))
            {
                var item = parameter.First(req => req.Key.Equals("ID", StringComparison.InvariantCultureIgnoreCase));
                var value = item.Value;
                var wert = 0;
                if (int.TryParse(value, out wert))
                {
                    Id = wert;
                }
            }

            X = 0;
            // The x and y keys are each one letter long and are matched ignoring case, so "X" and
            // "x" are treated as the same key. Both default to 0.
            if (parameter.Any(req => req.Key.Equals("x", StringComparison.InvariantCultureIgnoreCase)))
            {
                var item = parameter.First(req => req.Key.Equals("x", StringComparison.InvariantCultureIgnoreCase));
                var value = item.Value;
                var wert = 0;
                if (int.TryParse(value, out wert))
                {
                    X = wert;
                }
            }

            Y = 0;
            if (parameter.Any(req => req.Key.Equals("y", StringComparison.InvariantCultureIgnoreCase)))
            {
                var item = parameter.First(req => req.Key.Equals("y", StringComparison.InvariantCultureIgnoreCase));
                var value = item.Value;
                var wert = 0;
                if (int.TryParse(value, out wert))
                {
                    Y = wert;
                }
            }

            // A "Value" that is missing or not an int leaves Value at 0.
            Value = 0;
            if (parameter.Any(req => req.Key.Equals("Value", StringComparison.InvariantCultureIgnoreCase)))
            {
                var item = parameter.First(req => req.Key.Equals("Value", StringComparison.InvariantCultureIgnoreCase));
                var value = item.Value;
                var wert = 0;
                if (int.TryParse(value, out wert))
                {
                    Value = wert;
                }
            }
        }

        /// <summary>
        ///     Bitmask for setting and getting a value
        /// </summary>
        public UInt16 Bitmask { get; set; }

        /// <summary>
        ///     The Parameter Id
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        ///     X position to show the parameter value
        /// </summary>
        public int X { get; set; }

        /// <summary>
        ///     Y position to show the parameter value
        /// </summary>
        public int Y { get; set; }

        /// <summary>
        ///     The worth, which should be transmit of the parameter if isn't set just a GW entry
        /// </summary>
        public int Value { get; set; }
    }
}
