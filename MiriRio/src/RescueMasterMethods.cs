using System;
using System.IO;
using System.Threading;

namespace MiriRio
{
    /// <summary>
    /// Rescue of an ICS3 master whose firmware no longer runs: the rescue image is written through
    /// the master's bootloader over the serial port (RnetHandler.RescueMaster), without the checks
    /// that need a verified master. The methods block until the image is written and throw when
    /// it is not; progress goes out through RescueEvent, and the caller reports the end with
    /// TriggerRescueEvent.
    /// </summary>
    [ClassName("RescueMasterMethods")]
    public static class RescueMasterMethods
    {
        /// <summary>
        /// Longest time one rescue may take.
        /// </summary>
        private const int RescueTimeout = 10 * 60 * 1000;

        /// <summary>
        /// Progress, total (0 leaves the total as it is), done, error.
        /// </summary>
        public static event Delegates.Generic<int, int, bool, bool> RescueEvent;

        public static void TriggerRescueEvent(int progress, int total, bool done, bool error)
        {
            RescueEvent?.Invoke(progress, total, done, error);
        }

        /// <summary>
        /// Writes the rescue image of a master whose code lies from 0xC00000 up.
        /// </summary>
        public static void RescueMaster(string portName, string file)
        {
            Rescue(portName, file, false);
        }

        /// <summary>
        /// Writes the rescue image of an ARM master, whose code starts lower.
        /// </summary>
        public static void RescueArmMaster(string portName, string file)
        {
            Rescue(portName, file, true);
        }

        private static void Rescue(string portName, string file, bool tiArm)
        {
            if (!file.FileExists())
                throw new FileNotFoundException("Rescue file not found", file);

            LogHandler.Log("Rescuing the master on {0} with {1}", portName, file);
            RnetSerialHandler handler = ConnectionHandler.RnetSerialHandler;
            handler.OpenPort(portName, false);

            bool succeeded = false;
            ManualResetEventSlim done = new ManualResetEventSlim();
            Delegates.Generic<int, int> progress = (value, total) => TriggerRescueEvent(value, total, false, false);
            handler.ProgramProgressEvent += progress;
            try
            {
                handler.RescueMaster(file, tiArm, () =>
                {
                    succeeded = true;
                    done.Set();
                }, done.Set);
                done.Wait(RescueTimeout);
            }
            finally
            {
                handler.ProgramProgressEvent -= progress;
            }

            if (!succeeded)
                throw new IOException(string.Format("Could not rescue the master on {0} with {1}", portName, file));
        }
    }
}
