using System;
using System.Collections.Generic;
using System.IO;

namespace MiriRio
{
    /// <summary>
    /// Outcome of a master programming step: a Succeeded or a Failed instance, each with the text
    /// the progress log shows.
    /// </summary>
    [ClassName("ProgramMs_Result")]
    public abstract class ProgramMs_Result
    {
        public string ResultText { get; private set; }

        private ProgramMs_Result(string resultText)
        {
            ResultText = resultText;
        }

        public sealed class Succeeded : ProgramMs_Result
        {
            public Succeeded(string file) : base(string.Format("Programmed {0}", file)) { }
        }

        public sealed class Failed : ProgramMs_Result
        {
            public Failed(string file) : base(string.Format("Could not program {0}", file)) { }
        }
    }

    /// <summary>
    /// The update's programming steps on an ICS3 master (firmware, model, UI) and its nodes,
    /// through the connected handler's ProgramMaster and ProgramNode. Progress goes out in
    /// percent at the start and the end (the handler's own progress events move the bar in
    /// between), the step in words, and a line per event for the log.
    /// </summary>
    [ClassName("Worker_Program_M3")]
    public static class Worker_Program_M3
    {
        /// <summary>
        /// Programs the master firmware from the hex file's bytes.
        /// </summary>
        public static void ProgramMaster(List<byte> file, Action<ProgramMs_Result> result, Action<int> value, Action<string> text, Action<string> log)
        {
            string path = WriteTempFile("MasterFirmware.hex", file);
            ProgramFromPcToMaster(path, 0, result, value, text, log);
        }

        /// <summary>
        /// Programs a hex file from the PC into the master; revision is the one the file brings.
        /// </summary>
        public static void ProgramFromPcToMaster(string file, uint revision, Action<ProgramMs_Result> result, Action<int> value, Action<string> text, Action<string> log)
        {
            IRnetHandler handler = ConnectionHandler.RnetCommunicationHandler;
            string name = Path.GetFileName(file);
            if (handler == null || !file.FileExists())
            {
                log.Execute(string.Format("Could not program {0}: {1}", name, handler == null ? "not connected" : "file not found"));
                result.Execute(new ProgramMs_Result.Failed(name));
                return;
            }

            value.Execute(0);
            text.Execute(string.Format("Programming {0}", name));
            log.Execute(revision > 0 ? string.Format("Programming {0} (revision {1})", name, revision) : string.Format("Programming {0}", name));
            handler.ProgramMaster(file, () =>
            {
                value.Execute(100);
                result.Execute(new ProgramMs_Result.Succeeded(name));
            }, () => result.Execute(new ProgramMs_Result.Failed(name)));
        }

        /// <summary>
        /// Programs the node at systemId from the hex file's bytes; done tells whether it worked.
        /// </summary>
        public static void ProgramFunction(IRnetHandler handler, byte systemId, WheelchairNode node, List<byte> file, Action<bool> done, Action<int> value, Action<string> text, Action<string> log)
        {
            string path = WriteTempFile(string.Format("Node{0}.hex", systemId), file);
            if (handler == null || path == null)
            {
                log.Execute(string.Format("Could not program node {0}", systemId));
                done.Execute(false);
                return;
            }

            value.Execute(0);
            text.Execute(string.Format("Programming node {0}", systemId));
            log.Execute(string.Format("Programming node {0} (node type {1})", systemId, node.NodeTypeId));
            handler.ProgramNode(path, (SystemId)systemId, node.NodeTypeId, () =>
            {
                value.Execute(100);
                done.Execute(true);
            }, () => done.Execute(false));
        }

        /// <summary>
        /// The handlers program from a file: the bytes go to the temp folder first. Null when
        /// there are none or they cannot be written.
        /// </summary>
        private static string WriteTempFile(string name, List<byte> bytes)
        {
            if (bytes.IsNullOrEmpty())
                return null;
            string path = EnvironmentHandler.TempDirectory.DirCombine(name);
            try
            {
                File.WriteAllBytes(path, bytes.ToArray());
                return path;
            }
            catch (Exception e)
            {
                LogHandler.Log("Could not write {0}: {1}", path, e.Message);
                return null;
            }
        }
    }
}
