using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using static MiriRio.EnvironmentHandler;

namespace MiriRio
{
  /// <summary>
  /// The ICS4 parameter id definitions, read from the shared id settings file.
  /// </summary>
  [System.Serializable, XmlRoot("Settings"), ClassName("IdSettings")]
  public class IdSettings : SettingsHandler<IdSettings>
  {
    [XmlElement("Id")]
    public List<IdDefinition> IdDefinitions = new List<IdDefinition>();

    IdSettings() { }

    /// <summary>
    /// The flag is unused; it only marks this constructor apart from the one the XML serializer
    /// needs.
    /// </summary>
    public IdSettings(bool dummy) : base(IdSettingsPath, false) { }

    protected override void SetDefaults()
    {
      IdDefinitions = new List<IdDefinition>();
    }

    protected override void Read(string filePath)
    {
      var dictionary = this.Deserialize(filePath);
      IdDefinitions = dictionary.IdDefinitions;
    }

    /// <summary>
    /// Null when no definition has that name (names are matched ignoring case).
    /// </summary>
    public IdDefinition GetIdDefinition(string name)
    {
      return IdDefinitions.FirstOrDefault(d => d.Name.Equals(name, System.StringComparison.InvariantCultureIgnoreCase));
    }

    public IdDefinition GetIdDefinition(uint id)
    {
      return IdDefinitions.FirstOrDefault(d => d.Id == id);
    }
  }
}
