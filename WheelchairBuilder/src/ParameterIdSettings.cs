using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using MiriRio;

namespace WheelchairBuilder
{
	/// <summary>
	/// One ICS3 setting of the Test tab's parameter sweep: id, position and the value read.
	/// </summary>
	public class ParameterIdSetting
	{
		[XmlAttribute] public uint Id { get; set; }
		[XmlAttribute] public int X { get; set; }
		[XmlAttribute] public int Y { get; set; }
		[XmlAttribute] public ushort Value { get; set; }
	}

	/// <summary>
	/// Every ICS3 setting id (at x 0, y 1) with the value read from a chair, the chair's revisions
	/// and its parameter lists: the Test tab resets all settings through it, reads them all into
	/// it and saves it as XML (ParameterIds_*.xml), and compares two saved files.
	/// </summary>
	[Serializable]
	[XmlRoot("ParameterIds")]
	[ClassName("ParameterIdSettings")]
	public class ParameterIdSettings
	{
		private IEnumerator<ParameterIdSetting> _settings;

		public ushort Firmware { get; set; }
		public ushort Model { get; set; }
		public ushort Ui { get; set; }
		[XmlElement("Setting")]
		public List<ParameterIdSetting> ParameterIds { get; set; }
		[XmlElement("Node")]
		public List<Node> Nodes { get; set; }

		/// <summary>
		/// Walks ParameterIds; Reset starts it over.
		/// </summary>
		[XmlIgnore]
		public IEnumerator<ParameterIdSetting> Settings
		{
			get { return _settings ?? (_settings = ParameterIds.GetEnumerator()); }
		}

		private ParameterIdSettings()
		{
			ParameterIds = new List<ParameterIdSetting>();
			Nodes = new List<Node>();
		}

		/// <param name="path">A saved file to load; empty for the full list of setting ids with no values.</param>
		public ParameterIdSettings(string path) : this()
		{
			if (path.IsNullOrEmpty())
			{
				ParameterIds = Enum.GetValues(typeof(SettingId)).Cast<SettingId>().Where(id => id != SettingId.Unknown).Select(id => (uint)id).Distinct()
					.Select(id => new ParameterIdSetting { Id = id, X = 0, Y = 1 }).ToList();
				return;
			}
			var file = this.Deserialize(path);
			Firmware = file.Firmware;
			Model = file.Model;
			Ui = file.Ui;
			ParameterIds = file.ParameterIds;
			Nodes = file.Nodes;
		}

		public void SaveAs(string path)
		{
			this.Serialize(path);
		}

		/// <summary>
		/// Equal when the revisions, every setting (id, position, value, in order) and every
		/// parameter list are; reason names the first difference.
		/// </summary>
		public bool Equals(ParameterIdSettings other, out string reason)
		{
			reason = string.Empty;
			if (Firmware != other.Firmware || Model != other.Model || Ui != other.Ui)
				reason = string.Format("Revisions differ: firmware {0}/{1}, model {2}/{3}, UI {4}/{5}", Firmware, other.Firmware, Model, other.Model, Ui, other.Ui);
			else if (ParameterIds.Count != other.ParameterIds.Count)
				reason = string.Format("{0} settings against {1}", ParameterIds.Count, other.ParameterIds.Count);
			else if (Nodes.Count != other.Nodes.Count)
				reason = string.Format("{0} parameter lists against {1}", Nodes.Count, other.Nodes.Count);
			else
			{
				for (var i = 0; i < ParameterIds.Count && reason.IsNullOrEmpty(); i++)
				{
					ParameterIdSetting a = ParameterIds[i], b = other.ParameterIds[i];
					if (a.Id != b.Id || a.X != b.X || a.Y != b.Y || a.Value != b.Value)
						reason = string.Format("Setting {0} ({1},{2}) = {3} against setting {4} ({5},{6}) = {7}", a.Id, a.X, a.Y, a.Value, b.Id, b.X, b.Y, b.Value);
				}
				for (var i = 0; i < Nodes.Count && reason.IsNullOrEmpty(); i++)
				{
					if (!Nodes[i].Equals(other.Nodes[i]))
						reason = string.Format("Parameter list {0}: {1} against {2}", i + 1, Nodes[i], other.Nodes[i]);
				}
			}
			return reason.IsNullOrEmpty();
		}
	}
}
