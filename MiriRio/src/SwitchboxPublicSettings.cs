/*
 * Persists switchbox layouts at SwitchboxSettingsPath with the same structure as the private
 * switchbox settings. The difference is the second base argument, which here depends on the
 * detected PC type.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using static MiriRio.EnvironmentHandler;

namespace MiriRio
{
  /// <summary>
  /// The ClassName attribute gives "SwitchboxSettings", not this class's own name.
  /// </summary>
  [System.Serializable, XmlRoot("Settings"), ClassName("SwitchboxSettings")]
  public class SwitchboxPublicSettings : SettingsHandler<SwitchboxPublicSettings>
  {
    public List<SwitchboxLayout> SwitchboxLayouts = new List<SwitchboxLayout>();

    SwitchboxPublicSettings() { }
    /// <summary>
    /// Passes true only when RunningOnDevelopmentPc or RunningOnCoDevelopmentPc is set.
    /// </summary>
    public SwitchboxPublicSettings(bool dummy) : base(SwitchboxSettingsPath, RunningOnDevelopmentPc || RunningOnCoDevelopmentPc) { }

    protected override void SetDefaults()
    {
      SwitchboxLayouts = new List<SwitchboxLayout>();
    }

    protected override void Read(string filePath)
    {
      var dictionary = this.Deserialize(filePath);
      SwitchboxLayouts = dictionary.SwitchboxLayouts;
    }
  }
}
