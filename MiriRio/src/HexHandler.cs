using System;

namespace MiriRio
{
    /// <summary>
    /// Programs a hex file into the ICS3 master or one of its nodes through the connected
    /// handler (IRnetHandler.ProgramMaster and ProgramNode), passing the handler's progress on
    /// and ending with finished(true) or finished(false).
    /// </summary>
    [ClassName("HexHandler")]
    public class HexHandler
    {
        public void ProgramMaster(string file, Action<int, int> progress, Action<bool> finished)
        {
            Program(file, progress, finished, (handler, success, failure) => handler.ProgramMaster(file, success, failure));
        }

        public void ProgramNode(string file, int systemId, Action<int, int> progress, Action<bool> finished)
        {
            WheelchairNode node = WheelchairSystem.Node(systemId);
            uint nodeTypeId = node != null ? node.NodeTypeId : 0;
            Program(file, progress, finished, (handler, success, failure) => handler.ProgramNode(file, (SystemId)systemId, nodeTypeId, success, failure));
        }

        private static void Program(string file, Action<int, int> progress, Action<bool> finished, Action<IRnetHandler, Action, Action> program)
        {
            IRnetHandler handler = ConnectionHandler.RnetCommunicationHandler;
            if (handler == null)
            {
                LogHandler.Log("Not connected");
                finished.Execute(false);
                return;
            }

            LogHandler.Log("Programming {0}", file);
            Delegates.Generic<int, int> progressEvent = (value, total) => progress.Execute(value, total);
            handler.ProgramProgressEvent += progressEvent;
            program(handler, () =>
            {
                handler.ProgramProgressEvent -= progressEvent;
                LogHandler.Log("Programmed {0}", file);
                finished.Execute(true);
            }, () =>
            {
                handler.ProgramProgressEvent -= progressEvent;
                LogHandler.Log("Could not program {0}", file);
                finished.Execute(false);
            });
        }
    }

    /// <summary>
    /// A master model file is a hex image for the master's bootloader, programmed as the firmware is.
    /// </summary>
    [ClassName("ModelHandler")]
    public class ModelHandler : HexHandler
    {
    }

    /// <summary>
    /// A master UI file is a hex image for the master's bootloader, programmed as the firmware is.
    /// </summary>
    [ClassName("UserInterfaceHandler")]
    public class UserInterfaceHandler : HexHandler
    {
    }
}
