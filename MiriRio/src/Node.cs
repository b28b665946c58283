/*
 * Models a node as byte identifiers, a NodeSettings block and a fixed table of 32 NodeParameter
 * slots, where a slot with Index 0 counts as unused. The second constructor fills this model from
 * a FunctionNodeToHandle and resolves each parameter label against the global node type settings
 * to get its index and length. Matches compares only the identifying bytes. Equals also compares
 * settings and used parameters, so a node built from configuration can be checked against another
 * regardless of slot order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MiriRio
{
	[ClassName("Node")]
	public class Node : IEquatable<Node>
	{
		public byte HeaderSize { get; set; }
		public byte FunctionId { get; set; }
		public byte FunctionType { get; set; }
		public byte NodeTypeId { get; set; }
		public byte ActuatorType { get; set; }
		public NodeSettings Settings { get; set; }
		public NodeParameter[] Parameters { get; set; }

		public Node()
		{
			HeaderSize = 0;
			FunctionId = 0;
			FunctionType = 0;
			NodeTypeId = 0;
			ActuatorType = 0;
			Settings = new NodeSettings();
			// Every slot gets an object, so callers can read any of the 32 without null checks;
			// Index stays 0, which marks the slot unused.
			Parameters = new NodeParameter[32];
			for (int i = 0; i < Parameters.Length; i++)
				Parameters[i] = new NodeParameter();
		}

		/// <summary>
		/// Sets valid to false and stops at the first unknown label, leaving slots already filled
		/// in place, so callers must check valid before using the node.
		/// </summary>
		public Node(FunctionNodeToHandle functionNodeToHandle, out bool valid)
		{
			HeaderSize = 0;
			FunctionId = (byte)functionNodeToHandle.FunctionId;
			FunctionType = (byte)functionNodeToHandle.FunctionType;
			NodeTypeId = (byte)functionNodeToHandle.FunctionNode.NodeTypeId;
			ActuatorType = (byte)functionNodeToHandle.ActuatorType;
			Settings = new NodeSettings
			{
				ActMin = functionNodeToHandle.FunctionNode.ActMin,
				ActMax = functionNodeToHandle.FunctionNode.ActMax,
				ActDefault = functionNodeToHandle.FunctionNode.ActDefault,
				ActSpeedIn = functionNodeToHandle.FunctionNode.ActSpeedIn,
				ActSpeedOut = functionNodeToHandle.FunctionNode.ActSpeedOut,
				ActErrorsMask = functionNodeToHandle.FunctionNode.ActErrorsMask
			};

			Parameters = new NodeParameter[32];
			for (int i = 0; i < Parameters.Length; i++)
				Parameters[i] = new NodeParameter();

			List<ConfigurationFileEntry> parameters = functionNodeToHandle.FunctionNode.Parameters;

			if (parameters.Count > 32)
			{
				LogHandler.Log("Too many parameters, only the first 32 will be written");
				// Entries past 32 have no slot, so they are dropped after logging.
				parameters = parameters.GetRange(0, 32);
			}

			NodeType nodeType = EnvironmentHandler.GlobalSettings.GetNodeType(functionNodeToHandle.FunctionNode.NodeType, functionNodeToHandle.FunctionNode.NodeTypeId);

			for (int i = 0; i < parameters.Count; i++)
			{
				ConfigurationFileEntry parameter = parameters[i];
				string label = parameter.Label;
				// A label of "none" in any casing skips the entry and leaves slot i with Index 0,
				// so each filled slot keeps the position of its entry in the list.
				if (label.Equals("none", StringComparison.InvariantCultureIgnoreCase))
					continue;

				NodeTypeParameter nodeTypeParameter = EnvironmentHandler.GlobalSettings.GetParameter(nodeType, label);
				
				if (!nodeTypeParameter.IsValid)
				{
					LogHandler.Log("Could not find parameter with name {0} and node type ID {1}", label, functionNodeToHandle.FunctionNode.NodeType);
					valid = false;
					return;
				}

				Parameters[i].Index = (byte)nodeTypeParameter.Id;
				// Parameter ids are 1-based: id 3 reads its length from nodeType.Parameters[2].
				Parameters[i].Length = (byte)nodeType.Parameters[Parameters[i].Index - 1].Length;
				Parameters[i].DataString = parameter.Value;
				// DataString keeps the raw text, which Equals compares; Data holds its integer
				// form from ToInt(0).
				Parameters[i].Data = parameter.Value.ToInt(0);
			}

			valid = true;
		}

		public bool Matches(Node node)
		{
			return node != null && FunctionId == node.FunctionId &&
				FunctionType == node.FunctionType && NodeTypeId == node.NodeTypeId && ActuatorType == node.ActuatorType;
		}

		public bool Equals(Node node)
		{

			if (node == null)
				return false;

			if (!Matches(node))
				return false;

			if (!Settings.Equals(node.Settings))
				return false;


			// Slot positions need not match. Only used slots are counted, and then each used Index
			// must appear exactly once in the other node, so a duplicate Index there fails. Length
			// and DataString are compared; Data is not.
			if (Parameters.Where(p => p.Index > 0).Count() != node.Parameters.Where(p => p.Index > 0).Count())
				return false;

			for (int i = 0; i < Parameters.Length; i++)
			{
				if (Parameters[i].Index > 0 )
				{
					List<NodeParameter> parameters = node.Parameters.Where(p => p.Index == Parameters[i].Index).ToList();
					if (parameters.Count != 1)
						return false;
					if (parameters[0].Length != Parameters[i].Length || parameters[0].DataString != Parameters[i].DataString)
						return false;
				}
			}

			return true;
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(String.Format("FunctionId: {0} - FunctionType: {1} - NodeTypeId: {2} - ActuatorType: {3}",
				FunctionId, FunctionType, NodeTypeId, ActuatorType));
			sb.Append(String.Format("\r\n\t{0}", Settings));
			foreach (NodeParameter parameter in Parameters.Where(p => p.Index > 0))
				sb.Append(String.Format("\r\n\t{0}", parameter));
			return sb.ToString();
		}
	}
}
