/*
 * Holds this user's two program settings. SetDefaults gives their starting values, and Read copies
 * them from an instance deserialized from the given file. A property added later must be set in
 * both methods, or it keeps its default after a read.
 */
using System;
using System.Xml.Serialization;
using MiriRio;

namespace WheelchairBuilder
{
	/// <summary>
	/// The program's settings of this user, kept in the user's application data folder.
	/// </summary>
	[Serializable]
	[XmlRoot("Settings")]
	[ClassName("PrivateSettings")]
	public class PrivateSettings : PrivateSettingsHandler<PrivateSettings>
	{
		public bool StartInAdvancedMode { get; set; }
		public int TabButtonToShow { get; set; }

		private PrivateSettings()
		{ }

		public PrivateSettings(bool dummy) : base(dummy)
		{ }

		protected override void SetDefaults()
		{
			StartInAdvancedMode = false;
			TabButtonToShow = 0;
		}

		protected override void Read(string filePath)
		{
			// Deserialize returns a separate instance, and its values are copied onto this one,
			// which is the instance the program keeps.
			PrivateSettings storage = this.Deserialize(filePath);
			StartInAdvancedMode = storage.StartInAdvancedMode;
			TabButtonToShow = storage.TabButtonToShow;
		}
	}
}
