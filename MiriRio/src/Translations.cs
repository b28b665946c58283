/*
 * Resolves user interface text from two loaded XML tables, one keyed by TranslationKeys values and
 * one keyed by plain strings. The static Translations class takes both lists from
 * EnvironmentHandler on first use and answers lookups with a linear search. A miss never fails: it
 * returns a fallback entry built from the key. TranslationObject resolves its text and tooltip
 * when it is constructed, keeping format parameters for each. The two file classes load the tables
 * through SettingsHandler, and Sort writes alphabetized copies of both tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace MiriRio
{
    [ClassName("TranslationObject")]
    public class TranslationObject
    {
        public Translation Text { get; set; }
        public object[] TextParameters { get; set; }
        public Translation ToolTip { get; set; }
        public object[] ToolTipParameters { get; set; }
        public bool ForceToolTip { get; set; }

        /// <summary>
        /// Both text and tooltip resolve to the Empty key's translation, with no parameters.
        /// </summary>
        public TranslationObject()
        {
            Text = Translations.GetTranslationFromKey(TranslationKeys.Empty).Translation;
            TextParameters = new object[0];
            ToolTip = Translations.GetTranslationFromKey(TranslationKeys.Empty).Translation;
            ToolTipParameters = new object[0];
            ForceToolTip = false;
        }

        /// <summary>
        /// Here the parameters format the text; the tooltip stays on the Empty key.
        /// </summary>
        public TranslationObject(TranslationKeys text, params object[] textParameters)
        {
            Text = Translations.GetTranslationFromKey(text).Translation;
            TextParameters = textParameters;
            ToolTip = Translations.GetTranslationFromKey(TranslationKeys.Empty).Translation;
            ToolTipParameters = new object[0];
            ForceToolTip = false;
        }

        public TranslationObject(string text, params object[] textParameters)
        {
            Text = Translations.GetTranslationFromString(text).Translation;
            TextParameters = textParameters;
            ToolTip = Translations.GetTranslationFromKey(TranslationKeys.Empty).Translation;
            ToolTipParameters = new object[0];
            ForceToolTip = false;
        }

        /// <summary>
        /// When a tooltip is given, the params belong to the tooltip and the text gets no
        /// parameters; the same holds for the three overloads below.
        /// </summary>
        public TranslationObject(TranslationKeys text, TranslationKeys toolTip, params object[] toolTipParameters)
        {
            Text = Translations.GetTranslationFromKey(text).Translation;
            TextParameters = new object[0];
            ToolTip = Translations.GetTranslationFromKey(toolTip).Translation;
            ToolTipParameters = toolTipParameters;
            ForceToolTip = false;
        }

        public TranslationObject(string text, TranslationKeys toolTip, params object[] toolTipParameters)
        {
            Text = Translations.GetTranslationFromString(text).Translation;
            TextParameters = new object[0];
            ToolTip = Translations.GetTranslationFromKey(toolTip).Translation;
            ToolTipParameters = toolTipParameters;
            ForceToolTip = false;
        }

        public TranslationObject(TranslationKeys text, string toolTip, params object[] toolTipParameters)
        {
            Text = Translations.GetTranslationFromKey(text).Translation;
            TextParameters = new object[0];
            ToolTip = Translations.GetTranslationFromString(toolTip).Translation;
            ToolTipParameters = toolTipParameters;
            ForceToolTip = false;
        }

        public TranslationObject(string text, string toolTip, params object[] toolTipParameters)
        {
            Text = Translations.GetTranslationFromString(text).Translation;
            TextParameters = new object[0];
            ToolTip = Translations.GetTranslationFromString(toolTip).Translation;
            ToolTipParameters = toolTipParameters;
            ForceToolTip = false;
        }
    }

    [ClassName("Translations")]
    public static class Translations
    {
        /// <summary>
        /// Runs once, on first use of Translations; both EnvironmentHandler files must be loaded by
        /// then, because their lists are taken at that moment.
        /// </summary>
        static Translations()
        {
            Keys = EnvironmentHandler.TranslationKeysFile.Translations;
            Strings = EnvironmentHandler.TranslationStringsFile.Translations;
        }

        private static List<TranslationFromKey> Keys { get; set; }
        private static List<TranslationFromString> Strings { get; set; }

        public static TranslationFromKey GetTranslationFromKey(TranslationKeys key)
        {
            // Linear search; if a key appears twice, the first entry in file order wins.
            TranslationFromKey match = Keys.FirstOrDefault(t => t.Key == key);
            // An unknown key still yields a usable entry built from the key alone.
            return match ?? new TranslationFromKey(key);
        }

        public static string Translate(TranslationKeys key, params object[] objects)
        {
            Translation tmpTrans = GetTranslationFromKey(key).Translation;
            return tmpTrans.Translate(EnvironmentHandler.UserInterfaceSettings.Language, objects);
        }

        public static TranslationFromString GetTranslationFromString(string key)
        {
            // Comparison ignores case under the invariant culture, so "Save" finds an entry keyed
            // "save".
            TranslationFromString match = Strings.FirstOrDefault(t => t.Key.Equals(key, StringComparison.InvariantCultureIgnoreCase));
            // A miss passes the key itself as all six arguments of the fallback entry.
            return match ?? new TranslationFromString(key, key, key, key, key, key);
        }

        public static string Translate(string key)
        {
            string retval = GetTranslationFromString(key).Translation.Translate(EnvironmentHandler.UserInterfaceSettings.Language, new object[0]);
            // Falls back to the key when the translation comes out null or empty.
            return retval.IsNotNullOrEmpty() ? retval : key;
        }

        public static void Sort()
        {
            // Keys are ordered by their enum names as text, not by numeric value.
            EnvironmentHandler.TranslationKeysFile.Translations = EnvironmentHandler.TranslationKeysFile.Translations.OrderBy(t => t.Key.ToString()).ToList();
            // Append is false, so each run overwrites the sorted file in the app data directory
            // rather than adding to it.
            using (TextWriter writer = new StreamWriter(EnvironmentHandler.AppDataDirectory.DirCombine("TranslationKeysSorted.xml", false), false))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(TranslationKeysFile));
                serializer.Serialize(writer, EnvironmentHandler.TranslationKeysFile);
            }

            EnvironmentHandler.TranslationStringsFile.Translations = EnvironmentHandler.TranslationStringsFile.Translations.OrderBy(t => t.Key).ToList();
            using (TextWriter writer = new StreamWriter(EnvironmentHandler.AppDataDirectory.DirCombine("TranslationStringsSorted.xml", false), false))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(TranslationStringsFile));
                serializer.Serialize(writer, EnvironmentHandler.TranslationStringsFile);
            }
        }
    }

    [Serializable]
    [ClassName("TranslationStringsFile")]
    [XmlRoot("Translations")]
    public class TranslationStringsFile : SettingsHandler<TranslationStringsFile>
    {
        public string Version { get; set; }
        [XmlElement("Translation")]
        public List<TranslationFromString> Translations { get; set; }

        private TranslationStringsFile() :
            base()
        { }

        /// <summary>
        /// The bool argument only selects this overload, which loads from the translations config
        /// file path.
        /// </summary>
        public TranslationStringsFile(bool dummy) :
            base(EnvironmentHandler.TranslationsCfgFilePath, false)
        { }

        protected override void SetDefaults()
        {
            Version = "0.0.0.0";
            Translations = new List<TranslationFromString>();
        }

        /// <summary>
        /// Errors are logged and swallowed, so on a failed read Version and Translations keep
        /// whatever values they held before.
        /// </summary>
        protected override void Read(string filePath)
        {
            try
            {
                TranslationStringsFile storage = this.Deserialize<TranslationStringsFile>(filePath);
                Version = storage.Version;
                Translations = storage.Translations;
            }
            catch (Exception e)
            {
                LogHandler.Log(e.ToString());
            }
        }
    }

    [Serializable]
    [ClassName("TranslationKeysFile")]
    [XmlRoot("Translations")]
    public class TranslationKeysFile : SettingsHandler<TranslationKeysFile>
    {
        public string Version { get; set; }
        [XmlElement("Translation")]
        public List<TranslationFromKey> Translations { get; set; }

        private TranslationKeysFile() :
            base()
        { }

        /// <summary>
        /// Loads from TranslationsFilePath; the bool only picks this overload.
        /// </summary>
        public TranslationKeysFile(bool dummy) :
            base(EnvironmentHandler.TranslationsFilePath, false)
        { }

        protected override void SetDefaults()
        {
            Version = "0.0.0.0";
            Translations = new List<TranslationFromKey>();
        }

        protected override void Read(string filePath)
        {
            try
            {
                TranslationKeysFile storage = this.Deserialize<TranslationKeysFile>(filePath);
                Version = storage.Version;
                Translations = storage.Translations;
            }
            catch (Exception e)
            {
                LogHandler.Log(e.ToString());
            }
        }
    }
}
