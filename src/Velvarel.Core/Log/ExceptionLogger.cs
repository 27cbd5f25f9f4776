using System;

using log4net;

using Velvarel.Core;

namespace Velvarel.Core.Log
{
    /// <summary>
    /// Extension methods to log the client exception message as well as exception
    /// </summary>
    public static class ExceptionLogger
    {
        /// <summary>
        /// Gets and sets the callback to determine if examination is needed for exception arguments
        /// </summary>
        internal static Action<ILog, Exception, string, object[]> ExamineLogWithExceptionArguments { get; set; }

        /// <summary>
        /// Logs the error message with exception.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="exception">The exception.</param>
        /// <param name="format">The format.</param>
        /// <param name="args">The arguments.</param>
        public static void ErrorWithExceptionMessage(this ILog logger, Exception exception, string format, params object[] args)
        {
            // The level is checked first, so formatting and building the exception text are
            // skipped entirely when Error is disabled.
            if (logger.IsErrorEnabled)
            {
                // Passing true appends only the exception message chain. The non-message variants
                // pass false to log the whole exception.
                LogWithExceptionHelper(logger, logger.Error, exception, true, format, args);
            }
        }

        /// <summary>
        /// Logs the error message with exception.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="exception">The exception.</param>
        /// <param name="format">The format.</param>
        /// <param name="args">The arguments.</param>
        public static void ErrorWithException(this ILog logger, Exception exception, string format, params object[] args)
        {
            if (logger.IsErrorEnabled)
            {
                LogWithExceptionHelper(logger, logger.Error, exception, false, format, args);
            }
        }

        /// <summary>
        /// Logs the warning message with exception.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="exception">The exception.</param>
        /// <param name="format">The format.</param>
        /// <param name="args">The arguments.</param>
        public static void WarnWithExceptionMessage(this ILog logger, Exception exception, string format, params object[] args)
        {
            if (logger.IsWarnEnabled)
            {
                LogWithExceptionHelper(logger, logger.Warn, exception, true, format, args);
            }
        }

        /// <summary>
        /// Logs the warning message with exception.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="exception">The exception.</param>
        /// <param name="format">The format.</param>
        /// <param name="args">The arguments.</param>
        public static void WarnWithException(this ILog logger, Exception exception, string format, params object[] args)
        {
            if (logger.IsWarnEnabled)
            {
                LogWithExceptionHelper(logger, logger.Warn, exception, false, format, args);
            }
        }

        /// <summary>
        /// Logs the information message with exception.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="exception">The exception.</param>
        /// <param name="format">The format.</param>
        /// <param name="args">The arguments.</param>
        public static void InfoWithExceptionMessage(this ILog logger, Exception exception, string format, params object[] args)
        {
            if (logger.IsInfoEnabled)
            {
                LogWithExceptionHelper(logger, logger.Info, exception, true, format, args);
            }
        }

        /// <summary>
        /// Logs the information message with exception.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="exception">The exception.</param>
        /// <param name="format">The format.</param>
        /// <param name="args">The arguments.</param>
        public static void InfoWithException(this ILog logger, Exception exception, string format, params object[] args)
        {
            if (logger.IsInfoEnabled)
            {
                LogWithExceptionHelper(logger, logger.Info, exception, false, format, args);
            }
        }

        /// <summary>
        /// Logs the debug message with exception.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="exception">The exception.</param>
        /// <param name="format">The format.</param>
        /// <param name="args">The arguments.</param>
        public static void DebugWithExceptionMessage(this ILog logger, Exception exception, string format, params object[] args)
        {
            if (logger.IsDebugEnabled)
            {
                LogWithExceptionHelper(logger, logger.Debug, exception, true, format, args);
            }
        }

        /// <summary>
        /// Logs the debug message with exception.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="exception">The exception.</param>
        /// <param name="format">The format.</param>
        /// <param name="args">The arguments.</param>
        public static void DebugWithException(this ILog logger, Exception exception, string format, params object[] args)
        {
            if (logger.IsDebugEnabled)
            {
                LogWithExceptionHelper(logger, logger.Debug, exception, false, format, args);
            }
        }

        /// <summary>
        /// Logs with exception helper.
        /// </summary>
        /// <param name="log">The log.</param>
        /// <param name="logger">The logger.</param>
        /// <param name="exception">The exception.</param>
        /// <param name="messageOnly">if set to <c>true</c> [message only].</param>
        /// <param name="format">The format.</param>
        /// <param name="args">The arguments.</param>
        internal static void LogWithExceptionHelper(ILog log, Action<string> logger, Exception exception, bool messageOnly, string format, params object[] args)
        {
            // With no exception, only the formatted text is logged. The hook still runs, with a
            // null exception.
            if (exception == null)
            {
                if (ExamineLogWithExceptionArguments != null)
                {
                    // The hook receives the raw format and arguments before any formatting takes
                    // place.
                    ExamineLogWithExceptionArguments(log, exception, format, args);
                }

                // string.Format throws FormatException when a placeholder index exceeds the number
                // of arguments supplied.
                logger(string.Format(format, args));

                return;
            }

            // Exceptions that IsCancelled reports as cancellations are dropped unless Debug is
            // enabled. When they are dropped, the hook is not called either. At Debug they are
            // logged at the level the caller asked for.
            if (log.IsDebugEnabled || !exception.IsCancelled())
            {
                if (ExamineLogWithExceptionArguments != null)
                {
                    ExamineLogWithExceptionArguments(log, exception, format, args);
                }

                if (messageOnly)
                {
                    // For example, format "Send failed for {0}" with argument "node1" logs "Send
                    // failed for node1. " followed by the full message text.
                    logger(string.Format(format, args) + ". " + exception.GetFullExceptionMessage());
                }
                else
                {
                    // Exception.ToString includes the type, message, stack trace and inner
                    // exceptions, so this form is much longer than the message-only one.
                    logger(string.Format(format, args) + Environment.NewLine + exception);
                }
            }
        }
    }
}
