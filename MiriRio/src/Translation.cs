/*
 * Keeps one text in five languages and produces the version for a culture, filling {0}-style
 * placeholders with arguments. Each argument is first turned into a string and passed through
 * Translations.Translate, so the arguments are localized as well. A language with a null or empty
 * text falls back to English. Formatting failures return the unformatted text instead of throwing.
 */
using System;
using System.Linq;
using System.Text;

namespace MiriRio
{
  [ClassName("Translation")]
  public class Translation
  {
    public string English { get; set; }
    public string Swedish { get; set; }
    public string Dutch { get; set; }
    public string French { get; set; }
    public string German { get; set; }

    public Translation() { }

    /// <summary>
    /// Puts the same text into all five languages.
    /// </summary>
    public Translation(string translation) 
    {
      English = translation;
      Swedish = translation;
      Dutch = translation;
      French = translation;
      German = translation;
    }

    public Translation(string en, string sv, string nl, string fr, string de) 
    {
      English = en;
      Swedish = sv;
      Dutch = nl;
      French = fr;
      German = de;
    }

    /// <summary>
    /// Uses the language from the current user interface settings.
    /// </summary>
    internal string Translate(params object[] parameters)
    {
      return Translate(EnvironmentHandler.UserInterfaceSettings.Language, parameters);
    }

    internal string Translate(Cultures culture, params object[] parameters)
    {
      object[] newParams = new object[0];
      // Without arguments the empty array is used, so text with placeholders fails formatting and
      // comes back as is.
      if (parameters.Length > 0)
      {
        // p.ToString() is called on every argument, so no argument may be null.
        newParams = parameters.Select((p) => Translations.Translate(p.ToString())).ToArray();
      }
      switch (culture)
      {
        case Cultures.sv:
          return TryGetTranslation(Swedish.IsNotNullOrEmpty() ? Swedish : English, newParams);
        case Cultures.nl:
          return TryGetTranslation(Dutch.IsNotNullOrEmpty() ? Dutch : English, newParams);
        case Cultures.fr:
          return TryGetTranslation(French.IsNotNullOrEmpty() ? French : English, newParams);
        case Cultures.de:
          return TryGetTranslation(German.IsNotNullOrEmpty() ? German : English, newParams);
        // Covers English and any culture without its own case.
        default:
          return TryGetTranslation(English, newParams);
      }
    }

    /// <summary>
    /// Any exception from string.Format is swallowed. For example, "{0} of {1}" with one argument,
    /// or text with literal braces, is returned unchanged, and null text yields null.
    /// </summary>
    string TryGetTranslation(string text, object[] parameters)
    {
      string ret;
      try
      {
        ret = string.Format(text, parameters);
      }
      catch (Exception)
      {
        ret = text;
      }
      return ret;
    }

    public override string ToString()
    {
      // Puts each language on its own tab-indented line, each followed by a comma.
      StringBuilder sb = new StringBuilder();

      sb.Append($"\r\n\tEn: {English}, ");
      sb.Append($"\r\n\tSv: {Swedish}, ");
      sb.Append($"\r\n\tNl: {Dutch}, ");
      sb.Append($"\r\n\tFr: {French}, ");
      sb.Append($"\r\n\tDe: {German}, ");

      return sb.ToString();
    }
  }
}
