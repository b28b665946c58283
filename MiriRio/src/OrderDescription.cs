/*
 * Recognises order files whose name is only digits, optionally followed by _modified, and turns a
 * list of paths into such descriptions sorted by order number. A name that fits neither form
 * leaves Path null, and GetOrderDescriptions uses that to drop it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MiriRio
{
    [ClassName("OrderDescription")]
    #region Order description
    public class OrderDescription
    {
        public string Path { get; set; }
        public long OrderNumber { get; set; }

        public bool Modified { get; set; }
        public string OriginalPath { get; set; }

        public OrderDescription(string path)
        {
            var fileName = path.FileGetName(false);
            if (fileName.IsNotNullOrEmpty())
            {
                var match = Regex.Match(fileName.ToLower(), "^(?<order>[0-9]+)$");
                if (match.Success)
                {
                    Path = path;
                    OrderNumber = match.Groups["order"].ToString().ToLong();
                    Modified = false;
                }
                else
                {
                    // Case does not matter because the name is lowered first. For 042_Modified the
                    // order is 42, and OriginalPath is the path with 042_Modified replaced by 42,
                    // so leading zeros are not kept.
                    match = Regex.Match(fileName.ToLower(), "^(?<order>[0-9]+)_modified$");
                    if (match.Success)
                    {
                        Path = path;
                        OrderNumber = match.Groups["order"].ToString().ToLong();
                        Modified = true;
                        OriginalPath = path.Replace(fileName, OrderNumber.ToString());
                    }
                }
            }
        }

        public static void GetOrderDescriptions(ref List<OrderDescription> orderDescriptions, List<string> files, Action progressAction = null)
        {
            orderDescriptions.Clear();

            OrderDescription od;
            foreach (var file in files)
            {
                od = new OrderDescription(file);
                if (od.Path.IsNotNullOrEmpty())
                { orderDescriptions.Add(od); }

                // Called once per input path, including paths that were dropped.
                progressAction.Execute();
            }

            // Assigns a new sorted list to the ref parameter. The list object the caller passed in
            // still holds the same items, in input order.
            orderDescriptions = orderDescriptions.OrderBy(f => f.OrderNumber).ToList();
        }

        public override string ToString()
        {
            return OrderNumber.ToString();
        }
    }
    #endregion
}
