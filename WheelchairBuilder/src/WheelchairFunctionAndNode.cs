using MiriRio;

namespace WheelchairBuilder
{
	/// <summary>
	/// The function and node chosen in FunctionNodeForm for a connected node. NodeIndex is -1 for
	/// "none", 0 for "controller none", otherwise the chosen node's index.
	/// </summary>
	[ClassName("WheelchairFunctionAndNode")]
	public class WheelchairFunctionAndNode
	{
		public WheelchairFunction Function { get; set; }
		public WheelchairFunctionNode Node { get; set; }
		public int NodeIndex { get; set; }

		public WheelchairFunctionAndNode()
		{
			NodeIndex = -1;
		}
	}
}
