/*
 * Loads a text file that lists remote file names, matches each name to a local file, and keeps
 * names that resolve to an .rnss file apart from all others. It picks a personality string from
 * the item ids in those names. It also builds labels that show the entries and offer add and
 * remove actions, which call back through the three action properties set by the owner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MiriRio
{
    [ClassName("TxtFileLocalized")]
    #region TxtFileLocalized
    public class TxtFileLocalized
    {
        public string FilePath { get; private set; }
        public bool Modified { get; set; }
        public string OriginalFilePath { get; set; }

        public string Personality { get; private set; }
        public List<KeyValuePair<string, FileDescription>> RnetFiles { get; private set; }
        public List<KeyValuePair<string, FileDescription>> OtherFiles { get; private set; }
        public List<LorvatixLabel> Labels { get; private set; }

        /// <summary>
        /// The remove labels call these with the label itself and the line as read; for .rnss
        /// entries they also pass the matched local path.
        /// </summary>
        public Action<LorvatixLabel, string, string> RemoveRnetFileAction { get; set; }
        public Action<LorvatixLabel, string> RemoveOtherFileAction { get; set; }
        public Action AddRnetFileAction { get; set; }

        public bool Valid
        {
            get
            {
                // True only with at least one matched .rnss file and no line that failed to match
                // one.
                return RnetFiles.IsNotNullOrEmpty() &&
                       OtherFiles.IsNullOrEmpty();
            }
        }

        public TxtFileLocalized(CustomToolTip toolTip, string path, bool filesScanned, string folder, 
                                List<FileDescription> availableRnetFiles, List<IdValue> availablePersonalities)
        {
            FilePath = path;
            RnetFiles = new List<KeyValuePair<string, FileDescription>>();
            OtherFiles = new List<KeyValuePair<string, FileDescription>>();
            Labels = new List<LorvatixLabel>();

            var fileNames = path.FileReadLines();

            // Chosen before the lines are sorted into lists, from the item ids of all lines,
            // whether or not they match a file.
            Personality = GetPersonalitySelection(fileNames, availablePersonalities);

            foreach (var fileName in fileNames)
            {
                var file = FileDescription.FindMatchingFile(fileName, filesScanned, folder, null, null, availableRnetFiles);
                // The path is lowered before the extension test, so .RNSS matches too. A line with
                // no matching file goes to OtherFiles with a null value.
                if (file != null && file.FilePath.ToLower().EndsWith(".rnss"))
                { RnetFiles.Add(new KeyValuePair<string, FileDescription>(fileName, file)); }
                else
                { OtherFiles.Add(new KeyValuePair<string, FileDescription>(fileName, file)); }
            }

            CreateLabels(toolTip);
        }

        public void CreateLabels(CustomToolTip toolTip)
        {
            // Rebuilds the labels from scratch, so it can be called again after the lists change.
            // The personality label is first at this point.
            Labels.Clear();

            var personality = new LorvatixLabel(null, 0, 0, 0, Fonts.RegularSmall, new TranslationObject(Personality), null);
            Labels.Add(personality);

            if (RnetFiles.IsNullOrEmpty())
            {
                var labelMissing = new LorvatixLabel(toolTip, 0, 0, 0, Fonts.RegularSmall, new TranslationObject(TranslationKeys.Messages_NoRnssFileInTxtFile), null);
                labelMissing.BackColor = LorvatixColors.Red;
                // The warning is inserted at index 0, ahead of the personality label. The method
                // returns right after adding the add label, so lines in OtherFiles get no labels
                // while no .rnss file is listed.
                Labels.Insert(0, labelMissing);

                var labelAdd = new LorvatixLabel(toolTip, 0, 0, 0, Fonts.RegularSmall, new TranslationObject(TranslationKeys.Labels_AddRnetFile, TranslationKeys.ToolTips_AddRnetFile), null);
                labelAdd.IsEnabled = true;
                labelAdd.ClickAction = () => { AddRnetFileAction.Execute(); };
                Labels.Add(labelAdd);
                return;
            }
            else
            {
                // Reassigns RnetFiles sorted by local file name, which also sets the order that
                // SaveModified and Write use.
                RnetFiles = RnetFiles.OrderBy(pair => pair.Value.FilePath.FileGetName(true)).ToList();
                foreach (var kvp in RnetFiles)
                {
                    var remote = kvp.Key;
                    var local = kvp.Value.FilePath;
                    var label = new LorvatixLabel(toolTip, 0, 0, 0, Fonts.RegularSmall, new TranslationObject(local, TranslationKeys.ToolTips_RemoveRnetFile), null);
                    label.IsEnabled = true;
                    // Captures this iteration's label, remote line and local path, so each label
                    // reports its own entry.
                    label.ClickAction = () => { RemoveRnetFileAction.Execute(label, remote, local); };
                    Labels.Add(label);
                }

                var labelAdd = new LorvatixLabel(toolTip, 0, 0, 0, Fonts.RegularSmall, new TranslationObject(TranslationKeys.Labels_AddRnetFile, TranslationKeys.ToolTips_AddRnetFile), null);
                labelAdd.IsEnabled = true;
                labelAdd.ClickAction = () => { AddRnetFileAction.Execute(); };
                Labels.Add(labelAdd);
            }

            if (OtherFiles.IsNotNullOrEmpty())
            {
                foreach (var kvp in OtherFiles)
                {
                    var other = kvp.Key;
                    var label = new LorvatixLabel(toolTip, 0, 0, 0, Fonts.RegularSmall, new TranslationObject(other, TranslationKeys.ToolTips_RemoveOtherFile), null);
                    label.BackColor = LorvatixColors.Red;
                    label.IsEnabled = true;
                    label.ClickAction = () => { RemoveOtherFileAction.Execute(label, other); };
                    Labels.Add(label);
                }
            }
        }

        public void SaveModified()
        {
            var allLines = new List<string>();
            // Writes the lines as they were read, .rnss matches first and then the rest. The
            // personality is not written.
            foreach (var kvp in RnetFiles)
            {
                allLines.Add(kvp.Key);
            }

            foreach (var kvp in OtherFiles)
            {
                allLines.Add(kvp.Key);
            }

            // A file already marked Modified is overwritten in place. Otherwise the path is
            // lowered and .txt becomes _Modified.txt, so Order.TXT gives order_Modified.txt in the
            // same folder.
            var txtFile = (Modified ? FilePath : FilePath.ToLower().Replace(".txt", "_Modified" + ".txt"));
            txtFile.FileDelete();
            txtFile.FileWriteText(allLines);
        }

        private string GetPersonalitySelection(List<string> files, List<IdValue> personalities)
        {
            var configFilePersonality = GetPersonalitySelection(0, personalities);
            // Starts from the entry with id 0, or a fixed default string if there is none. Each
            // line whose item id is above 0 and is listed then overrides it, so the last such line
            // wins: ids 5 then 7 give the value for 7.
            var personality = configFilePersonality.IsNullOrEmpty() ? "<VRT> Lorvatix ICS [English]" : configFilePersonality;

            foreach (var name in files)
            {
                var file = new FileDescription(name);
                if(file.ItemId > 0)
                {
                    var itemPersonality = GetPersonalitySelection((uint)file.ItemId, personalities);
                    if (itemPersonality.IsNotNullOrEmpty())
                    { personality = itemPersonality; }
                }
            }

            return personality;
        }

        private string GetPersonalitySelection(uint item, List<IdValue> personalities)
        {
            // Returns an empty string when no entry has the id. With duplicate ids, the first
            // entry is used.
            return !personalities.Any(p => p.Id == item) ? string.Empty : personalities.First(p => p.Id == item).Value;
        }

        public void Write(string file)
        {
            // Overwrites the file with the personality on the first line, then one local .rnss
            // path per line in the current RnetFiles order. OtherFiles are left out.
            using (var sw = new StreamWriter(file, false))
            {
                sw.WriteLine(Personality);
                foreach (var kvp in RnetFiles)
                {
                    sw.WriteLine(kvp.Value.FilePath);
                }
            }
        }
    }
    #endregion
}
