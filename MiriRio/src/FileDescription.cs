/*
 * Parses a file name into a sequence prefix, a six-digit item number, a name, a version and a
 * sub-version, then uses that parse to keep the newest file per item and to resolve a referenced
 * name to an actual file. The constructor tries a fixed cascade of patterns and stops at the first
 * match. An ItemId of 0 means no item number was found, and both static methods drop such names.
 * GetFileDescriptions collapses a file list to one entry per item. FindMatchingFile looks the item
 * up in the config, sub and rnet lists, and rescans the folder first when filesScanned is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MiriRio
{
    [ClassName("FileDescription")]
    public class FileDescription
    {
        #region Properties

        public string FilePath { get; set; }

        public bool OldFiles { get; set; }

        public string SequenceId { get; set; }

        public int ItemId { get; set; }

        public string Name { get; set; }

        public int Version { get; set; }

        public int SubVersion { get; set; }

        public bool Exists
        {
            get { return FilePath.FileExists(); }
        }

        #endregion

        #region Constructors

        public FileDescription(string path)
        {
            FilePath = path;
            OldFiles = FilePath.FileIsOld();
            SequenceId = String.Empty;
            Name = String.Empty;

            var file = path.FileGetName(false);

            if (file.IsNullOrEmpty())
            {
                return;
            }

            // Patterns run from most to least specific. For ABC_123456 Widget v3 this gives
            // SequenceId abc, ItemId 123456, Name " Widget " (the text between the digits and the
            // v stays in Name) and Version 3.
            Match m = Regex.Match(file, @"^(?<sequenceId>[a-zA-Z]+)(?<space1>[\s_]+)(?<itemId>[0-9]{6})(?<name>.+)[vV](?<version>[0-9]+)(?<space2>[\s_]*)$");
            if (m.Success)
            {
                SequenceId = m.Groups["sequenceId"].ToString().ToLower();
                ItemId = m.Groups["itemId"].ToString().ToInt(0);
                Name = m.Groups["name"].ToString();
                Version = m.Groups["version"].ToString().ToInt(0);
                return;
            }

            // The first pattern rejects digits after the version, so ABC_123456 Widget v3_2 fails
            // there and matches here, with Version 3 and SubVersion 2.
            m = Regex.Match(file, @"^(?<sequenceId>[a-zA-Z]+)(?<space1>[\s_]+)(?<itemId>[0-9]{6})(?<name>.+)[vV](?<version>[0-9]+)(?<space2>[\s_]+)(?<subVersion>[0-9]+)(?<space3>[\s_]*)$");
            if (m.Success)
            {
                SequenceId = m.Groups["sequenceId"].ToString().ToLower();
                ItemId = m.Groups["itemId"].ToString().ToInt(0);
                Name = m.Groups["name"].ToString();
                Version = m.Groups["version"].ToString().ToInt(0);
                SubVersion = m.Groups["subVersion"].ToString().ToInt(0);
                return;
            }

            m = Regex.Match(file, @"^(?<sequenceId>[a-zA-Z]+)(?<space1>[\s_]+)(?<itemId>[0-9]{6})(?<name>.+)$");
            if (m.Success)
            {
                SequenceId = m.Groups["sequenceId"].ToString().ToLower();
                ItemId = m.Groups["itemId"].ToString().ToInt(0);
                Name = m.Groups["name"].ToString();
                return;
            }

            m = Regex.Match(file, @"^(?<sequenceId>[a-zA-Z]+)(?<space1>[\s_]+)(?<itemId>[0-9]{6})$");
            if (m.Success)
            {
                SequenceId = m.Groups["sequenceId"].ToString().ToLower();
                ItemId = m.Groups["itemId"].ToString().ToInt(0);
                return;
            }

            // This pattern is not anchored at the start, so any text may come before *123456*;
            // only ItemId is set.
            m = Regex.Match(file, @"\*(?<itemId>[0-9]{6})\*(?<space1>[\s_]+)File not found(?<space2>[\s_]*)$");
            if (m.Success)
            {
                ItemId = m.Groups["itemId"].ToString().ToInt(0);
                return;
            }

            m = Regex.Match(file.ToLower(), @"^(?<itemId>[0-9]{6})$");
            if (m.Success)
            {
                ItemId = m.Groups["itemId"].ToString().ToInt(0);
                return;
            }

            // From here on the name is lower-cased before matching, so Name comes out lower-case,
            // unlike the earlier patterns where only SequenceId is lowered; these forms leave
            // ItemId at 0.
            m = Regex.Match(file.ToLower(), @"^(?<name>.+)[vV](?<version>[0-9]+)(?<space2>[\s_]+)(?<subVersion>[0-9]+)(?<space3>[\s_]*)$");
            if (m.Success)
            {
                Name = m.Groups["name"].ToString();
                Version = m.Groups["version"].ToString().ToInt(0);
                SubVersion = m.Groups["subVersion"].ToString().ToInt(0);
                return;
            }

            m = Regex.Match(file.ToLower(), @"^(?<name>.+)[vV](?<version>[0-9]+)$");
            if (m.Success)
            {
                Name = m.Groups["name"].ToString();
                Version = m.Groups["version"].ToString().ToInt(0);
                return;
            }

            m = Regex.Match(file.ToLower(), @"^(?<name>.+)$");
            if (m.Success)
            {
                Name = m.Groups["name"].ToString();
                return;
            }

            Name = file;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Rebuilds the list so that it keeps, for each ItemId, the entry with the highest Version
        /// and then SubVersion; names with ItemId 0 are skipped. A newcomer replaces the kept entry
        /// only if it is strictly newer: for v3_1 followed by another v3_1 the first stays, while
        /// v2 followed by v3 keeps v3.
        /// </summary>
        public static void GetFileDescriptions(ref List<FileDescription> fileDescriptions, List<string> files, Action progressAction = null)
        {
            fileDescriptions.Clear();

            foreach (var file in files)
            {
                var fileDescription = new FileDescription(file);

                if (fileDescription.ItemId > 0)
                {
                    if (!fileDescriptions.Any(sf => sf.ItemId.Equals(fileDescription.ItemId)))
                    {
                        fileDescriptions.Add(fileDescription);
                    }
                    else
                    {
                        if (fileDescriptions.Where(sf => sf.ItemId.Equals(fileDescription.ItemId)).All(sf => sf.Version < fileDescription.Version || (sf.Version == fileDescription.Version && sf.SubVersion < fileDescription.SubVersion)))
                        {
                            fileDescriptions.RemoveAll(sf => sf.ItemId.Equals(fileDescription.ItemId));
                            fileDescriptions.Add(fileDescription);
                        }
                    }
                }
                progressAction.Execute();
            }
            // Assigning through ref hands the caller a new sorted list, while the list object
            // passed in keeps the same entries in insertion order. When FindMatchingFile calls
            // this, the ref targets its own parameter, so the lists its caller supplied are filled
            // but not reordered.
            fileDescriptions = fileDescriptions.OrderBy(f => f.SequenceId).ToList();
        }

        /// <summary>
        /// Resolves a name by its item number only, ignoring name and version. It takes the first
        /// entry with the same ItemId from each supplied list and returns it only when exactly one
        /// of the three kinds has a match. A missing item number, no match, or matches of more than
        /// one kind log a message and return null.
        /// </summary>
        public static FileDescription FindMatchingFile(string file, bool filesScanned, string folder, List<FileDescription> configFiles = null, List<FileDescription> subFiles = null, List<FileDescription> rnetFiles = null)
        {
            var fileDescription = new FileDescription(file);
            if (fileDescription.ItemId <= 0)
            {
                LogHandler.Log("No item number defined for file {0}", file);
                return null;
            }

            // Without a prior scan, each non-null list is cleared and refilled from the folder
            // with files matching this item number and that list's filter, so the caller's lists
            // are overwritten on every call.
            if (!filesScanned)
            {
                if (configFiles != null)
                {
                    configFiles.Clear();
                    GetFileDescriptions(ref configFiles, EnvironmentHandler.ScanDir(folder, $"*{fileDescription.ItemId}{Filters.Ics3Cfg}", false));
                }

                if (subFiles != null)
                {
                    subFiles.Clear();
                    GetFileDescriptions(ref subFiles, EnvironmentHandler.ScanDir(folder, $"*{fileDescription.ItemId}{Filters.Ics3Sub}", false));
                }

                if (rnetFiles != null)
                {
                    rnetFiles.Clear();
                    GetFileDescriptions(ref rnetFiles, EnvironmentHandler.ScanDir(folder, $"*{fileDescription.ItemId}{Filters.Rnss}", false));
                }
            }

            var configFile = configFiles?.FirstOrDefault(sf => sf.ItemId == fileDescription.ItemId);
            var subFile = subFiles?.FirstOrDefault(sf => sf.ItemId == fileDescription.ItemId);
            var rnetFile = rnetFiles?.FirstOrDefault(sf => sf.ItemId == fileDescription.ItemId);

            if ((configFile == null) && (subFile == null) && (rnetFile == null))
            {
                LogHandler.Log("Could not find the latest version of file {0}", file);
                return null;
            }

            if (configFile != null && subFile == null && rnetFile == null)
            {
                return configFile;
            }

            if (configFile == null && subFile != null && rnetFile == null)
            {
                return subFile;
            }

            if (configFile == null && subFile == null && rnetFile != null)
            {
                return rnetFile;
            }

            LogHandler.Log("Multiple file types found for file {0}", file);
            return null;
        }

        public override string ToString()
        {
            return $"SequenceId: {SequenceId} - ItemId: {ItemId} - Name: {Name} - Version: {Version} - SubVersion: {SubVersion}";
        }

        #endregion
    }
}
