using System;
using System.Collections.Generic;
using System.Linq;

namespace MiriRio
{
    /// <summary>
    ///     Icon of the JSM Entry
    /// </summary>
    [ClassName("SubFileEntryJsmIcon")]
    public class SubFileEntryJsmIcon
    {
        /// <summary>
        ///     Constructor to create a analyse a JSM Icon entry and and generate a simple entry for getting this information
        /// </summary>
        /// <param name="parameter">List of parameter of the entry</param>
        public SubFileEntryJsmIcon(List<KeyValuePair<string, string>> parameter)
        {
            // Every key is matched ignoring case, and only the first pair with a given key is
            // read, so later duplicates are ignored. A missing or unreadable value keeps the
            // default set just before it.
            Axis = 0;
            if (parameter.Any(req => req.Key.Equals("Axis", StringComparison.InvariantCultureIgnoreCase)))
            {
                var item = parameter.First(req => req.Key.Equals("Axis", StringComparison.InvariantCultureIgnoreCase));
                var value = item.Value;
                uint wert = 0;
                // uint.TryParse rejects negative numbers, values above uint.MaxValue and empty
                // text, so in those cases Axis stays 0.
                if (uint.TryParse(value, out wert))
                {
                    Axis = wert;
                }
            }

            // IconType defaults to 1 rather than 0, so an entry without a readable IconType still
            // gets type 1.
            IconType = 1;
            if (parameter.Any(req => req.Key.Equals("IconType", StringComparison.InvariantCultureIgnoreCase)))
            {
                var item = parameter.First(req => req.Key.Equals("IconType", StringComparison.InvariantCultureIgnoreCase));
                var value = item.Value;
                // TryParse sets wert to 0 when it fails, so this starting value of 1 is never
                // used. The fallback of 1 comes from the property assignment above.
                uint wert = 1;
                if (uint.TryParse(value, out wert))
                {
                    IconType = wert;
                }
            }

            Icon = 0;
            if (parameter.Any(req => req.Key.Equals("Icon", StringComparison.InvariantCultureIgnoreCase)))
            {
                var value = parameter.First(req => req.Key.Equals("Icon", StringComparison.InvariantCultureIgnoreCase)).Value;
                int wert = 0;
                // Icon is parsed as a signed int, unlike Axis and IconType, so a negative icon
                // value such as "-1" is kept.
                if (int.TryParse(value, out wert))
                {
                    Icon = wert;
                }
            }
        }

        /// <summary>
        ///     Axis for setting focus state icon representation on
        /// </summary>
        public uint Axis { get; set; }

        /// <summary>
        ///     The image type
        /// </summary>
        public uint IconType { get; set; }

        /// <summary>
        ///     The icon spec
        /// </summary>
        public int Icon { get; set; }
    }
}
