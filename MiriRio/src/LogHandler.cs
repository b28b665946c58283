using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// ReSharper disable once CheckNamespace

namespace MiriRio
{
    /// <summary>
    /// Buffers log lines in memory and writes them from one background thread into size-limited
    /// files; exceptions are written directly to separate files.
    /// </summary>
    [ClassName(nameof(LogHandler))]
    public static class LogHandler
    {
        #region Event

        public static event Delegates.Generic<string> LogEvent;

        #endregion // Event

        #region Public constants

        public const string Intersection = "------------------";
        /// <summary>
        /// Bytes (100 KiB); once the current file reaches this size the next flush starts a new
        /// numbered file.
        /// </summary>
        private const uint MaxFileSize = 102400U;
        /// <summary>
        /// Only the newest 100 files in the private directory survive startup, e.g. with 130 files
        /// the 30 oldest by name are deleted.
        /// </summary>
        private const uint MaxHistoryFiles = 100U;

        #endregion // Public constants

        #region Fields

        /// <summary>
        /// One id per process run, written into every intro so files of the same session can be
        /// matched.
        /// </summary>
        private static Guid _id = Guid.NewGuid();
        private static string _fileName;
        private static Thread _thread;
        private static bool _continueLogging = true;
        private static readonly StringBuilder _logBuffer = new StringBuilder();
        private static readonly StringBuilder _logBufferCurrentAction = new StringBuilder();
        private static List<string> _logFiles;

        #endregion // Fields

        #region Properties

        public static List<string> LogFiles
        {
            get { return _logFiles ?? (_logFiles = new List<string>()); }
            private set { _logFiles = value; }
        }

        /// <summary>
        /// Empty string until the log thread has created its first file.
        /// </summary>
        public static string LogFile => LogFiles.Count > 0 ? LogFiles.Last() : string.Empty;

        public static string Intro => $"DateTime: {DateTimeMethods.Now}{Environment.NewLine}" 
                                      + $"Application: {EnvironmentHandler.ApplicationName} {EnvironmentHandler.ApplicationVersion} using MiriRio {EnvironmentHandler.MiriRioVersion}{Environment.NewLine}"
                                      + $"Location: {Application.ExecutablePath}{Environment.NewLine}"
                                      + $"User: {Environment.UserName}{Environment.NewLine}"
                                      + $"PC: {Environment.MachineName}{Environment.NewLine}"
                                      + $"Session: {_id}{Environment.NewLine}";

        #endregion // Properties

        #region Constructors

        static LogHandler()
        {
            // do not log anything, when specified
            if (EnvironmentHandler.NoLogging) return;

            // delete old log files
            List<string> logFiles = EnvironmentHandler.PrivateLogFilesDirectory
                .DirGetFiles(false)
                .OrderBy(f => f)
                .ToList();

            // Sorting by name equals sorting by age only because file names start with the same
            // prefix followed by a timestamp.
            if (logFiles.Count > MaxHistoryFiles)
                for (int i = 0; i < logFiles.Count - MaxHistoryFiles; i++)
                    logFiles[i].FileDelete(false);
        }

        #endregion // Constructors

        #region Exception logging

        public static void LogError(string error)
        {
            // do not log anything, when specified
            if (EnvironmentHandler.NoLogging) return;

            // build log
            string log = $"DateTime: {DateTimeMethods.Now}{Environment.NewLine}" +
                         $"Application: {EnvironmentHandler.ApplicationName} {EnvironmentHandler.ApplicationVersion} using MiriRio {EnvironmentHandler.MiriRioVersion}{Environment.NewLine}" +
                         $"Location: {Application.ExecutablePath}{Environment.NewLine}" +
                         $"User: {Environment.UserName}{Environment.NewLine}" +
                         $"PC: {Environment.MachineName}{Environment.NewLine}" +
                         $"Session: {_id}{Environment.NewLine}" +
                         "\n" +
                         $"{error}";

            // get log file name and write text to file
            var logFileName = $"Exception {EnvironmentHandler.ApplicationName} {Environment.MachineName} {DateTimeMethods.DateTimeFileNameMs}.txt";
            // Each call writes its own file, so errors never mix with the rotating session log.
            var logFile = EnvironmentHandler.PrivateLogFilesDirectory.DirCombine(logFileName, false);
            logFile.FileWriteText(log, true);
        }

        #endregion // Exception logging

        #region Log

        public static void Log(string text, params object[] objects)
        {
            // do not log anything, when specified
            if (EnvironmentHandler.NoLogging) return;

            // if there is no thread, create one
            if (_thread == null && _continueLogging) (_thread = new Thread(LogThread) { Name = "Log" }).Start();

            // init text
            text = GetTextWithClassName(new StackTrace().GetFrame(1).GetMethod().ReflectedType, text, objects);

            // init log with method specific test
            var log = GetFormattedTest(true, false, text);
            lock (_logBuffer)
            {
                // add log to log buffer
                _logBuffer.Append(log);
                // Collects lines since the last section start; reset by LogNewSection.
                _logBufferCurrentAction.Append(log);
            }

            // invoke event
            if (LogEvent != null) LogEvent.Invoke(GetFormattedTest(false, false, text));
        }

        public static void LogNewSection(string text, params object[] objects)
        {
            // do not log anything, when specified
            if (EnvironmentHandler.NoLogging) return;

            // if there is no thread, create one
            if (_thread == null && _continueLogging) (_thread = new Thread(LogThread) { Name = "Log" }).Start();

            // init text
            text = GetTextWithClassName(new StackTrace().GetFrame(1).GetMethod().ReflectedType, text, objects);

            // init log with method specific test
            var log = GetFormattedTest(true, true, text);
            lock (_logBuffer)
            {
                // add log to log buffer
                _logBuffer.Append(log);
                // Starting a section discards the previous section's lines from the current-action
                // buffer only.
                _logBufferCurrentAction.Length = 0;
                _logBufferCurrentAction.Append(log);
            }

            // invoke event
            if (LogEvent != null) LogEvent.Invoke(GetFormattedTest(false, true, text));
        }

        #endregion // Log

        #region Log thread

        private static void LogThread()
        {
            // do not log anything, when specified
            if (EnvironmentHandler.NoLogging) return;
            
            // ReSharper disable once FunctionComplexityOverflow
            Thread.Sleep(500);

            string currentLog;
            // Lines stay buffered while the private log directory is missing and are written once
            // it exists.
            while (_continueLogging)
                if (_logBuffer.Length > 0 && EnvironmentHandler.PrivateLogFilesDirectory.DirExists())
                {
                    lock (_logBuffer)
                    {
                        // Copy and clear under the lock so lines appended during the file write
                        // are kept for the next pass.
                        currentLog = _logBuffer.ToString();
                        _logBuffer.Length = 0;
                    }

                    // if log file list is empty, or if the last file doesn't exist, or if the last file size is larger than the limit, create new log file
                    if (LogFiles.IsNullOrEmpty() ||
                        (!LogFiles.Last().FileExists() || (LogFiles.Last().FileExists() && new FileInfo(LogFiles.Last()).Length >= MaxFileSize)))
                    {
                        // current log files ok?
                        if (LogFiles.IsNotNullOrEmpty() &&
                            LogFiles.Last().FileExists())
                        {
                            // The full file is either e-mailed or copied to the public directory
                            // before a new file is started.
                            if (EnvironmentHandler.RunningOnC)
                                EmailHandler.SendLastLogFile(false);
                            else
                                // save copy of log file to another location, if wanted
                                try
                                {
                                    LogFile.FileCopy(
                                        EnvironmentHandler.PublicLogFilesDirectory.DirCombine(
                                            LogFile.FileGetName(true), false), false);
                                }
                                catch (Exception)
                                {
                                    // ignored
                                }
                        }

                        // The base name is fixed at the first file, so later files differ only by
                        // the counter, e.g. "… 002.txt".
                        if (_fileName.IsNullOrEmpty())
                            _fileName =
                                $"{EnvironmentHandler.ApplicationName} {Environment.MachineName} {DateTimeMethods.DateTimeFileNameMs}";
                        LogFiles.Add(EnvironmentHandler.PrivateLogFilesDirectory.DirCombine($"{_fileName} {(LogFiles.Count + 1).ToString().PadLeft(3, '0')}.txt", false));

                        // add intro
                        LogFiles.Last().FileWriteText(Intro, true);
                    }

                    // append text to log file
                    LogFiles.Last().FileWriteText(currentLog, true);
                }
                else if (_continueLogging)
                    Thread.Sleep(500);
        }

        public static void StopLogging()
        {
            // do not log anything, when specified
            if (EnvironmentHandler.NoLogging) return;

            // wait for log to get empty 
            while (_logBuffer.Length > 0 &&
                   EnvironmentHandler.PrivateLogFilesDirectory.DirExists()) Thread.Sleep(100);

            // stop logging
            _continueLogging = false;
            // Gives the writer loop time to see the cleared flag before the thread is aborted.
            Thread.Sleep(100);

            // stop _thread
            if (_thread != null)
            {
                _thread.TryAbort();
                _thread = null;
            }

            // if running on computer, send log file
            if (EnvironmentHandler.RunningOnC)
            {
                EmailHandler.SendLastLogFile(false);
                return;
            }

            // save copy of log file to another location, if wanted
            try
            {
                LogFile.FileCopy(
                    EnvironmentHandler.PublicLogFilesDirectory.DirCombine(LogFile.FileGetName(true), false),
                    false);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        #endregion // Log thread

        #region Helper methods
        
        private static string GetTextWithClassName(Type type, string text, params object[] objects)
        {
            // if no reflected type exists
            if (type == null) return text.Format(objects);

            // is the method in this type marked with a class name attribute?
            List<Attribute> attributes = type.GetCustomAttributes(typeof(ClassNameAttribute)).ToList();
            // The ClassName attribute takes precedence over reflected names.
            if (attributes.IsNotNullOrEmpty()) return $"{attributes[0]} - {text.Format(objects)}";

            // is the declaring type is not null and don't have a valid name
            Type declaringType = type.DeclaringType;
            // Names starting with "<" belong to compiler-generated types such as lambda closures,
            // so an enclosing type is tried instead.
            if (declaringType != null && !declaringType.Name.StartsWith("<")) return $"{declaringType.Name} - {text.Format(objects)}";

            // is the reflected type is not null and don't have a valid name
            Type reflectedType = type.ReflectedType;
            if (reflectedType != null && !reflectedType.Name.StartsWith("<")) return $"{reflectedType.Name} - {text.Format(objects)}";

            // is the declaring type is not null and don't have a valid name
            if (reflectedType != null)
            {
                Type declaringType2 = reflectedType.DeclaringType;
                if (declaringType2 != null && !declaringType2.Name.StartsWith("<")) return $"{declaringType2.Name} - {text.Format(objects)}";

                // is the reflected type is not null and don't have a valid name
                Type reflectedType2 = reflectedType.ReflectedType;
                if (reflectedType2 != null && !reflectedType2.Name.StartsWith("<")) return $"{reflectedType2.Name} - {text.Format(objects)}";
            }

            // ok just return any type name
            return $"{type.Name} - {text.Format(objects)}";
        }
        
        /// <summary>
        /// Section starts add a separator line; empty text yields only the prefixes without a
        /// timestamp.
        /// </summary>
        private static string GetFormattedTest(bool leadingNewLine, bool intersection, string text)
        {
            return $"{(leadingNewLine ? Environment.NewLine : string.Empty)}" +
                   $"{(intersection ? Intersection : string.Empty)}" +
                   $"{(intersection ? Environment.NewLine : string.Empty)}" +
                   $"{(text.IsNullOrEmpty() ? string.Empty : $"{DateTimeMethods.TimeMs} - {text}")}";
        }

        #endregion // Helper methods
    }
}
