using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading;

namespace MiriRio
{
    /// <summary>
    /// Sends log files and error reports by e-mail through the SMTP server of the port settings
    /// (SmtpHost, SmtpPort), to their EmailAddress. A failed send is logged, never thrown: it also
    /// runs while the program closes.
    /// </summary>
    [ClassName("EmailHandler")]
    public static class EmailHandler
    {
        private const int Timeout = 10000;

        private static string Sender
        {
            get { return string.Format("{0} {1} {2} ({3})", EnvironmentHandler.ApplicationName, EnvironmentHandler.ApplicationVersion, Environment.MachineName, Environment.UserName); }
        }

        /// <summary>
        /// Sends the current log file; in the background the call returns at once.
        /// </summary>
        public static void SendLastLogFile(bool inBackground)
        {
            string logFile = LogHandler.LogFile;
            if (logFile.IsNullOrEmpty() || !logFile.FileExists())
                return;

            Action send = () => Send(logFile.FileGetName(true), string.Format("{0} - Log file", Sender), new List<string> { logFile });
            if (inBackground)
                new Thread(() => send()) { Name = "SendLastLogFile", IsBackground = true }.Start();
            else
                send();
        }

        /// <summary>
        /// Sends all log files of this session in one mail; the text goes before their names.
        /// </summary>
        public static bool SendLogFiles(string text)
        {
            List<string> logFiles = LogHandler.LogFiles.Where(file => file.FileExists()).ToList();
            string body = string.Join(Environment.NewLine, new[] { text }.Concat(logFiles.Select(file => file.FileGetName(true))).Where(line => line.IsNotNullOrEmpty()));
            return Send(body, string.Format("{0} - Log files", Sender), logFiles);
        }

        public static bool SendEmail(string body, string subject)
        {
            return Send(body, subject, new List<string>());
        }

        private static bool Send(string body, string subject, List<string> attachments)
        {
            PortSettings settings = EnvironmentHandler.PortSettings;
            try
            {
                using (MailMessage mail = new MailMessage(settings.EmailAddress, settings.EmailAddress, subject, body))
                using (SmtpClient client = new SmtpClient(settings.SmtpHost, settings.SmtpPort) { Timeout = Timeout })
                {
                    // Read into memory, so that a log file still being appended to can be attached.
                    foreach (string file in attachments)
                        mail.Attachments.Add(new Attachment(new MemoryStream(File.ReadAllBytes(file)), file.FileGetName(true)));
                    client.Send(mail);
                }
                LogHandler.Log("E-mail \"{0}\" sent to {1}", subject, settings.EmailAddress);
                return true;
            }
            catch (Exception e)
            {
                LogHandler.Log("E-mail \"{0}\" not sent: {1}", subject, e.Message);
                return false;
            }
        }
    }
}
