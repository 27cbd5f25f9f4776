using System;
using System.Diagnostics;
using log4net.Appender;
using log4net.Core;

namespace Velvarel.Core.Log
{
    /// <summary>
    /// A <see cref="log4net.Appender.TraceAppender"/> with support for AppDomain unloaded exceptions.
    /// </summary>
    public class TraceAppender : log4net.Appender.TraceAppender
    {
        /// <summary>
        /// This method is called by the <see cref="M:DoAppend(LoggingEvent)"/> method.
        /// Writes a single log statement to the <c>SystemDiagnostics.Trace</c> system containing the log,
        /// ignoring failures caused by an unloaded AppDomain.
        /// </summary>
        /// <param name="loggingEvent">The event to log.</param>
        /// <remarks>
        /// <para>
        /// The format of the output will depend on the appender's layout.
        /// </para>
        /// </remarks>
        protected override void Append(LoggingEvent loggingEvent)
        {
            try
            {
                Trace.Write(RenderLoggingEvent(loggingEvent));
                if (ImmediateFlush)
                    Trace.Flush();
            }
            catch (AppDomainUnloadedException)
            {
            }
        }
    }
}
