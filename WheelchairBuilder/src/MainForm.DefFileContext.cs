/*
 * Chains the callbacks that follow the opening of a definition's configuration file. The status
 * tab is enabled and the system is verified. After verification, an .ics4def file goes straight to
 * sub-file handling, while any other file first has its settings written by an update. Each
 * failure is logged and ends through DefFile_Failed with its own exit code.
 */
using System;
using MiriRio;

namespace WheelchairBuilder
{
    // Moved from MainForm.StepContexts.cs (which stays out of the build): the step DefFile_ButtonClick of
    // MainForm.DefFileAndCalibration.cs starts once the definition's configuration file is open.
    public partial class MainForm : LorvatixMainForm
    {
        private sealed class DefFileContext
        {
            internal MainForm mainForm;

            internal string file;

            /// <summary>
            /// Receives the final exit code; it is handed unchanged to DefFile_HandleSubFile or
            /// DefFile_Failed.
            /// </summary>
            internal Action<ExitCodes> action;

            internal void HandleConfigFileOpened()
            {
                Console.WriteLine("Config file opened");
                mainForm.InvokeSetIsEnabledAndIsActive(mainForm._tabButtonStatus, true, true);
                mainForm.Verify_ButtonClick(false, true, HandleSystemVerified, HandleVerificationFailed, true, false);
            }

            internal void HandleSystemVerified()
            {
                Console.WriteLine("System verified");
                // EndsWith with one string argument is case-sensitive, so a name ending in
                // ".ICS4DEF" takes the update path.
                if (file.EndsWith(".ics4def"))
                {
                    mainForm.DefFile_HandleSubFile(action);
                }
                else
                {
                    // The write-settings box is checked before Update_ButtonClick starts.
                    mainForm.InvokeSetChecked(mainForm._statusCheckBoxWriteSettings, true);
                    mainForm.Update_ButtonClick(true, HandleSystemUpdated, HandleUpdateFailed);
                }
            }

            internal void HandleVerificationFailed()
            {
                mainForm.DefFile_Log("Could not verify the system");
                mainForm.DefFile_Failed(ExitCodes.Failed_wheelchair_verification, action);
            }

            internal void HandleSystemUpdated()
            {
                Console.WriteLine("System updated");
                mainForm.DefFile_HandleSubFile(action);
            }

            internal void HandleUpdateFailed()
            {
                mainForm.DefFile_Log("Could not update the system");
                mainForm.DefFile_Failed(ExitCodes.Failed_wheelchair_update, action);
            }
        }
    }
}
