/*
 * Groups a labelled set of wheelchair functions and finds them by system ID, by label or by
 * function ID value. The function with SystemId 0 is the master, and the extended flag and the
 * revision numbers come from the master's node at index 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiriRio
{
    [ClassName("WheelchairDefinition")]
    public class WheelchairDefinition
    {
        public string Label { get; set; }
        public List<WheelchairFunction> Functions { get; set; }
        
        /// <summary>
        /// Returns the first function with SystemId 0, or null. FunctionsExcludingMaster drops
        /// every function with SystemId 0, not just that first one.
        /// </summary>
        public WheelchairFunction Master { get { return Functions.FirstOrDefault(function => function.SystemId == 0); } }

        public List<WheelchairFunction> FunctionsExcludingMaster { get { return Functions.Where(function => function.SystemId != 0).ToList(); } }

        public bool ExtendedRequired
        {
            get
            {
                // True only when a master exists, it has a node at index 1, and that node's type
                // ID is 10 or 14.
                if (Master == null) { return false; }
                WheelchairFunctionNode node = Master.GetNode(1);
                if (node == null) { return false; }
                return node.NodeTypeId == 10 || node.NodeTypeId == 14;
            }
        }

        /// <summary>
        /// The model and UI revisions of the master's node at index 1, which the master is
        /// programmed with; 0 without a master or such a node.
        /// </summary>
        public uint Model { get { return (Master == null || Master.GetNode(1) == null) ? 0 : Master.GetNode(1).ModelRevision; } }
        public uint UiModelRevision { get { return (Master == null || Master.GetNode(1) == null) ? 0 : Master.GetNode(1).UiRevision; } }

        public WheelchairDefinition()
        {
            Label = string.Empty;
            Functions = new List<WheelchairFunction>();
        }

        public WheelchairDefinition(string label)
        {
            Label = label;
            Functions = new List<WheelchairFunction>();
        }

        public WheelchairFunction GetFunction(uint id)
        {
            return Functions.FirstOrDefault(function => function.SystemId.Equals(id));
        }

        public uint GetSystemId(string functionName)
        {
            // The label match ignores case and takes the first hit. It returns 0 both when no
            // label matches and when the match has SystemId 0.
            if (!Functions.Any(function => function.Label.Equals(functionName, StringComparison.InvariantCultureIgnoreCase))) { return 0; }
            return Functions.First(function => function.Label.Equals(functionName, StringComparison.InvariantCultureIgnoreCase)).SystemId;
        }

        public uint GetSystemId(uint functionId)
        {
            // Matches on FunctionId.Value. Functions whose Value was never set all hold 0, so
            // looking up 0 returns the first of them.
            if (!Functions.Any(function => function.FunctionId.Value == functionId)) { return 0; }
            return Functions.First(function => function.FunctionId.Value == functionId).SystemId;
        }

        public override string ToString()
        {
            return string.Format("{0}: {1} functions", Label, Functions.Count);
        }
    }
}
