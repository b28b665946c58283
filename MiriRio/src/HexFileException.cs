/*
 * Raised for text record file errors; each constructor passes false to the base and logs the
 * message with a stack trace that has no file info.
 */
using System;
using System.Diagnostics;

namespace MiriRio {
  [ClassName("HexFileException")]
  public class HexFileException : BusinessException {

    public HexFileException(string message) : base(message, false) {
      LogHandler.Log("{0} - {1}", new StackTrace(false).ToString().Trim(), message);
    }

    public HexFileException(string message, Exception inner) : base(message, inner, false) {
      LogHandler.Log("{0} - {1}", new StackTrace(false).ToString().Trim(), message);
    }
  }
}
