/*
 * Runs the external programmer executable with the "-remcmd" argument through ProcessHandler, and
 * closes running instances by their two process names.
 */
using System;

namespace MiriRio
{
    [ClassName("RnetProgrammerProcessHandler")]
    public class RnetProgrammerProcessHandler : ProcessHandler
    {
        public RnetProgrammerProcessHandler(string workingDirectory, string fileName,
            Action startedEvent, Action<int> exitAction)
            : base(workingDirectory, fileName, "-remcmd", startedEvent, exitAction, 0)
        {
        }

        public static void CloseProcess()
        {
            ProcessHandler.CloseProcess(new string[] { "rnet programmer", "rnetpr~1" });
        }
    }
}
