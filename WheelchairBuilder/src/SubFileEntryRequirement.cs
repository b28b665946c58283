using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MiriRio;

namespace WheelchairBuilder
{
	/// <summary>
	/// One requirement of a sub-file entry (a child of validatevalue: Require, Firmware, Model,
	/// UI), read from the element's name/attribute/text pairs that SubFileIcs3 collects. Keys are
	/// matched ignoring case; the first pair of a key counts. A Require element names the setting
	/// to read (id, x, y) and how to turn the raw value into the file's units (bitmask, signed,
	/// scale); "test" is eq, le, ge, lt or gt (read value on the left), eq when missing.
	/// </summary>
	[ClassName("SubFileEntryRequirement")]
	public class SubFileEntryRequirement
	{
		public int Id { get; set; }
		public int Value { get; set; }
		public UInt16 Bitmask { get; set; }
		public double Scale { get; set; }
		public bool Signed { get; set; }
		public int X { get; set; }
		public int Y { get; set; }
		public string TestMethod { get; set; }

		public SubFileEntryRequirement(List<KeyValuePair<string, string>> requirement)
		{
			int number;
			ushort mask;
			double scale;
			bool signed;

			Id = int.TryParse(Get(requirement, "id"), out number) ? number : 0;
			Value = int.TryParse(Get(requirement, "Value"), out number) ? number : 0;
			// All 16 bits are kept when the mask is missing or not a 16-bit number.
			Bitmask = ushort.TryParse(Get(requirement, "bitmask"), out mask) ? mask : (ushort)0xFFFF;
			Scale = double.TryParse(Get(requirement, "scale"), NumberStyles.Float, CultureInfo.InvariantCulture, out scale) ? scale : 1;
			Signed = bool.TryParse(Get(requirement, "signed"), out signed) ? signed : Get(requirement, "signed") == "1";
			X = int.TryParse(Get(requirement, "x"), out number) ? number : 0;
			Y = int.TryParse(Get(requirement, "y"), out number) ? number : 0;
			TestMethod = Get(requirement, "test") ?? "eq";
		}

		private static string Get(List<KeyValuePair<string, string>> pairs, string key)
		{
			return pairs.Where(p => p.Key.Equals(key, StringComparison.InvariantCultureIgnoreCase)).Select(p => p.Value).FirstOrDefault();
		}
	}
}
