using System.Collections.Generic;
using System.Diagnostics;

using log4net;

namespace Velvarel.Core.Log
{
    /// <summary>
    /// For tracing to be seen in the client logs both the client and application must reside in the same AppDomain
    /// </summary>
    public class Log4netTraceListener : TraceListener
    {
        /// <summary>
        /// Stores the dynamically created loggers that are auto created for the different uses of the service
        /// </summary>
        private static Dictionary<string, ILog> loggers = new Dictionary<string, ILog>();

        /// <summary>
        /// Writes an event
        /// </summary>
        /// <param name="eventCache">The event cache.</param>
        /// <param name="source">The source of the event.</param>
        /// <param name="eventType">The type of event that occurred.</param>
        /// <param name="id">The numeric identifier for the event.</param>
        /// <param name="format">Format of the message.</param>
        /// <param name="args">Arguments for the message.</param>
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            // A null args passes format through verbatim; any array, even an empty one, goes
            // through string.Format, which throws FormatException on stray braces.
            TraceEvent(eventCache, source, eventType, id, args == null ? format : string.Format(format, args));
        }

        /// <summary>
        /// Writes an event
        /// </summary>
        /// <param name="eventCache">The event cache.</param>
        /// <param name="source">The source of the event.</param>
        /// <param name="eventType">The type of event that occurred.</param>
        /// <param name="id">The numeric identifier for the event.</param>
        /// <param name="message">The message.</param>
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            ILog logger = null;

            // The logger cache is static and shared by every listener instance and thread, so
            // lookup and insert hold its lock; the logger is used outside it.
            lock (loggers)
            {
                // A null source makes TryGetValue throw ArgumentNullException. Each distinct
                // source gets its own log4net logger of that name.
                if (!loggers.TryGetValue(source, out logger))
                {
                    logger = LogManager.GetLogger(source);
                    loggers.Add(source, logger);
                }
            }

            // Critical maps to Fatal and Verbose to Debug; Start, Stop, Suspend, Resume and
            // Transfer events are dropped.
            switch (eventType)
            {
                case TraceEventType.Critical:
                    // The level check skips the log4net call when that level is off.
                    if (logger.IsFatalEnabled)
                    {
                        logger.Fatal(message);
                    }

                    break;
                case TraceEventType.Error:
                    if (logger.IsErrorEnabled)
                    {
                        logger.Error(message);
                    }

                    break;
                case TraceEventType.Information:
                    if (logger.IsInfoEnabled)
                    {
                        logger.Info(message);
                    }

                    break;
                case TraceEventType.Verbose:
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug(message);
                    }

                    break;
                case TraceEventType.Warning:
                    if (logger.IsWarnEnabled)
                    {
                        logger.Warn(message);
                    }

                    break;
            }
        }

        /// <summary>
        /// Ignores the message; only trace events are logged
        /// </summary>
        /// <param name="message">message to ignore</param>
        public override void Write(string message)
        {
        }

        /// <summary>
        /// Ignores the message; only trace events are logged
        /// </summary>
        /// <param name="message">message to ignore</param>
        /// <seealso cref="Write(string)"/>
        public override void WriteLine(string message)
        {
        }
    }
}
