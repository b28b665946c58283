/*
 * Holds one node parameter slot: its 1-based index, byte length, integer value and raw text, with
 * equality over all fields and ordering by Index.
 */
using System;
using System.Linq;

namespace MiriRio
{
	[ClassName("NodeParameter")]
	public class NodeParameter : IEquatable<NodeParameter>, IComparable
	{
		public byte Index { get; set; }
		public byte Length { get; set; }
		public int Data { get; set; }
		public string DataString { get; set; }

		public bool Equals(NodeParameter parameter)
		{
			if (parameter == null)
				return false;

			if (!Index.Equals(parameter.Index))
				return false;

			if (!Length.Equals(parameter.Length))
				return false;

			// Unlike Node.Equals, this also compares Data.
			if (!Data.Equals(parameter.Data))
				return false;

			if (!String.Equals(DataString, parameter.DataString))
				return false;

			return true;
		}


		public int CompareTo(object obj)
		{
			// Ordering uses Index alone; a null or non-NodeParameter argument throws
			// BusinessException instead.
			NodeParameter parameter = obj as NodeParameter;
			if(parameter == null)
				throw new BusinessException("Object to compare to is not a NodeParameter", true);
			return Index.CompareTo(parameter.Index);
		}

		public override string ToString()
		{
			return String.Format("Index: {0} - Length: {1} - Data: {2} ({3})", Index, Length, Data, DataString);
		}
	}
}
