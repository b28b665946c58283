/*
 * Pairs a TranslationKeys value, stored as an XML attribute, with its texts in five languages.
 */
using System.Xml.Serialization;

namespace MiriRio
{
  [ClassName("TranslationFromKey")]
  public class TranslationFromKey
  {
    [XmlAttribute]
    public TranslationKeys Key { get; set; }
    public Translation Translation { get; set; }

    public TranslationFromKey() { }

    public TranslationFromKey(TranslationKeys key)
    {
      Key = key;
      // Uses the key's enum name as the text for every language until real translations are set.
      Translation = new Translation(key.ToString());
    }

    public TranslationFromKey(TranslationKeys key, string en, string sv, string nl, string fr, string de)
    {
      Key = key;
      Translation = new Translation(en, sv, nl, fr, de);
    }
  }
}
