/*
 * Serves fragment transfers over HTTP for a storage node: GET streams a stored fragment back to
 * the caller, and POST receives a fragment body, checks its SHA-1 against the fragment id and then
 * hands the file to the store's arrivals area. BeginProcessRequest parses the resource and the
 * velvarel-reason header, then runs an iterator method through Async.BeginExecute. Each yield in
 * that method hands over an IAsyncResult, and the iterator resumes through outer.Callback and
 * DequeueAsyncResult. Both paths report to one shared Statistics object: a begin event at the
 * start, an outcome event, and an end event in a finally block. UpdateStorageAvailable refreshes
 * the cached capacity figures from the store.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using log4net;
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using Velvarel.Core.Asynchronous;
using Velvarel.Core.FS;
using Velvarel.Core.Http;
using Velvarel.Core.IO;
using Velvarel.Core.Rest;
using Velvarel.Node.Storage;

namespace Velvarel.Storage.Node.Contribution
{
    /// <summary>
    /// Contribution Node Protocol implementation
    /// </summary>
    public partial class FragmentService : IRestfulAsyncService
    {
        /// <summary>
        /// Shared logger for all instances; most request messages are prefixed with HostId in
        /// brackets.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(FragmentService));

        /// <summary>
        /// Backing store used for reads, presence checks, capacity checks and arrivals; it is
        /// assigned once, in the constructor.
        /// </summary>
        private FragmentFileStore store;
        /// <summary>
        /// Counters for GET and PUT traffic. The same instance is updated by every concurrent
        /// request, which is why RequestCounter changes its fields only through Interlocked.
        /// </summary>
        private Statistics stats = new Statistics();

        /// <summary>
        /// When initializeStorageAvailable is true, the capacity figures are filled in at once.
        /// Otherwise StorageBytesAvailable and StorageBytesTotal stay 0 until
        /// UpdateStorageAvailable runs.
        /// </summary>
        internal FragmentService(FragmentFileStore store, bool initializeStorageAvailable = false)
        {
            this.store = store;
            if (initializeStorageAvailable)
            {
                UpdateStorageAvailable();
            }
        }

        /// <summary>
        /// Returns the live Statistics instance rather than a snapshot, so its counts keep changing
        /// while requests run.
        /// </summary>
        public Statistics CurrentStatistics
        {
            get
            {
                return stats;
            }
        }

        /// <summary>
        /// Bytes the store reports as usable by this node. UpdateStorageAvailable sets it, and in
        /// the code shown it appears only in the out-of-space log message.
        /// </summary>
        internal long StorageBytesAvailable
        {
            get;
            set;
        }

        internal long StorageBytesTotal
        {
            get;
            set;
        }

        /// <summary>
        /// Tag shown in log messages; in the code shown it does not affect request handling.
        /// </summary>
        internal string HostId
        {
            get;
            set;
        }

        /// <summary>
        /// Synchronous form: it starts the same asynchronous pipeline with no callback and
        /// completes it through EndProcessRequest.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            EndProcessRequest(BeginProcessRequest(context, null, null));
        }

        /// <summary>
        /// The method check runs synchronously, so an unsupported method throws here before any
        /// asynchronous work starts. GET downloads a fragment from this node; POST uploads one into
        /// it.
        /// </summary>
        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback callback, object state)
        {
            log.DebugFormat("[{0}] Received request {1} {2} from '{3}'.", HostId, context.Request.Method, context.Request.Resource, context.Request.RemoteEndPoint);

            FragmentId fragmentId;
            TransferReason transferReason;

            // In this file the transfer reason only selects which statistics category is counted;
            // the fragment id comes from the request resource.
            ParseFragmentRequest(context.Request.Resource, context.Request.Headers["velvarel-reason"], out fragmentId, out transferReason);

            if (context.Request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase))
            {
                // Async.BeginExecute drives the iterator. Each yielded IAsyncResult suspends it,
                // and completion of that operation resumes it through outer.Callback.
                return Async.BeginExecute(get => DoGetFragmentAsync(get, context, transferReason, fragmentId), callback, state);
            }
            else if (context.Request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                return Async.BeginExecute(post => DoPutFragmentAsync(post, context, transferReason, fragmentId), callback, state);
            }
            else
            {
                // Any method other than GET or POST, compared case-insensitively, is answered with
                // 501 Not Implemented.
                throw new HttpException(HttpStatusCode.NotImplemented, "Invalid request for fragment.");
            }
        }

        public void EndProcessRequest(IAsyncResult result)
        {
            Async.EndExecute(result);
        }

        /// <summary>
        /// Asks the store for volume figures and caches them in the properties. Any non-fatal
        /// failure is logged and swallowed, which leaves the previous values in place.
        /// </summary>
        internal void UpdateStorageAvailable()
        {
            // estimate available space
            try
            {
                long storageBytesFree, storageBytesTotal, storageBytesAvailableForMe;
                store.GetTotalStorageSpace(out storageBytesAvailableForMe, out storageBytesTotal, out storageBytesFree);

                var msg = string.Format("Volume size = {0}, free space = {1}, free space for me {2}", Util.GetSizeString(storageBytesTotal), Util.GetSizeString(storageBytesFree), Util.GetSizeString(storageBytesAvailableForMe));
                // While StorageBytesTotal is still 0, as on the first update, the figures are
                // logged at Info; later refreshes log at Debug.
                if (StorageBytesTotal == 0)
                {
                    log.InfoFormat(msg);
                }
                else
                {
                    log.DebugFormat(msg);
                }

                // Both properties are assigned only after the store call and the formatting have
                // succeeded, so a failure leaves the old pair unchanged.
                StorageBytesAvailable = storageBytesAvailableForMe;
                StorageBytesTotal = storageBytesTotal;
            }
            catch (Exception ex)
            {
                if (ex.IsFatal())
                {
                    throw;
                }

                log.ErrorFormat("Failed to compute free space: {0}", ex);
            }
        }

        /// <summary>
        /// Parses rawBlockId as an unsigned 64-bit decimal. It writes fragmentId.BlockId only when
        /// parsing succeeds and the value is non-zero. For example, "42" sets 42 and returns true,
        /// while "0", "-1" or "abc" return false and leave the id as it was.
        /// </summary>
        private static bool TrySetBlockId(FragmentId fragmentId, string rawBlockId)
        {
            ulong blockId;
            var success = ulong.TryParse(rawBlockId, out blockId) && blockId != 0;
            if (success)
            {
                fragmentId.BlockId = blockId;
            }

            return success;
        }

        /// <summary>
        /// GET path: open the fragment, wait for a disk throttle token, set 200 and the content
        /// length, then copy through the upload throttle. Counter events are Begin, then NotFound
        /// or Succeeded, and End in the finally block with the bytes written, which stay 0 if the
        /// request fails before the copy.
        /// </summary>
        private IEnumerator<IAsyncResult> DoGetFragmentAsync(Async outer, HttpContext context, TransferReason reason, FragmentId fragmentId)
        {
            log.DebugFormat("[{0}] Getting fragment {1}", HostId, fragmentId);
            var counter = stats.Get;
            counter.OnRequestBegin(reason);
            var startedUtc = DateTime.UtcNow;
            Stream localFragmentStream = null;
            long localBytesWritten = 0;

            try
            {
                localFragmentStream = store.ReadFragment(fragmentId);
                // A null stream from the store means there is no such fragment. The 404 exception
                // still passes through the finally block, so the request end is recorded.
                if (localFragmentStream == null)
                {
                    log.DebugFormat("fragment {0} does not exist, returning 404.", fragmentId);
                    counter.OnRequestNotFound(reason);
                    throw new HttpException(HttpStatusCode.NotFound, "Fragment not found");
                }

                // The disk throttle is optional; when one is set, one unit is consumed before the
                // fragment is copied.
                var throttle = ContributionHost.DiskThrottle;
                if (throttle != null)
                {
                    yield return throttle.BeginConsume(1, outer.Callback, null);
                    throttle.EndConsume(outer.DequeueAsyncResult());
                }

                // Status and length are set before any byte reaches the response stream. The
                // length is taken from the stored stream, so the client is told the exact fragment
                // size.
                context.Response.StatusCode = (int)HttpStatusCode.OK;
                context.Response.StatusDescription = "OK";
                context.Response.ContentLength = localFragmentStream.Length;

                // Wraps the response stream in the upload throttle; the wrapper is disposed only
                // after the copy result has been collected.
                using (var localOutputStream = ThrottledStream.FromThrottle(context.Response.OutputStream, ContributionHost.UploadThrottle, true))
                {
                    yield return Async<long>.BeginExecute(x => localFragmentStream.CopyToAsync(x, localOutputStream), outer, null);
                    // The byte count returned by the copy goes into the End event and so into the
                    // BytesTransferred totals.
                    localBytesWritten = Async<long>.EndExecute(outer.DequeueAsyncResult());
                }

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GET request for fragment {0} succeeded.", fragmentId);
                }

                counter.OnRequestSucceeded(reason);
            }
            finally
            {
                // This also runs when the iterator is disposed while suspended at a yield, so the
                // store stream is closed on every exit after it was opened.
                if (localFragmentStream != null)
                {
                    localFragmentStream.Close();
                    localFragmentStream = null;
                }

                // Elapsed time spans the whole request, including throttle waits and the copy.
                counter.OnRequestEnd(reason, DateTime.UtcNow - startedUtc, localBytesWritten);
            }
        }

        /// <summary>
        /// POST path: check capacity, wait on the disk throttle, reject duplicates, then stream the
        /// body into a temporary arrivals file while hashing it with SHA-1. After that it compares
        /// the hash with fragmentId.Hash and hands the file over. The responses are 500 when out of
        /// space, 409 for a duplicate, 400 for a hash mismatch and 204 on success.
        /// </summary>
        private IEnumerator<IAsyncResult> DoPutFragmentAsync(Async outer, HttpContext context, TransferReason reason, FragmentId fragmentId)
        {
            log.DebugFormat("[{0}] Putting fragment {1}.", HostId, fragmentId);
            var counter = stats.Put;
            counter.OnRequestBegin(reason);
            var startedUtc = DateTime.UtcNow;
            // Holds the temporary file path while this method is responsible for it. It is set to
            // null once the file is handed over, so that the finally block does not delete it.
            string localNewFragmentTemporaryFilename = null;
            byte[] localHashBytes = null;
            long localBytesWritten = 0;

            try
            {
                // check for capacity
                if (!store.CanAcceptPuts(fragmentId.Hash.ToString()))
                {
                    var msg = string.Format("insufficient space ({0} bytes available, {1} bytes total) to accept PUT, rejecting...", StorageBytesAvailable.ToString(), StorageBytesTotal.ToString());
                    log.Debug(msg);
                    counter.OnRequestOutOfSpace(reason);
                    throw new HttpException(HttpStatusCode.InternalServerError, "The node does not have sufficient capacity.");
                }

                var throttle = ContributionHost.DiskThrottle;
                if (throttle != null)
                {
                    yield return throttle.BeginConsume(1, outer.Callback, null);
                    throttle.EndConsume(outer.DequeueAsyncResult());
                }

                // do we have it?
                if (store.IsFragmentPresent(fragmentId))
                {
                    log.DebugFormat("[{0}] Fragment {1} already exists, ignoring.", HostId, fragmentId);
                    counter.OnRequestIgnored(reason);
                    throw new HttpException(HttpStatusCode.Conflict, "The fragment already exists.");
                }

                // prepare to read
                using (var sha1 = CryptoUtil.CreateSHA1ForLargeBuffers())
                {
                    using (var localNewFragmentStream = context.Request.InputStream)
                    {
                        using (var localThrottledStream = ThrottledStream.FromThrottle(localNewFragmentStream, ContributionHost.DownloadThrottle, true))
                        {
                            // save the shard to a temporary location
                            using (var output = store.ArrivalsFileStore.ReceiveNewFragment(fragmentId, out localNewFragmentTemporaryFilename))
                            {
                                // write and track the hash...
                                using (var localHashStream = new HashStream(output, sha1, CryptoStreamMode.Write, 4096))
                                {
                                    yield return Async<long>.BeginExecute(x => localThrottledStream.BufferedCopyToAsync(x, localHashStream), outer, null);
                                    localBytesWritten = Async<long>.EndExecute(outer.DequeueAsyncResult());
                                }
                            }
                        }
                    }

                    // Read after the hashing stream has been disposed, which is when the hash
                    // computation is complete.
                    localHashBytes = sha1.Hash;
                }

                // check the computed hash against the request
                if (new HashId(localHashBytes) != fragmentId.Hash)
                {
                    counter.OnRequestInvalidHash(reason);
                    throw new HttpException(HttpStatusCode.BadRequest, "Fragment contents do not match its id.");
                }

                // Ownership of the temporary file passes to the arrivals store. Clearing the local
                // right after this stops the finally block from deleting the accepted file.
                store.ArrivalsFileStore.NewFragmentArrived(fragmentId, localNewFragmentTemporaryFilename);
                localNewFragmentTemporaryFilename = null;

                counter.OnRequestSucceeded(reason);

                // Success is 204 No Content, and the output stream is closed with no body.
                context.Response.StatusCode = (int)HttpStatusCode.NoContent;

                context.Response.OutputStream.Close();
            }
            finally
            {
                // A non-null path here means the request ended after the temporary file was
                // created but before it was handed over, so that data is removed.
                if (localNewFragmentTemporaryFilename != null)
                {
                    FileSystemUtil.SafeDeleteFile(localNewFragmentTemporaryFilename);
                }

                counter.OnRequestEnd(reason, DateTime.UtcNow - startedUtc, localBytesWritten);
            }
        }

        /// <summary>
        /// Counters for one request category, updated through Interlocked so that concurrent
        /// requests can share them.
        /// </summary>
        public class RequestCounter
        {
            /// <summary>
            /// True for GET counters; Print then shows not-found instead of already-exists,
            /// invalid-hash and out-of-space.
            /// </summary>
            private readonly bool getRequestStats;

            private int attempts;
            private int inprogress;
            private int success;
            private int ignored;
            private int notFound;
            private int outOfSpace;
            private int invalidHash;
            /// <summary>
            /// A long, so that byte totals can grow past the int range.
            /// </summary>
            private long bytesTransferred;

            public RequestCounter(bool getRequestStats)
            {
                this.getRequestStats = getRequestStats;
            }

            public int Attempted
            {
                get { return attempts; }
            }

            public int InProgress
            {
                get { return inprogress; }
            }

            public int Successful
            {
                get { return success; }
            }

            public int Ignored
            {
                get { return ignored; }
            }

            public int NotFound
            {
                get { return notFound; }
            }

            public int OutOfSpace
            {
                get { return outOfSpace; }
            }

            public int InvalidHash
            {
                get { return invalidHash; }
            }

            public long BytesTransferred
            {
                get { return bytesTransferred; }
            }

            /// <summary>
            /// Attempts and in-progress rise together and OnRequestEnd lowers in-progress, so
            /// InProgress equals requests begun minus requests ended.
            /// </summary>
            public void OnRequestBegin()
            {
                Interlocked.Increment(ref attempts);
                Interlocked.Increment(ref inprogress);
            }

            public void OnRequestIgnored()
            {
                Interlocked.Increment(ref ignored);
            }

            public void OnRequestNotFound()
            {
                Interlocked.Increment(ref notFound);
            }

            public void OnRequestOutOfSpace()
            {
                Interlocked.Increment(ref outOfSpace);
            }

            public void OnRequestInvalidHash()
            {
                Interlocked.Increment(ref invalidHash);
            }

            public void OnRequestSucceeded()
            {
                Interlocked.Increment(ref success);
            }

            /// <summary>
            /// Lowers the in-progress count and adds this request's bytes to the running total.
            /// </summary>
            public void OnRequestEnd(TimeSpan elapsed, long bytesCopied)
            {
                Interlocked.Decrement(ref inprogress);
                Interlocked.Add(ref bytesTransferred, bytesCopied);
            }

            /// <summary>
            /// Numbers use the "#,##0" pattern with the current culture's group separator, so
            /// 1234567 prints as "1,234,567" in an English culture.
            /// </summary>
            public void Print(StringBuilder writer)
            {
                if (getRequestStats)
                {
                    writer.AppendFormat(
                        "received: {0}; in progress {1}; successful: {2}; not found {3}; bytes transferred: {4}.",
                        Attempted.ToString("#,##0"),
                        InProgress.ToString("#,##0"),
                        Successful.ToString("#,##0"),
                        NotFound.ToString("#,##0"),
                        BytesTransferred.ToString("#,##0"));
                    return;
                }

                writer.AppendFormat(
                    "received: {0}; in progress {1}; successful: {2}; already exists: {3}; invalid hash {4}; out of space {5}; bytes transferred: {6}.",
                    Attempted.ToString("#,##0"),
                    InProgress.ToString("#,##0"),
                    Successful.ToString("#,##0"),
                    Ignored.ToString("#,##0"),
                    InvalidHash.ToString("#,##0"),
                    OutOfSpace.ToString("#,##0"),
                    BytesTransferred.ToString("#,##0"));
            }
        }      

        /// <summary>
        /// Records each event in the total counter and, when the reason maps to a category, in that
        /// category's counter as well. Reasons with no category are counted only in the total.
        /// </summary>
        public class RequestCounterCategorized
        {
            private readonly RequestCounter total;
            private readonly RequestCounter availability;
            private readonly RequestCounter blockRecovery;
            private readonly RequestCounter fileRecovery;
            private readonly RequestCounter move;
            private readonly RequestCounter seedPlacement;
            private readonly RequestCounter sync;
            private readonly bool getRequestStats = false;

            /// <summary>
            /// A single tracker across all reasons; Print reports the minimum, maximum and average
            /// seconds over every ended request.
            /// </summary>
            private readonly TimeTracker timings = new TimeTracker();

            public RequestCounterCategorized(bool getRequestStats)
            {
                this.getRequestStats = getRequestStats;
                total = new RequestCounter(getRequestStats);
                availability = new RequestCounter(getRequestStats);
                blockRecovery = new RequestCounter(getRequestStats); ;
                fileRecovery = new RequestCounter(getRequestStats);
                move = new RequestCounter(getRequestStats);
                seedPlacement = new RequestCounter(getRequestStats);
                sync = new RequestCounter(getRequestStats);
            }

            public RequestCounter Total
            {
                get { return total; }
            }

            /// <summary>
            /// All On* methods follow this pattern: the total counter is always updated, and the
            /// category counter only when GetCounter returns one.
            /// </summary>
            public void OnRequestBegin(TransferReason reason)
            {
                total.OnRequestBegin();
                var counter = GetCounter(reason);
                if (counter != null)
                {
                    counter.OnRequestBegin();
                }
            }

            public void OnRequestIgnored(TransferReason reason)
            {
                total.OnRequestIgnored();
                var counter = GetCounter(reason);
                if (counter != null)
                {
                    counter.OnRequestIgnored();
                }
            }

            public void OnRequestNotFound(TransferReason reason)
            {
                total.OnRequestNotFound();
                var counter = GetCounter(reason);
                if (counter != null)
                {
                    counter.OnRequestNotFound();
                }
            }

            public void OnRequestOutOfSpace(TransferReason reason)
            {
                total.OnRequestOutOfSpace();
                var counter = GetCounter(reason);
                if (counter != null)
                {
                    counter.OnRequestOutOfSpace();
                }
            }

            public void OnRequestInvalidHash(TransferReason reason)
            {
                total.OnRequestInvalidHash();
                var counter = GetCounter(reason);
                if (counter != null)
                {
                    counter.OnRequestInvalidHash();
                }
            }

            public void OnRequestSucceeded(TransferReason reason)
            {
                total.OnRequestSucceeded();
                var counter = GetCounter(reason);
                if (counter != null)
                {
                    counter.OnRequestSucceeded();
                }
            }

            /// <summary>
            /// Every request end adds one timing trial, whatever its outcome.
            /// </summary>
            public void OnRequestEnd(TransferReason reason, TimeSpan elapsed, long bytesCopied)
            {
                timings.AddTrial(elapsed);
                total.OnRequestEnd(elapsed, bytesCopied);
                var counter = GetCounter(reason);
                if (counter != null)
                {
                    counter.OnRequestEnd(elapsed, bytesCopied);
                }
            }

            /// <summary>
            /// Writes a total line, a timing line, then one line per category. The fileRecovery,
            /// move and seedPlacement lines appear only when getRequestStats is false, which is the
            /// PUT set.
            /// </summary>
            public void Print(StringBuilder writer)
            {
                writer.AppendFormat("total requests ");
                total.Print(writer);
                writer.AppendLine();

                // F3 gives three decimals; for example, 1.5 seconds prints as "1.500".
                writer.AppendFormat("seconds per request, min: {0}; max: {1}; avg: {2}.",
                    timings.Minimum.TotalSeconds.ToString("F3"), timings.Maximum.TotalSeconds.ToString("F3"), timings.Average.TotalSeconds.ToString("F3"));
                writer.AppendLine();

                writer.AppendFormat(" availability ");
                availability.Print(writer);
                writer.AppendLine();

                writer.AppendFormat(" blockRecovery ");
                blockRecovery.Print(writer);
                writer.AppendLine();

                if (!getRequestStats)
                {
                    writer.AppendFormat(" fileRecovery ");
                    fileRecovery.Print(writer);
                    writer.AppendLine();

                    writer.AppendFormat(" move ");
                    move.Print(writer);
                    writer.AppendLine();

                    writer.AppendFormat(" seedPlacement ");
                    seedPlacement.Print(writer);
                    writer.AppendLine();
                }

                writer.AppendFormat(" sync ");
                sync.Print(writer);
                writer.AppendLine();
            }

            [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "long", Justification = "No choice, legacy.")]
            public RequestCounter GetCounter(TransferReason reason)
            {
                switch (reason)
                {
                    case TransferReason.Availability:
                        return availability;

                    case TransferReason.BlockRecovery:
                        return blockRecovery;

                    case TransferReason.FileRecovery:
                        return fileRecovery;

                    case TransferReason.SeedPlacement:
                        return seedPlacement;

                    case TransferReason.Sync:
                        return sync;

                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Holds the two categorized sets. Put is built with false and Get with true, and this
        /// fixes which fields and categories each one prints.
        /// </summary>
        public class Statistics
        {
            public Statistics()
            {
                Put = new RequestCounterCategorized(false);
                Get = new RequestCounterCategorized(true);
            }           

            public RequestCounterCategorized Put
            {
                get;
                set;
            }

            public RequestCounterCategorized Get
            {
                get;
                set;
            }
        }
    }
}
