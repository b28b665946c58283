/*
 * Reads a definition file whose lines name other files, resolves each line through
 * FileDescription.FindMatchingFile, and sorts the results by extension into config, sub and other
 * entries. CreateLabels turns those lists into LorvatixLabel items and sends clicks to the
 * RemoveSubFileAction, RemoveOtherFileAction and AddSubFileAction callbacks. Write emits resolved
 * paths, while SaveModified writes back the raw line texts. Labels change only inside
 * CreateLabels, so after editing the lists a caller must call it again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MiriRio
{
    [ClassName("DefFileLocalized")]
    public class DefFileLocalized
    {
        #region Properties

        public string FilePath { get; private set; }

        public bool Modified { get; set; }

        public string OriginalFilePath { get; set; }

        /// <summary>
        /// Each Key is the line text as read from the file and each Value is the description it
        /// resolved to; in OtherFiles the Value is null when the line could not be resolved.
        /// </summary>
        public List<KeyValuePair<string, FileDescription>> ConfigFiles { get; set; }
        public List<KeyValuePair<string, FileDescription>> SubFiles { get; set; }
        public List<KeyValuePair<string, FileDescription>> OtherFiles { get; set; }

        public List<LorvatixLabel> Labels { get; private set; }

        public Action<LorvatixLabel, string, string> RemoveSubFileAction { get; set; }

        public Action<LorvatixLabel, string> RemoveOtherFileAction { get; set; }

        public Action AddSubFileAction { get; set; }

        public bool Valid
        {
            get
            {
                return ConfigFiles.Amount(1) && OtherFiles.IsNullOrEmpty();
            }
        }

        #endregion

        #region Constructors

        public DefFileLocalized(CustomToolTip toolTip, string path, bool filesScanned, string folder, List<FileDescription> availableConfigFiles, List<FileDescription> availableSubFiles)
        {
            FilePath = path;
            ConfigFiles = new List<KeyValuePair<string, FileDescription>>();
            SubFiles = new List<KeyValuePair<string, FileDescription>>();
            OtherFiles = new List<KeyValuePair<string, FileDescription>>();
            Labels = new List<LorvatixLabel>();

            // The lists and Labels are created before this check, so a missing path gives an
            // object with empty lists and no labels, not null collections.
            if (!path.FileExists())
            {
                return;
            }

            foreach (var line in path.FileReadLines(false))
            {
                var fd = FileDescription.FindMatchingFile(line, filesScanned, folder, availableConfigFiles, availableSubFiles);
                // A line that resolves to null or to any other extension lands in OtherFiles. When
                // filesScanned is false, FindMatchingFile rebuilds availableConfigFiles and
                // availableSubFiles for every line, so after the loop they hold only the scan for
                // the last line.
                if (fd != null && fd.FilePath.FileHasExtension(".icscfg"))
                {
                    ConfigFiles.Add(new KeyValuePair<string, FileDescription>(line, fd));
                }
                else if (fd != null && fd.FilePath.FileHasExtension(".icssub"))
                {
                    SubFiles.Add(new KeyValuePair<string, FileDescription>(line, fd));
                }
                else
                {
                    OtherFiles.Add(new KeyValuePair<string, FileDescription>(line, fd));
                }
            }

            CreateLabels(toolTip);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Rebuilds Labels from scratch in a fixed order: config entries, or one red warning when
        /// there are none; then sub files sorted by name; then the add-sub-file label; then red
        /// removable labels for the other lines.
        /// </summary>
        public void CreateLabels(CustomToolTip toolTip)
        {
            Labels.Clear();

            if (ConfigFiles.IsNullOrEmpty())
            {
                Labels.Add(new LorvatixLabel(toolTip, 0, 0, 0, Fonts.RegularSmall, new TranslationObject(TranslationKeys.Messages_NoConfigFileInDefFile))
                {
                    BackColor = LorvatixColors.Red
                });
            }
            else
            {
                foreach (var pair in ConfigFiles)
                {
                    // Every config label turns red when more than one config file was found, so
                    // two .icscfg lines give two red labels.
                    Labels.Add(new LorvatixLabel(toolTip, 0, 0, 0, Fonts.RegularSmall, new TranslationObject(pair.Value.FilePath))
                    {
                        BackColor = ConfigFiles.Count > 1 ? LorvatixColors.Red : LorvatixColors.DefaultBackColor
                    });
                }
            }

            // The sorted list replaces SubFiles itself, so Write and SaveModified later emit sub
            // files in this name order too.
            SubFiles = SubFiles.OrderBy(pair => pair.Value.FilePath.FileGetName(true)).ToList();
            foreach (var pair in SubFiles)
            {
                // Per-iteration locals let each click closure pass its own line text, local path
                // and label.
                var remote = pair.Key;
                var local = pair.Value.FilePath;

                LorvatixLabel label = new LorvatixLabel(toolTip, 0, 0, 0, Fonts.RegularSmall, new TranslationObject(local, TranslationKeys.ToolTips_RemoveSubFile));
                label.IsEnabled = true;
                label.ClickAction = () =>
                {
                    RemoveSubFileAction.Execute(label, remote, local);
                };
                Labels.Add(label);
            }

            var addSubFileLabel = new LorvatixLabel(toolTip, 0, 0, 0, Fonts.RegularSmall, new TranslationObject(TranslationKeys.Labels_AddSubFile, TranslationKeys.ToolTips_AddSubFile));
            addSubFileLabel.IsEnabled = true;
            addSubFileLabel.ClickAction = () =>
            {
                AddSubFileAction.Execute();
            };
            Labels.Add(addSubFileLabel);

            foreach (var pair in OtherFiles)
            {
                var other = pair.Key;

                LorvatixLabel label = new LorvatixLabel(toolTip, 0, 0, 0, Fonts.RegularSmall, new TranslationObject(other, TranslationKeys.ToolTips_RemoveOtherFile))
                {
                    BackColor = LorvatixColors.Red
                };
                label.IsEnabled = true;
                label.ClickAction = () =>
                {
                    RemoveOtherFileAction.Execute(label, other);
                };
                Labels.Add(label);
            }
        }

        /// <summary>
        /// Creates the target directory first, then overwrites the file with one resolved path per
        /// line; OtherFiles and any config entry after the first are left out.
        /// </summary>
        public void Write(string file)
        {
            file.FileGetDirectoryName().DirCreate();
            using (StreamWriter sw = new StreamWriter(file, false))
            {
                if (ConfigFiles.IsNotNullOrEmpty())
                {
                    sw.WriteLine(ConfigFiles[0].Value.FilePath);
                }

                foreach (var pair in SubFiles)
                {
                    sw.WriteLine(pair.Value.FilePath);
                }
            }
        }

        /// <summary>
        /// Collects the original line texts (the Keys), not the resolved paths, in config, sub,
        /// other order, so unresolved lines are kept.
        /// </summary>
        public void SaveModified()
        {
            List<string> files = new List<string>();

            foreach (var pair in ConfigFiles)
            {
                files.Add(pair.Key);
            }
            foreach (var pair in SubFiles)
            {
                files.Add(pair.Key);
            }
            foreach (var pair in OtherFiles)
            {
                files.Add(pair.Key);
            }

            // When Modified is false, the whole path is lower-cased before the suffix swap, so
            // C:\Defs\A.ICSDEF becomes c:\defs\a_Modified.icsdef; a path without .icsdef is only
            // lower-cased. When Modified is true, FilePath itself is overwritten.
            var updatedFile = Modified ? FilePath : FilePath.ToLower().Replace(".icsdef", "_Modified.icsdef");
            updatedFile.FileDelete(true);
            updatedFile.FileWriteText(files, false);
        }

        #endregion
    }
}
