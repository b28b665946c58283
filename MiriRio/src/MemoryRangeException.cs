/*
 * Raised for memory range errors and appends the text of up to two ranges to the message. Each
 * constructor builds the full message through FormatRangeMessage before calling the base. It then
 * logs only the plain message together with the stack trace.
 */
using System;
using System.Diagnostics;

namespace MiriRio {
  [ClassName("MemoryRangeException")]
  public class MemoryRangeException : BusinessException {

    public MemoryRangeException(string message, MemoryRange r1 = null, MemoryRange r2 = null)
      : base(FormatRangeMessage(message, r1, r2), false) {
      LogHandler.Log("{0} - {1}", new StackTrace(false).ToString().Trim(), message);
    }

    public MemoryRangeException(string message, Exception inner, MemoryRange r1 = null, MemoryRange r2 = null)
      : base(FormatRangeMessage(message, r1, r2), inner, false) {
      LogHandler.Log("{0} - {1}", new StackTrace(false).ToString().Trim(), message);
    }

    /// <summary>
    /// A null range adds nothing, so ("Overlap", a, null) gives "Overlap r1: " followed by a's
    /// text, and two nulls leave the message unchanged.
    /// </summary>
    private static string FormatRangeMessage(string message, MemoryRange r1 = null, MemoryRange r2 = null) {
      return string.Format("{0}{1}{2}{3}{4}", message, r1 == null ? "" : " r1: ", 
                                                       r1 == null ? "" : r1.ToString(), 
                                                       r2 == null ? "" : " r2: ",
                                                       r2 == null ? "" : r2.ToString());
    }
  }
}
