/*
 * Pairs a free-form string key, stored as an XML attribute, with its texts in five languages.
 */
using System.Xml.Serialization;

namespace MiriRio
{
  [ClassName("TranslationFromString")]
  public class TranslationFromString
  {
    [XmlAttribute]
    public string Key { get; set; }
    public Translation Translation { get; set; }

    public TranslationFromString() { }

    public TranslationFromString(string key)
    {
      Key = key;
      // The key itself becomes the text for all five languages.
      Translation = new Translation(key);
    }

    public TranslationFromString(string key, string en, string sv, string nl, string fr, string de)
    {
      Key = key;
      Translation = new Translation(en, sv, nl, fr, de);
    }
  }
}
