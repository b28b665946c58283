/*
 * Holds user interface preferences (language, tooltips, touch screen, underlining clickable items)
 * and loads them from the user interface settings path through SettingsHandler.
 */
using System;
using System.Net.NetworkInformation;
using System.Xml.Serialization;

namespace MiriRio
{
    [Serializable]
    [XmlRoot("Settings")]
    [ClassName("UserInterfaceSettings")]
    public class UserInterfaceSettings : SettingsHandler<UserInterfaceSettings>
    {
        private UserInterfaceSettings() :
            base()
        { }

        public UserInterfaceSettings(bool dummy) :
            base(EnvironmentHandler.UserInterfaceSettingsPath, true)
        { }

        public Cultures Language { get; set; }
        private Cultures _defaultLanguage;
        public bool ShowToolTips { get; set; }
        public bool TouchScreen { get; set; }
        public bool UnderlineIfClickable { get; set; }

        protected override void SetDefaults()
        {
            // Nothing assigns _defaultLanguage, so the default Language is the zero value of
            // Cultures.
            Language = _defaultLanguage;
            ShowToolTips = true;
            TouchScreen = false;
            UnderlineIfClickable = false;
        }

        protected override void Read(string filePath)
        {
            // Unlike the translation files, this Read catches nothing, so a deserialization error
            // reaches the caller.
            UserInterfaceSettings storage = this.Deserialize<UserInterfaceSettings>(filePath);
            Language = storage.Language;
            ShowToolTips = storage.ShowToolTips;
            TouchScreen = storage.TouchScreen;
            UnderlineIfClickable = storage.UnderlineIfClickable;
        }
    }
}
