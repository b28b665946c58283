/*
 * Defines the exception types used across the program; each one writes its message and the current
 * call stack to LogHandler when it is constructed. BusinessException logs only when its log flag
 * is true. The derived types pass false to it and then log in their own constructor, so no
 * exception is logged twice. Inside this namespace, the name ArgumentException refers to the class
 * here rather than System.ArgumentException.
 */
using System;
using System.Diagnostics;

namespace MiriRio
{
    [ClassName("BusinessException")]
    public class BusinessException : ApplicationException
    {
        /// <summary>
        /// StackTrace(false) captures frames without file and line details. The trace is taken
        /// where the exception is built, not where it is caught, and it begins with this
        /// constructor's own frame.
        /// </summary>
        public BusinessException(string message, bool log = true) : base(message)
        {
            if (log)
                LogHandler.Log("{0} - {1}", new StackTrace(false).ToString().Trim(), message);
        }

        public BusinessException(string message, Exception inner, bool log = true) : base(message, inner)
        {
            if (log)
                LogHandler.Log("{0} - {1}", new StackTrace(false).ToString().Trim(), message);
        }
    }

    [ClassName("ArgumentException")]
    public class ArgumentException : BusinessException
    {
        /// <summary>
        /// Always logs: unlike FileException, it has no flag to suppress logging.
        /// </summary>
        public ArgumentException(string message) : base(message, false)
        {
            LogHandler.Log("{0} - {1}", new StackTrace(false).ToString().Trim(), message);
        }

        public ArgumentException(string message, Exception inner) : base(message, inner, false)
        {
            LogHandler.Log("{0} - {1}", new StackTrace(false).ToString().Trim(), message);
        }
    }

    [ClassName("FileException")]
    public class FileException : BusinessException
    {
        public FileException(string message, bool log = true) : base(message, false)
        {
            if (log)
                LogHandler.Log("{0} - {1}", new StackTrace(false).ToString().Trim(), message);
        }

        public FileException(string message, Exception inner, bool log = true) : base(message, inner, false)
        {
            if (log)
                LogHandler.Log("{0} - {1}", new StackTrace(false).ToString().Trim(), message);
        }
    }

    [ClassName("ImplementationException")]
    public class ImplementationException : BusinessException
    {
        public ImplementationException(string message) : base(message, false)
        {
            LogHandler.Log("{0} - {1}", new StackTrace(false).ToString().Trim(), message);
        }

        public ImplementationException(string message, Exception inner) : base(message, inner, false)
        {
            LogHandler.Log("{0} - {1}", new StackTrace(false).ToString().Trim(), message);
        }
    }
}
