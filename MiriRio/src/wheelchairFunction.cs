/*
 * A labelled function with a system ID, a function ID record, and a list of nodes that GetNode
 * searches by node index.
 */
using System.Collections.Generic;
using System.Linq;

namespace MiriRio
{
    [ClassName("WheelchairFunction")]
    public class WheelchairFunction
    {
        public string Label { get; set; }
        public uint SystemId { get; set; }
        public List<WheelchairFunctionNode> Nodes { get; set; }
        public WheelchairFunctionId FunctionId { get; set; }

        /// <summary>
        /// Both constructors create an empty node list and a new WheelchairFunctionId, so
        /// FunctionId.Value can be read at once.
        /// </summary>
        public WheelchairFunction()
        {
            Label = string.Empty;
            SystemId = 0;
            Nodes = new List<WheelchairFunctionNode>();
            FunctionId = new WheelchairFunctionId();
        }
        
        public WheelchairFunction(string label, uint systemId)
        {
            Label = label;
            SystemId = systemId;
            Nodes = new List<WheelchairFunctionNode>();
            FunctionId = new WheelchairFunctionId();
        }

        public WheelchairFunctionNode GetNode(uint index)
        {
            // Since index is unsigned, this check only rejects 0, so no node is ever found at
            // index 0. Otherwise it returns the first node with that Index, or null.
            if (index <= 0) { return null; }
            return Nodes.FirstOrDefault(node => node.Index.Equals(index));
        }

        public override string ToString()
        {
            return string.Format("Label: {0} SystemId: {1} Nodes: {2}", Label, SystemId, Nodes.Count);
        }
    }
}
