/*
 * Pairs a wheelchair function with one of its nodes and, at construction, resolves its function
 * id, function type and actuator type through the global settings.
 */
namespace MiriRio
{
	/// <summary>
	/// This class handles 1 corresponding FunctionNode for the UI
	/// </summary>
	[ClassName("FunctionNodeToHandle")]
	public class FunctionNodeToHandle
	{
		public WheelchairFunction Function { get; set; }
		public WheelchairFunctionNode FunctionNode { get; set; }
		public Node Node { get; set; }

		public bool NodeChanged { get; set; }

		public uint FunctionId { get; set; }
		public uint FunctionType { get; set; }
		public uint ActuatorType { get; set; }

		public FunctionNodeToHandle(WheelchairFunction function, WheelchairFunctionNode functionNode)
		{
			Function = function;
			FunctionNode = functionNode;
			Node = new Node();
			NodeChanged = false;

			FunctionId = EnvironmentHandler.GlobalSettings.GetFunctionId(function.Label);
			FunctionType = functionNode.Index;
			// The node's own type id is used when positive; otherwise it is looked up from the
			// node type name and then combined with the item number.
			ActuatorType = EnvironmentHandler.GlobalSettings.GetActuatorType(functionNode.NodeTypeId > 0 ? functionNode.NodeTypeId : EnvironmentHandler.GlobalSettings.GetNodeTypeId(functionNode.NodeType), functionNode.ItemNumber);
		}
	}
}
