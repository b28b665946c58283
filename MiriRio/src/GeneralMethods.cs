using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace MiriRio
{
    [ClassName("GeneralMethods")]
    public static class GeneralMethods
    {
        private const uint EsContinuous = 0x80000000;

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint flags);

        /// <summary>
        /// Lets the PC sleep again; where the system has no such call there is nothing to allow.
        /// </summary>
        public static void AllowSleep()
        {
            try
            {
                SetThreadExecutionState(EsContinuous);
            }
            catch (DllNotFoundException)
            { }
            catch (EntryPointNotFoundException)
            { }
        }

        /// <summary>
        /// The encoded bytes of the entries, one after the other.
        /// </summary>
        public static List<byte> Concat(IEnumerable<TlvEntry> entries)
        {
            return entries.SelectMany(entry => entry.ToBytes()).ToList();
        }

        /// <summary>
        /// Shortens the text with "..." until it fits the width less the margin in the given font.
        /// </summary>
        public static string Trim(string text, Font font, int width, int margin)
        {
            if (text.IsNullOrEmpty() || TextRenderer.MeasureText(text, font).Width <= width - margin)
                return text;
            for (int length = text.Length - 1; length > 0; length--)
            {
                string trimmed = text.Substring(0, length) + "...";
                if (TextRenderer.MeasureText(trimmed, font).Width <= width - margin)
                    return trimmed;
            }
            return "...";
        }

        /// <summary>
        /// Waits the given time; with doEvents the window goes on handling its messages meanwhile, with
        /// waitCursor the wait cursor shows.
        /// </summary>
        public static void Wait(uint milliseconds, bool doEvents, bool waitCursor)
        {
            if (waitCursor)
                Cursor.Current = Cursors.WaitCursor;
            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.ElapsedMilliseconds < milliseconds)
            {
                if (doEvents)
                    Application.DoEvents();
                Thread.Sleep(10);
            }
            if (waitCursor)
                Cursor.Current = Cursors.Default;
        }
    }
}
