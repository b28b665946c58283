/*
 * Keeps connection and mail settings in an XML file with a "Settings" root, using the
 * SettingsHandler base and the path EnvironmentHandler gives. The public constructor hands that
 * path to the base. Read then loads a second instance from the file and copies its values into
 * this one.
 */
using System;
using System.Xml.Serialization;

// ReSharper disable once CheckNamespace
namespace MiriRio
{
    [Serializable]
    [XmlRoot("Settings")]
    [ClassName(nameof(PortSettings))]
    public class PortSettings : SettingsHandler<PortSettings>
    {
        public ConnectionType Type { get; set; }
        public string SerialPortName { get; set; }
        public string RnetDongleName { get; set; }
        public bool ShowAllPorts { get; set; }
        /// <summary>
        /// The mail server EmailHandler hands log files and reports to, and their recipient.
        /// </summary>
        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; }
        public string EmailAddress { get; set; }

        private PortSettings()
        { }

        public PortSettings(bool dummy)
            : base(EnvironmentHandler.PortSettingsPath, true)
        { }

        /// <summary>
        /// The mail defaults point at an SMTP server on the local loopback address, on the standard
        /// port 25.
        /// </summary>
        protected override void SetDefaults()
        {
            Type = ConnectionType.Undefined;
            SerialPortName = string.Empty;
            RnetDongleName = "R-Net Dongle";
            ShowAllPorts = false;
            SmtpHost = "127.0.0.1";
            SmtpPort = 25;
            EmailAddress = "wheelchairbuilder@localhost";
        }

        /// <summary>
        /// Values are copied one by one into this object rather than replacing it, so code already
        /// holding this instance sees the loaded values.
        /// </summary>
        protected override void Read(string filePath)
        {
            // deserialize
            PortSettings portSettingsNew = this.Deserialize(filePath);

            // copy
            Type = portSettingsNew.Type;
            SerialPortName = portSettingsNew.SerialPortName;
            RnetDongleName = portSettingsNew.RnetDongleName;
            ShowAllPorts = portSettingsNew.ShowAllPorts;
            // Files written before the mail entries existed keep the defaults.
            if (portSettingsNew.SmtpHost.IsNotNullOrEmpty()) SmtpHost = portSettingsNew.SmtpHost;
            // A port of zero or below counts as missing, so the default of 25 stays.
            if (portSettingsNew.SmtpPort > 0) SmtpPort = portSettingsNew.SmtpPort;
            if (portSettingsNew.EmailAddress.IsNotNullOrEmpty()) EmailAddress = portSettingsNew.EmailAddress;
        }
    }
}
