/*
 * Persists the list of switchbox layouts in a settings file at SwitchboxPrivateSettingsPath.
 * SetDefaults starts it empty and Read takes the list from a deserialized copy.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using static MiriRio.EnvironmentHandler;

namespace MiriRio
{
  [System.Serializable, ClassName("SwitchboxPrivateSettings"), XmlRoot("Settings")]
  public class SwitchboxPrivateSettings : SettingsHandler<SwitchboxPrivateSettings>
  {
    public List<SwitchboxLayout> SwitchboxLayouts = new List<SwitchboxLayout>();

    SwitchboxPrivateSettings() { }

    /// <summary>
    /// The bool argument is ignored; true is always passed to SettingsHandler, unlike the public
    /// switchbox settings.
    /// </summary>
    public SwitchboxPrivateSettings(bool dummy) : base(SwitchboxPrivateSettingsPath, true) { }

    protected override void SetDefaults()
    {
      SwitchboxLayouts = new List<SwitchboxLayout>();
    }

    protected override void Read(string filePath)
    {
      var dictionary = this.Deserialize(filePath);
      // The list from the deserialized instance is taken over by reference.
      SwitchboxLayouts = dictionary.SwitchboxLayouts;
    }
  }
}
