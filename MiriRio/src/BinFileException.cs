/*
 * Raised for binary record file errors; each constructor passes false to the base and logs a stack
 * trace without file info together with the message.
 */
using System;
using System.Diagnostics;

namespace MiriRio {
  [ClassName("BinFileException")]
  public class BinFileException : BusinessException {

    public BinFileException(string message) : base(message, false) {
      LogHandler.Log("{0} - {1}", new StackTrace(false).ToString().Trim(), message);
    }

    public BinFileException(string message, Exception inner) : base(message, inner, false) {
      LogHandler.Log("{0} - {1}", new StackTrace(false).ToString().Trim(), message);
    }
  }
}
