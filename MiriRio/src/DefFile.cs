/*
 * Reads a definition file that names a configuration file and its sub files, sorts the entries
 * into config, sub, unknown and missing lists, and writes a line to Log for each problem it finds.
 * A .icsdef file lists paths one per line. A .ics4def file is parsed by DefinitionFileIcs4, and
 * its bare names are resolved under EnvironmentHandler.FilesDirectory. All the work happens in the
 * constructor, which ends by building the processing order (config files, then sub files) that the
 * indexer and FilesToHandle read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace MiriRio
{
    [ClassName("DefFileLocalized")]
    #region DefFile
    public class DefFile
    {
        public string FilePath { get; private set; }
        public List<string> ConfigFiles { get; private set; }
        public List<string> SubFiles { get; private set; }
        public List<string> UnknownFiles { get; private set; }
        public List<string> MissingFiles { get; private set; }
        public StringBuilder Log { get; private set; }

        /// <summary>
        /// Holds the config files followed by the name-sorted sub files. It is filled once at the
        /// end of the constructor and never changed after that, so the enumerator built from it
        /// stays usable.
        /// </summary>
        private List<string> _filesToHandle = new List<string>();
        /// <summary>
        /// A single enumerator shared by every caller, so together they get only one pass. MoveNext
        /// must be called before the first Current, and a caller that steps to the end leaves
        /// nothing for the next one.
        /// </summary>
        public IEnumerator<string> FilesToHandle { get; private set; }

        public bool Valid
        {
            get
            {
                // False if any line of a .icsdef had an unrecognised extension, or if any listed
                // config or sub file does not exist on disk.
                return ConfigFiles.Amount(1) &&
                       UnknownFiles.IsNullOrEmpty() &&
                       MissingFiles.IsNullOrEmpty();
            }
        }

        public string this[int i]
        {
            // Returns an empty string instead of throwing for an index at or past the end. For
            // example, with one config file and two sub files, index 3 gives string.Empty.
            get { return _filesToHandle.Count <= i ? string.Empty : _filesToHandle[i]; }
        }

        public DefFile(string path)
        {
            FilePath = path;
            ConfigFiles = new List<string>();
            SubFiles = new List<string>();
            MissingFiles = new List<string>();
            UnknownFiles = new List<string>();
            Log = new StringBuilder();

            // EndsWith is case-sensitive here, so a path ending in .ICSDEF falls through to the
            // not-found branch.
            if (path.FileExists() && path.EndsWith(".icsdef"))
            {
                var files = path.FileReadLines();
                ConfigFiles.AddRange(files.Where(file => file.FileHasExtension(".icscfg")));
                if(ConfigFiles.IsNullOrEmpty())
                { Log.AppendLine(string.Format("No config file")); }
                else if (ConfigFiles.Count > 1)
                { Log.AppendLine(string.Format("Multiple config files")); }

                SubFiles.AddRange(files.Where(file => file.FileHasExtension(".icssub")));
                // The sort runs before the missing check and before _filesToHandle is filled, so
                // both the log lines and the processing order follow file names.
                SubFiles = SubFiles.OrderBy(sf => sf.FileGetName(true)).ToList();

                UnknownFiles.AddRange(files.Where(file => !file.FileHasExtension(".icscfg") && !file.FileHasExtension(".icssub")));
                foreach (string file in UnknownFiles)
                { Log.AppendLine(string.Format("Unknown {0}", file)); }

                MissingFiles.AddRange(ConfigFiles.Where(file => !file.FileExists()));
                MissingFiles.AddRange(SubFiles.Where(file => !file.FileExists()));
                foreach (string file in MissingFiles)
                { Log.AppendLine(string.Format("Missing {0}", file)); }
            }
            else if (path.FileExists() && path.EndsWith(".ics4def"))
            {
                var def = new DefinitionFileIcs4(path);
                if (def.ConfigFile.IsNotNullOrEmpty())
                { ConfigFiles.Add(EnvironmentHandler.FilesDirectory.DirCombine(def.ConfigFile).FileChangeExtension(".ics4cfg")); }
                else
                { Log.AppendLine(string.Format("No config file")); }

                SubFiles.AddRange(def.SubFiles.Select(sf => EnvironmentHandler.FilesDirectory.DirCombine(sf).FileChangeExtension(".ics4sub")));
                SubFiles = SubFiles.OrderBy(sf => sf.FileGetName(true)).ToList();

                MissingFiles.AddRange(ConfigFiles.Where(file => !file.FileExists()));
                MissingFiles.AddRange(SubFiles.Where(file => !file.FileExists()));
                foreach (string file in MissingFiles)
                { Log.AppendLine(string.Format("Missing {0}", file)); }
            }
            else
            {
                Log.AppendLine(string.Format("Def file not found"));
            }

            _filesToHandle.AddRange(ConfigFiles);
            _filesToHandle.AddRange(SubFiles);

            FilesToHandle = _filesToHandle.GetEnumerator();
        }
    }
    #endregion
}
