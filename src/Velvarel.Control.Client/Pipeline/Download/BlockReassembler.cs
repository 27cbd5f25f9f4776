using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Velvarel.Control.Client.Encoder;
using Velvarel.Core;
using Velvarel.Core.Asynchronous;
using Velvarel.Core.IO;
using Velvarel.Core.Seda;
using log4net;
using File = Velvarel.Core.FS.File;
using FileAccess = Velvarel.Core.FS.FileAccess;
using FileMode = Velvarel.Core.FS.FileMode;
using Path = Velvarel.Core.FS.Path;

namespace Velvarel.Control.Client.Pipeline.Download
{
    /// <summary>
    /// Download SEDA stage to reassemble the file block from its succeeded fragments.
    /// </summary>
    internal class BlockReassembler : CancelingStageAsyncEventHandler<BlockDownloadJob>
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(BlockReassembler));

        /// <summary>Diagnostics, "gauge" of blocks being reassembled overall.</summary>
        static int blockSuccessCount = 0;

        /// <summary>Gets and sets the count of successfully reassembled file blocks.</summary>
        public static int BlockSuccessCount
        {
            get { return blockSuccessCount; }
            set { blockSuccessCount = value; }
        }

        /// <summary>Gets and sets a set of block numbers that should fail,
        /// for testing control.</summary>
        public HashSet<uint> PoisonBlockNumbers { get; set; }

        /// <summary>Gets and sets an action that is called in case of "poison block"
        /// for testing control.</summary>
        public Action PoisonAction { get; set; }

        /// <summary>Gets the rate-limited stage.</summary>
        IRateLimitedStage RateLimitedStage { get { return (IRateLimitedStage)Stage; } }

        /// <summary>
        /// Process a batch of block reassembly requests.
        /// </summary>
        protected override IEnumerator<IAsyncResult> HandleEventsAsync(
            Async outer, IEnumerable<BlockDownloadJob> events)
        {
            // This buffer is shared by every job in the batch. That only works because each
            // reassembly is awaited before the next job starts.
            var decodeBuffer = new byte[8192];

            foreach (var blockJob in events)
            {
                // Cancellation is checked between jobs only; a reassembly already in progress runs
                // to completion.
                if (IsCanceled) // stop processing incremental events after cancel
                {
                    yield break;
                }
                IDeferredEvent next = null;
                // Read the property once so the null check and Contains use the same set even if
                // it is replaced meanwhile.
                var poisonBlockNumbers = PoisonBlockNumbers;
                if (poisonBlockNumbers != null && poisonBlockNumbers.Contains(blockJob.BlockNumber))
                {
                    if (PoisonAction != null)
                    {
                        PoisonAction();
                    }
                    next = blockJob.ReassemblyFailed(new ApplicationException("simulated reassembly failure"));
                }
                else if (blockJob.CurrentState != BlockDownloadJob.State.Reassembling)
                {
                    log.WarnFormat("block [{0}] in state {1}, not reassembling.", blockJob.FullName, blockJob.CurrentState.ToString());
                }
                else
                {
                    if (log.IsDebugEnabled)
                    {
                        log.DebugFormat("reassembling block [{0}]...", blockJob.FullName);
                    }

                    // Copied into a local so the lambda captures this iteration's job and not the
                    // loop variable.
                    var localBlockJob = blockJob;
                    yield return Async<string>.BeginExecute(x => ReassembleBlockAsync(x, localBlockJob, decodeBuffer), outer, null);
                    try
                    {
                        var tempFile = Async<string>.EndExecute(outer.DequeueAsyncResult());
                        // Interlocked is used because the counter is static and shared by all
                        // handler instances. It counts only reassemblies whose EndExecute did not
                        // throw.
                        Interlocked.Increment(ref blockSuccessCount);
                        if (log.IsDebugEnabled)
                        {
                            log.DebugFormat("block [{0}] reassembly succeeded.", blockJob.FullName);
                        }

                        next = blockJob.ReassemblySucceeded(tempFile);
                    }
                    catch (Exception e)
                    {
                        // Fatal exceptions propagate; anything else becomes a block reassembly
                        // failure.
                        if (ExceptionUtil.IsFatal(e))
                        {
                            throw;
                        }
                        Velvarel.Core.Log.ExceptionLogger.WarnWithException(log, e, "block [{0}] reassembly failed", blockJob.FullName);
                        if (log.IsDebugEnabled && e is BlockDownloadJob.DecodeHashMismatchException)
                        {
                            log.DebugFormat("expected hash: {0}", Util.ByteArrayToString(blockJob.Hash));
                        }
                        next = blockJob.ReassemblyFailed(e);
                    }
                }
                // Each follow-up event is dispatched and completed before the next job is handled,
                // which keeps downstream order.
                if (next != null)
                {
                    yield return next.BeginDispatch(outer.Callback, null);
                    next.EndDispatch(outer.DequeueAsyncResult());
                }
            }
        }

        /// <summary>
        /// Assemble the block
        /// </summary>
        /// <param name="outer">External Async instance</param>
        /// <param name="blockJob">Block to reassemble</param>
        /// <param name="decodeBuffer">A buffer already allocated</param>
        /// <returns>Temp file name</returns>
        IEnumerator<IAsyncResult> ReassembleBlockAsync(Async<string> outer, BlockDownloadJob blockJob, byte[] decodeBuffer)
        {
            // Streams are keyed by fragment number, so a duplicate fragment number makes Add
            // throw.
            var fragmentStreams = new Dictionary<int, Stream>(blockJob.SucceededFragments.Count);
            try
            {
                foreach (var fragmentJob in blockJob.SucceededFragments)
                {
                    var fragmentStream = fragmentJob.GetFragmentStream(FileAccess.Read);
                    try
                    {
                        // If Add throws, the stream is not in the dictionary and the finally block
                        // would never close it, so it is disposed here before rethrowing.
                        fragmentStreams.Add((int)fragmentJob.FragmentNumber, fragmentStream);
                    }
                    catch
                    {
                        fragmentStream.Dispose();
                        throw;
                    }

                    // Stop once the required count is reached, so extra succeeded fragments are
                    // never opened. If fewer fragments succeeded, the loop simply ends with fewer
                    // streams.
                    if (fragmentStreams.Count == blockJob.RequiredFragmentCount)
                    {
                        break;
                    }
                }

                // Only the bare name is returned; the caller resolves it against the temp folder.
                var tempFile = Path.GetRandomFileName();
                var tempPath = Path.Combine(blockJob.TempFolder, tempFile);
                // FileMode.Create overwrites any existing file. All output passes through a
                // TruncateStream bounded by the format's MaxBlockSize.
                using (var blockFile = File.Open(tempPath, FileMode.Create, FileAccess.Write))
                using (var tempFileRegistration = RegisterStream(blockFile))
                using (var localTruncator = new TruncateStream(blockFile, false, blockJob.Format.MaxBlockSize, true))
                {
                    // Without a key, fragments are reassembled through a throttled stream and no
                    // hash is compared.
                    if (blockJob.DecryptionKey == null)
                    {
                        using (var blockStream = RateLimitedStage.CreateThrottledStream(localTruncator, false))
                        {
                            var buffer = new byte[4096];
                            FileBlockCodec.ReassembleBlock(
                                blockJob.Format.Id, (int)blockJob.BlockSize,
                                buffer, fragmentStreams, blockStream);
                        }
                    }
                    else
                    {
                        // we need AES to read what it wants until it satisfies CryptoStream
                        // -- can't throttle here.  AES is fixed-length so it shouldn't suffer from avalanche effects.
                        var copyMethod = RateLimitedStage.CreateCopyMethod(0, null, false);
                        yield return Async<byte[]>.BeginExecute(
                            x => FileBlockCodec.DecodeBlockAsync(
                                x, blockJob.Format.Id, (int)blockJob.BlockSize,
                                blockJob.DecryptionKey, fragmentStreams, localTruncator, copyMethod),
                            outer,
                            null);

                        // verify hash.
                        var outputHash = Async<byte[]>.EndExecute(outer.DequeueAsyncResult());
                        if (blockJob.Format.Id == Model.BlockFormat.LegacyEncryption)
                        {
                            // interior blocks don't encrypt the hash, and the key we need to compare
                            // against has been overwritten with the encrypted hash, by AesStreamOutput.transformAesToSha.
                            // conveniently, transformAesToSha also returns the hash in-line, for us to compare against.
                            outputHash = blockJob.DecryptionKey;
                        }
                        // A mismatch throws, which HandleEventsAsync turns into ReassemblyFailed.
                        if (!Util.ArrayEquals(outputHash, blockJob.Hash))
                        {
                            throw new BlockDownloadJob.DecodeHashMismatchException(blockJob.Hash, outputHash);
                        }
                    }
                }

                // The temp file name is set only when every step succeeds. On any exception no
                // result is set, and the caller's EndExecute throws instead.
                outer.Return = tempFile;
            }
            finally
            {
                // Every stream opened above is closed, on success and on failure. The output file
                // is already closed by this point.
                foreach (var stream in fragmentStreams.Values)
                {
                    stream.Close();
                }
            }
        }
    }
}
