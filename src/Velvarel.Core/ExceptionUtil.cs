using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Velvarel.Core.Rest;

namespace Velvarel.Core
{
    /// <summary>
    /// Classifies exceptions for the catch blocks that decide whether to swallow, log or rethrow them.
    /// </summary>
    public static class ExceptionUtil
    {
        /// <summary>
        /// A private runtime method. It is null where the runtime lacks it, and then
        /// PreserveStackTrace does nothing.
        /// </summary>
        private static readonly MethodInfo InternalPreserveStackTrace =
            typeof(Exception).GetMethod("InternalPreserveStackTrace", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Whether the exception leaves the process in a state where it must not be caught and carried on from.
        /// </summary>
        public static bool IsFatal(this Exception exception)
        {
            while (exception != null)
            {
                if (exception is OutOfMemoryException || exception is StackOverflowException || exception is ThreadAbortException ||
                    exception is AccessViolationException || exception is SEHException)
                {
                    return true;
                }

                // Only wrapper types, whose inner exception is the real failure, are unwrapped.
                // Any other type stops the search.
                if (!(exception is TypeInitializationException || exception is TargetInvocationException))
                    break;

                exception = exception.InnerException;
            }

            return false;
        }

        /// <summary>
        /// Whether the exception, or one it wraps, reports an operation that was canceled.
        /// </summary>
        public static bool IsCancelled(this Exception exception)
        {
            // Checks every level of inner exceptions, not just the outermost one.
            for (; exception != null; exception = exception.InnerException)
            {
                var webException = exception as WebException;
                var restfulException = exception as RestfulException;

                if (exception is OperationCanceledException ||
                    (webException != null && webException.Status == WebExceptionStatus.RequestCanceled) ||
                    (restfulException != null && restfulException.Status == RestfulStatus.Canceled))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The messages of the exception and of the exceptions it wraps, outermost first.
        /// </summary>
        public static string GetFullExceptionMessage(this Exception exception)
        {
            // An outer message A that wraps B gives "A B". A null exception gives an empty string.
            var messages = Enumerable.Empty<string>();
            for (; exception != null; exception = exception.InnerException)
                messages = messages.Concat(new[] { exception.Message });

            return string.Join(" ", messages);
        }

        /// <summary>
        /// Keeps the exception's stack trace when it is thrown again with <c>throw exception;</c>.
        /// </summary>
        public static void PreserveStackTrace(Exception exception)
        {
            if (InternalPreserveStackTrace != null)
                InternalPreserveStackTrace.Invoke(exception, null);
        }
    }
}
