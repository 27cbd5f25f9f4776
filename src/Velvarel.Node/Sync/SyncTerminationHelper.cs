/*
 * Turns the failure of an item apply job into a reason to stop sync, or None. The public method
 * walks the exception and its inner exceptions to the first REST, web or corrupt SQLite error. The
 * private overloads turn HTTP status codes into reasons. The caller owns the error counter passed
 * by ref, and 5xx responses raise it, so it carries across calls; nothing here resets it.
 */
using System;
using System.Data.SQLite;
using System.Net;
using System.Security;
using System.Threading;
using Velvarel.Core.Log;
using Velvarel.Core.Rest;
using Velvarel.Core.Synchronization;
using log4net;

namespace Velvarel.Node.Sync
{
    public class SyncTerminationHelper : ISyncTerminationHelper
    {
        public SyncTerminationReason ShouldTerminate(ItemApplyJob job, ILog log, ref int cloudControlErrorCount)
        {
            SyncTerminationReason syncTerminationReason = SyncTerminationReason.None;

            // A missing job or a job without a failure means there is nothing to act on, so sync
            // goes on.
            if (null == job || null == job.Failure)
            {
                return syncTerminationReason;
            }

            Exception ex = job.Failure;
            // Only the first RestfulException or WebException found decides the result. A
            // SQLiteException with another result code, or any other exception type, lets the walk
            // go on to the inner exception until the chain ends with None.
            for (; ex != null; ex = ex.InnerException)
            {
                var restFulEx = ex as RestfulException;
                if (null != restFulEx)
                {
                    syncTerminationReason = ShouldTerminate(restFulEx.StatusCode, restFulEx, log, ref cloudControlErrorCount);

                    // When the REST status code gives no reason, a WebException directly inside it
                    // is checked for its HTTP response status.
                    if (syncTerminationReason == SyncTerminationReason.None)
                    {
                        var webEx = restFulEx.InnerException as WebException;
                        if (null == webEx)
                        {
                            break;
                        }

                        syncTerminationReason = ShouldTerminate(webEx, log, ref cloudControlErrorCount);
                    }
                    break;
                }

                var wex = ex as WebException;
                if (null != wex)
                {
                    syncTerminationReason = ShouldTerminate(wex, log, ref cloudControlErrorCount);
                    break;
                }

                // A corrupt database stops sync as CloudIndexCorrupted without touching the error
                // counter.
                var sqLiteException = ex as SQLiteException;
                if (null != sqLiteException && SQLiteErrorCode.Corrupt == sqLiteException.ResultCode)
                {
                    syncTerminationReason = SyncTerminationReason.CloudIndexCorrupted;
                    break;
                }
            }

            return syncTerminationReason;
        }

        private static SyncTerminationReason ShouldTerminate(WebException wex, ILog log, ref int cloudControlErrorCount)
        {
            // Without an HTTP response, as when no reply arrived at all, the web failure gives
            // None.
            var httpResponse = wex.Response as HttpWebResponse;
            if (null != httpResponse)
            {
                return ShouldTerminate(httpResponse.StatusCode, wex, log, ref cloudControlErrorCount);
            }

            return SyncTerminationReason.None;
        }

        private static SyncTerminationReason ShouldTerminate(HttpStatusCode statusCode, Exception exception, ILog log, ref int cloudControlErrorCount)
        {
            // A 401 stops sync at once and leaves the counter unchanged.
            if (HttpStatusCode.Unauthorized == statusCode)
            {
                ExceptionLogger.ErrorWithException(log, exception, "Cancelling due to 401 unauthorized response from cloud control...");
                return SyncTerminationReason.CloudOperationRejected;
            }

            // A 403 stops sync only when the exception message holds that quota text; any other
            // 403 falls through to None.
            if (HttpStatusCode.Forbidden == statusCode && exception.Message.Contains("Insufficient quota"))
            {
                ExceptionLogger.ErrorWithException(log, exception, "Cancelling due to insufficient quota response from cloud control...");
                return SyncTerminationReason.InsufficientCloudSpace;
            }

            // A 503 stops sync at once, yet still adds to the error count for later calls.
            if (HttpStatusCode.ServiceUnavailable == statusCode)
            {
                Interlocked.Increment(ref cloudControlErrorCount);
                ExceptionLogger.ErrorWithException(log, exception, "Cancelling due to 503 response from cloud control...");
                return SyncTerminationReason.CloudControlUnavailable;
            }

            // Other codes of 500 and up stop sync only from the second counted error. With the
            // counter at 0, a 500 makes it 1 and gives None; a later 502 makes it 2 and stops
            // sync.
            if ((int)statusCode >= 500)
            {
                Interlocked.Increment(ref cloudControlErrorCount);
                if (cloudControlErrorCount >= 2)
                {
                    ExceptionLogger.ErrorWithException(log, exception, "Cancelling due to 5xx response from cloud control...");
                    return SyncTerminationReason.CloudControlUnavailable;
                }
            }

            return SyncTerminationReason.None;
        }
    }
}
