/*
 * Holds a node's actuator limits, default, speeds and error mask, with the equality check used by
 * Node.Equals.
 */
using System;

namespace MiriRio
{
	[ClassName("NodeSetting")]
	public class NodeSettings : IEquatable<NodeSettings>
	{
		public int ActMin { get; set; }
		public int ActMax { get; set; }
		public int ActDefault { get; set; }
		public int ActSpeedIn { get; set; }
		public int ActSpeedOut { get; set; }
		public int ActErrorsMask { get; set; }

		public bool Equals(NodeSettings settings)
		{
			if (settings == null)
				return false;

			// ActMin, ActMax and ActDefault are compared as Int16, so in the default unchecked
			// context only their low 16 bits count: 65537 and 1 compare equal. The speeds and the
			// error mask are compared in full.
			if (!((Int16)ActMin).Equals((Int16)settings.ActMin))
				return false;

			if (!((Int16)ActMax).Equals((Int16)settings.ActMax))
				return false;

			if (!((Int16)ActDefault).Equals((Int16)settings.ActDefault))
				return false;

			if (!ActSpeedIn.Equals(settings.ActSpeedIn))
				return false;

			if (!ActSpeedOut.Equals(settings.ActSpeedOut))
				return false;

			if (!ActErrorsMask.Equals(settings.ActErrorsMask))
				return false;

			return true;
		}

		public override string ToString()
		{
			return String.Format("ActMin: {0} - ActMax: {1} - ActDefault: {2} - ActSpeedIn: {3} - ActSpeedOut: {4} - ActErrorsMask: {5}",
				ActMin, ActMax, ActDefault, ActSpeedIn, ActSpeedOut, ActErrorsMask);
		}
	}
}
