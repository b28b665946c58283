/*
 * Turns the key/value pairs of a LIN entry into typed properties and resolves the names it reads
 * into numeric ids through the global settings. Keys are matched case-insensitively, and only the
 * first pair with a given key is used. A missing key, or a value that fails to parse, leaves the
 * default set just before it. The order of steps matters: Function, NodeType and ItemNr must be
 * read before the lookups that use them, and ParameterName before the parameter id and length are
 * resolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiriRio
{
    /// <summary>
    ///     LIN entry
    /// </summary>
    [ClassName("SubFileEntryLinParameter")]
    public class SubFileEntryLinParameter
    {
        /// <summary>
        ///     Constructor to create a analyse a LIN entry and and generate a simple entry for getting this information
        /// </summary>
        /// <param name="linParameter">List of parameter of the entry</param>
        public SubFileEntryLinParameter(List<KeyValuePair<string, string>> linParameter)
        {
            Function = string.Empty;
            if (linParameter.Any(req => req.Key.Equals("Function", StringComparison.InvariantCultureIgnoreCase)))
            {
                Function = linParameter
                    .First(req => req.Key.Equals("Function", StringComparison.InvariantCultureIgnoreCase))
                    .Value;
            }

            // Runs after Function is read so the lookup sees the entry's name; without a Function
            // key it gets the empty default.
            FunctionId = EnvironmentHandler.GlobalSettings.GetFunctionId(Function);
            FunctionTypeId = 0;
            if (linParameter.Any(req => req.Key.Equals("FunctionTypeID", StringComparison.InvariantCultureIgnoreCase)))
            {
                var item = linParameter.First(req => req.Key.Equals("FunctionTypeID", StringComparison.InvariantCultureIgnoreCase));
                var value = item.Value;
                ushort wert = 0;
                // ushort.TryParse fails for negative or too large text, so "70000" or "-1" leaves
                // FunctionTypeId at 0.
                if (ushort.TryParse(value, out wert))
                {
                    FunctionTypeId = wert;
                }
            }

            NodeType = string.Empty;
            if (linParameter.Any(req => req.Key.Equals("NodeType", StringComparison.InvariantCultureIgnoreCase)))
            {
                NodeType = linParameter
                    .First(req => req.Key.Equals("NodeType", StringComparison.InvariantCultureIgnoreCase))
                    .Value;
            }
            // With no NodeType key this lookup gets the empty default, and the resulting id feeds
            // both the actuator and the parameter lookups below.
            NodeTypeId = EnvironmentHandler.GlobalSettings.GetNodeTypeId(NodeType);
            ItemNr = 0;
            if (linParameter.Any(req => req.Key.Equals("ItemNr", StringComparison.InvariantCultureIgnoreCase)))
            {
                var item = linParameter.First(req => req.Key.Equals("ItemNr", StringComparison.InvariantCultureIgnoreCase));
                var value = item.Value;
                uint wert = 0;
                if (uint.TryParse(value, out wert))
                {
                    ItemNr = wert;
                }
            }

            // Needs NodeTypeId and ItemNr, so it must stay after both are assigned.
            ActuatorTypeId = EnvironmentHandler.GlobalSettings.GetActuatorType(NodeTypeId, ItemNr);

            ParameterName = string.Empty;
            if (linParameter.Any(req => req.Key.Equals("Name", StringComparison.InvariantCultureIgnoreCase)))
            {
                ParameterName = linParameter
                    .First(req => req.Key.Equals("Name", StringComparison.InvariantCultureIgnoreCase))
                    .Value;
            }

            // A nonzero plug-and-play setting id takes precedence over the node-specific parameter
            // table, and its length is fixed at 2.
            ParameterId = (ushort) EnvironmentHandler.GlobalSettings.GetPlugAndPlaySettingId(ParameterName);
            if (ParameterId > 0)
            {
                ParameterLength = 2;
            }
            else
            {
                // Falls back to the parameter table of this node type, looked up by name.
                var info = EnvironmentHandler.GlobalSettings.GetParameter(NodeTypeId, ParameterName);
                // An invalid lookup result gives id 0.
                ParameterId = info.IsValid ? (ushort) info.Id : (ushort) 0;
                // Ids below 240 take the length from the lookup result and ids from 240 up use 2;
                // for example id 12 gives info.Length and id 250 gives 2. An invalid result has id
                // 0, so its Length is still used.
                ParameterLength = ParameterId < 240 ? info.Length : 2;
            }

            // The default 0xFFFF keeps all 16 bits when no bitmask key is given.
            Bitmask = 0xFFFF;
            if (linParameter.Any(req => req.Key.Equals("bitmask", StringComparison.InvariantCultureIgnoreCase)))
            {
                // Set as soon as the key exists, even if its value then fails to parse and Bitmask
                // stays 0xFFFF.
                BitmaskDefined = true;
                var item = linParameter.First(req => req.Key.Equals("bitmask", StringComparison.InvariantCultureIgnoreCase));
                var value = item.Value;
                ushort wert = 0xFFFF;
                // Plain decimal parsing is used, so text such as "0x00FF" fails and the default
                // mask remains.
                if (ushort.TryParse(value, out wert))
                {
                    Bitmask = wert;
                }
            }

            Value = 0;
            if (linParameter.Any(req => req.Key.Equals("Value", StringComparison.InvariantCultureIgnoreCase)))
            {
                var item = linParameter.First(req => req.Key.Equals("Value", StringComparison.InvariantCultureIgnoreCase));
                var value = item.Value;
                var wert = 0;
                // A value outside the int range, such as "3000000000", fails to parse and leaves
                // Value at 0.
                if (int.TryParse(value, out wert))
                {
                    Value = wert;
                }
            }
        }

        /// <summary>
        ///     Function Name
        /// </summary>
        public string Function { get; set; }

        /// <summary>
        ///     Function Id
        /// </summary>
        public uint FunctionId { get; set; }

        /// <summary>
        ///     Function Mode/Issue
        /// </summary>
        public UInt16 FunctionTypeId { get; set; }

        /// <summary>
        ///     Node Name
        /// </summary>
        public string NodeType { get; set; }

        /// <summary>
        ///     Node Id
        /// </summary>
        public uint NodeTypeId { get; set; }

        /// <summary>
        ///     Item Number
        /// </summary>
        public uint ItemNr { get; set; }

        /// <summary>
        ///     Actuator Type
        /// </summary>
        public uint ActuatorTypeId { get; set; }

        /// <summary>
        ///     Variablen Name
        /// </summary>
        public string ParameterName { get; set; }

        /// <summary>
        ///     Variablen Id
        /// </summary>
        public UInt16 ParameterId { get; set; }

        /// <summary>
        ///     Variablen Length
        /// </summary>
        public int ParameterLength { get; set; }

        /// <summary>
        ///     Bitmask for setting and getting a value
        /// </summary>
        public bool BitmaskDefined { get; set; }

        /// <summary>
        ///     Bitmask for setting and getting a value
        /// </summary>
        public UInt16 Bitmask { get; set; }

        /// <summary>
        ///     The worth, which should be transmit of the parameter if isn't set just a GW entry
        /// </summary>
        public int Value { get; set; }
    }
}
