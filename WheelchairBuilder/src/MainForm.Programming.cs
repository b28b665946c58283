using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using MiriRio;

namespace WheelchairBuilder
{
    public partial class MainForm : LorvatixMainForm
    {
        #region Fields

        /// <summary>
        /// The firmware of the node being rescued and the resets left before it is programmed.
        /// </summary>
        private KeyValuePair<string, List<byte>> _rescueNodeFile;
        private int _rescueNodeResets;
        /// <summary>
        /// Node type of the node being rescued: its address while it has no system id.
        /// </summary>
        private uint _rescueNodeTypeId;

        #endregion

        #region Programming progress

        /// <summary>
        /// The form of the programming run: the ICS4 update form while it is shown, otherwise the
        /// ICS3 one.
        /// </summary>
        private LorvatixProgressForm ProgrammingForm
        {
            get { return _ics4UpdateForm != null && _ics4UpdateForm.Initialized ? _ics4UpdateForm : _progressFormForProgramming; }
        }

        /// <summary>
        /// Progress of a programming step in percent.
        /// </summary>
        private void ProgressValueReport(int percent)
        {
            LorvatixProgressForm form = ProgrammingForm;
            if (form != null && form.Initialized)
            {
                form.Total = 100;
                form.Progress = percent;
            }
        }

        /// <summary>
        /// The programming step in words, shown as the form's title.
        /// </summary>
        private void ProgressTextReport(string text)
        {
            LorvatixProgressForm form = ProgrammingForm;
            if (form != null && form.Initialized)
            {
                InvokeSetText(form.Title, text);
            }
        }

        /// <summary>
        /// Progress of the hex programming started from the firmware labels.
        /// </summary>
        private void UpdateProgrammingProcess(int progress, int total)
        {
            UpdateProgressForm(progress, total);
        }

        /// <summary>
        /// End of the programming started from the firmware labels: the form closes and the system
        /// is verified again, so that the labels show the new revisions; a failure is shown on
        /// the form.
        /// </summary>
        private void FinishProgrammingProcess(bool succeeded)
        {
            if (succeeded)
            {
                InvokeCloseAndDispose(_progressFormForProgramming);
                Verify_ButtonClick(true, false, null, null, true, false);
            }
            else
            {
                ShowMessage(_progressFormForProgramming, TranslationKeys.Messages_ProgrammingFailed);
            }
        }

        #endregion

        #region Rescue node

        /// <summary>
        /// Resets the master (which powers the nodes up again) until the resets are used up, then
        /// programs the node at its node type's address; without a file the address reset alone
        /// is the rescue (the node's factory bootloader takes over).
        /// </summary>
        private void RescueNode_Reset(string file)
        {
            _rescueNodeResets--;
            if (_rescueNodeResets > 0)
            {
                ConnectionHandler.RnetCommunicationHandler.ResetMaster(true, () => RescueNode_Reset(file), () => RescueNode_Finished(false));
                return;
            }

            if (file.IsNullOrEmpty())
            {
                RescueNode_Finished(true);
                return;
            }

            LogHandler.Log("Programming node type {0} with {1}", _rescueNodeTypeId, file);
            ConnectionHandler.RnetCommunicationHandler.ProgramNode(file, (SystemId)_rescueNodeTypeId, _rescueNodeTypeId, () => RescueNode_Finished(true), () => RescueNode_Finished(false));
        }

        /// <summary>
        /// The bundle was unpacked into folder: the node's program is its hex file.
        /// </summary>
        private void RescueNode_HandleIcs4Node(string folder)
        {
            RescueNode_Reset(folder.DirGetFiles(false).FirstOrDefault(f => f.EndsWith(".hex", StringComparison.InvariantCultureIgnoreCase)));
        }

        private void RescueNode_Finished(bool succeeded)
        {
            LogHandler.Log(succeeded ? "Node rescued" : "Node rescue failed");
            if (succeeded)
            {
                InvokeCloseAndDispose(_rescueNodeForm);
                _rescueNodeForm = null;
                Verify_ButtonClick(true, false, null, null, true, false);
            }
            else
            {
                ShowMessage(_rescueNodeForm, TranslationKeys.WHEELCHAIRBUILDER_MAINFORM_RESCUE_ERROR);
            }
        }

        /// <summary>
        /// Unpacks a bundle of program files (a zip) into a folder of its own in the temp folder and
        /// hands that folder on.
        /// </summary>
        private void Open(string bundle, Action<string> handleFolder)
        {
            string folder = EnvironmentHandler.TempDirectory.DirCombine(Path.GetFileNameWithoutExtension(bundle));
            try
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
                ZipFile.ExtractToDirectory(bundle, folder);
            }
            catch (Exception e)
            {
                LogHandler.Log("Could not open {0}: {1}", bundle, e.Message);
                RescueNode_Finished(false);
                return;
            }
            handleFolder(folder);
        }

        #endregion
    }
}
