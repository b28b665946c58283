/*
 * Exception type for executable errors; like the other exceptions here it passes false to the base
 * and logs the message with the current stack trace.
 */
using System;
using System.Diagnostics;

namespace MiriRio {
  [ClassName("ExecutableException")]
  public class ExecutableException : BusinessException {

    public ExecutableException(string message) : base(message, false) {
      LogHandler.Log("{0} - {1}", new StackTrace(false).ToString().Trim(), message);
    }

    public ExecutableException(string message, Exception inner) : base(message, inner, false) {
      LogHandler.Log("{0} - {1}", new StackTrace(false).ToString().Trim(), message);
    }
  }
}
