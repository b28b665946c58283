/*
 * Finds produced-order files in one directory by serial number, and optionally by order number,
 * both read from the leading digit groups of each file name. A wildcard listing narrows the
 * candidates, then a regex over the lower-cased name confirms the numbers, trying the
 * serial-order-index form first and the serial-order form second. Results are sorted by index,
 * where 0 stands for names that carry none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace MiriRio
{
    [ClassName("ProducedOrder")]
    public class ProducedOrder
    {
        #region Properties

        public string Path { get; set; }
        public int Index { get; set; }

        #endregion

        #region Constructors

        public ProducedOrder(string path)
        {
            Path = path;
            Index = 0;
        }

        public ProducedOrder(string path, int index)
        {
            Path = path;
            Index = index;
        }

        #endregion

        #region Methods

        /// <summary>
        /// The wildcard only requires the serial somewhere in the name; the regex then requires it
        /// as the leading digits and compares it as a number, so 00123_45.txt matches serial 123.
        /// </summary>
        public static List<ProducedOrder> Search(string directory, long serial, string extension)
        {
            List<ProducedOrder> orders = new List<ProducedOrder>();
            if (!directory.DirExists())
            {
                return orders;
            }

            foreach (var file in directory.DirGetFiles(false, $"*{serial}*{extension}").Select(o => new FileInfo(o)))
            {
                // With extension .txt, 123_45_2.txt gives serial 123, order 45 and Index 2.
                Match m = Regex.Match(file.Name.ToLower(), $"^(?<serial>[0-9]+)(?<split1>[^0-9]+)(?<order>[0-9]+)(?<split2>[^0-9]+)(?<index>[0-9]+){extension}");
                if (m.Success)
                {
                    if (m.Groups["serial"].ToString().ToLong(0) == serial)
                    {
                        orders.Add(new ProducedOrder(file.FullName, m.Groups["index"].ToString().ToInt(0)));
                    }
                }
                else
                {
                    // Tried only when the three-group form fails, as with 123_45.txt; such files
                    // get Index 0.
                    m = Regex.Match(file.Name.ToLower(), $"^(?<serial>[0-9]+)(?<split>[^0-9]+)(?<order>[0-9]+){extension}");
                    if (m.Success)
                    {
                        if (m.Groups["serial"].ToString().ToLong(0) == serial)
                        {
                            orders.Add(new ProducedOrder(file.FullName));
                        }
                    }
                }
            }
            // OrderBy is stable, so files with equal Index keep the order of the directory
            // listing.
            return orders.OrderBy(p => p.Index).ToList();
        }

        /// <summary>
        /// Works like the serial-only search, but the wildcard and both regex branches also require
        /// the order number, compared as a number.
        /// </summary>
        public static List<ProducedOrder> Search(string directory, long serial, long order, string extension)
        {
            List<ProducedOrder> orders = new List<ProducedOrder>();
            if (!directory.DirExists())
            {
                return orders;
            }

            foreach (var file in directory.DirGetFiles(false, $"*{serial}*{order}*{extension}").Select(o => new FileInfo(o)))
            {
                Match m = Regex.Match(file.Name.ToLower(), $"^(?<serial>[0-9]+)(?<split1>[^0-9]+)(?<order>[0-9]+)(?<split2>[^0-9]+)(?<index>[0-9]+){extension}");
                if (m.Success)
                {
                    if (m.Groups["serial"].ToString().ToLong(0) == serial && m.Groups["order"].ToString().ToLong(0) == order)
                    {
                        orders.Add(new ProducedOrder(file.FullName, m.Groups["index"].ToString().ToInt(0)));
                    }
                }
                else
                {
                    m = Regex.Match(file.Name.ToLower(), $"^(?<serial>[0-9]+)(?<split>[^0-9]+)(?<order>[0-9]+){extension}");
                    if (m.Success)
                    {
                        if (m.Groups["serial"].ToString().ToLong(0) == serial && m.Groups["order"].ToString().ToLong(0) == order)
                        {
                            orders.Add(new ProducedOrder(file.FullName));
                        }
                    }
                }
            }
            return orders.OrderBy(p => p.Index).ToList();
        }

        #endregion
    }
}
