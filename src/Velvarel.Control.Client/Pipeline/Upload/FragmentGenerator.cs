using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using log4net;
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using Velvarel.Core.Asynchronous;
using Velvarel.Core.IO;
using Velvarel.Core.Log;
using Velvarel.Core.Seda;

namespace Velvarel.Control.Client.Pipeline.Upload {

    /// <summary>
    /// An event handler that creates FragmentUploadJobs from
    /// FileUploadJobs and enqueues them to that downstream stage.
    /// </summary>
    /// <typeparam name="T">An event type that must implement the IFileUploadContext interface.</typeparam>
    internal abstract partial class FragmentGenerator<T> : CancelingStageAsyncEventHandler<T> where T : Event, IFileUploadContext {
        private static readonly ILog BackingLog = LogManager.GetLogger("Velvarel.Control.Client.Pipeline.Upload.FragmentGenerator");

        /// <summary>
        /// When MockLog is set it replaces the real logger.
        /// </summary>
        private static ILog Log { get { return MockLog ?? BackingLog; } }

        // Use this log instance instead of the above for mocking in unit tests.
        internal static ILog MockLog { get; set; }

        /// <summary>
        /// For testing only. Block numbers that will always fail.
        /// </summary>
        internal HashSet<uint> PoisonBlockNumbers { get; set; }

        /// <summary>
        /// For testing only. Called whenever a poisoned block number is hit.
        /// </summary>
        internal Action PoisonAction { get; set; }

        /// <summary>
        /// For testing only. Allows for customizable logic just before encoding
        /// of fragments begins so it can be injected with an expected fault.
        /// </summary>
        internal Action GenerateFragmentsAsyncFaultInjector { get; set; }

        /// <summary>
        /// The cast throws if Stage does not implement IRateLimitedStage.
        /// </summary>
        private IRateLimitedStage RateLimitedStage { get { return (IRateLimitedStage)Stage; } }

        /// <summary>
        /// This IV is used to encrypt all data in the pipeline since per-message encryption is used.
        /// </summary>
        protected static readonly byte[] InitializationVector = new byte[16];

        /// <summary>
        /// The default block format.
        /// </summary>
        protected static readonly BlockFormat DefaultBlockFormat = BlockFormat.GetBlockFormat(2);

        protected static SymmetricAlgorithm GetAES256(long size) {
            SymmetricAlgorithm crypto = CryptoUtil.CreateRijndael(size);

            try {
                crypto.Padding = PaddingMode.Zeros;
                return crypto;
            } catch {
                // Dispose the algorithm on failure; on success the caller owns it.
                crypto.Dispose();
                throw;
            }
        }

        protected class GenerationResult {
            // Indexed by FragmentNumber.
            public Dictionary<byte, HashId> FragmentHashes { get; set; }

            public byte[] BlockHash { get; set; }

            public string BlockIdTempName { get; set; }

            public Exception Failure { get; set; }
        }

        #region Asynchronous implementation

        /// <summary>
        /// Hashes the block's source data with the block key hash provider and updates the block
        /// format with the resulting hash.
        /// </summary>
        protected IEnumerator<IAsyncResult> SetLegacyEncryptionKey(Async outer, Stream sourceStream, BlockUploadJob blockJob, byte blockFormat) {
            // The source stream can hold more than one block, so seek to this block before
            // hashing.
            sourceStream.Position = blockJob.BlockOffset;
            byte[] hash = null;

            using (var hasher = BlockHash.CreateKeyHashProvider(blockJob.BlockSize)) {
                using (HashStream hashStream = new HashStream(sourceStream, hasher, CryptoStreamMode.Read, 4096))
                using (Stream localThrottledStream = RateLimitedStage.CreateThrottledStream(hashStream, false)) {
                    // The bounded copy stops at BlockSize so the hash never covers the next
                    // block's bytes; the null stream discards the data, leaving only the hash.
                    yield return Async<long>.BeginExecute(x => localThrottledStream.CopyToAsyncBoundedRead(x, new AsyncNullStream(),
                        blockJob.BlockSize), outer, null);
                    Async<long>.EndExecute(outer.DequeueAsyncResult());
                }

                // Read only after the hashing streams are disposed, once the whole block has
                // passed through the hasher.
                hash = hasher.Hash;
            }

            // Reset to the block start because hashing advanced the stream by BlockSize and the
            // caller reads the same block again afterwards.
            sourceStream.Position = blockJob.BlockOffset;
            blockJob.UpdateFormat(blockFormat, hash);
        }

        #region Block Fragmenting

        /// <summary>
        /// Starts fragmenting a new batch of blocks from the upload job specified. The current state of the
        /// fragment upload job is used to restart the fragmenter including the upload format.
        /// </summary>
        protected IEnumerator<IAsyncResult> ProcessFragmentBatch(Async<GenerationResult> outer, FragmentBatch batch) {
            // Null means no work was done (empty batch or block not fragmenting), which differs
            // from a result whose Failure is set.
            outer.Return = null;

            // A poisoned block fails before any reading, reported as a Failure result rather than
            // thrown.
            if (PoisonBlockNumbers != null && PoisonBlockNumbers.Contains(batch.Block.BlockNumber)) {
                Log.WarnFormat("simulating failure on block [{0}]...", batch.Block.LongName);

                if (PoisonAction != null)
                    PoisonAction();

                // Simulate total block upload failure
                outer.Return = new GenerationResult
                    {
                        Failure = new Exception("simulated failure")
                    };
                yield break;
            }

            // One 8192-byte buffer is shared by every fragment in the batch.
            byte[] encodeBuffer = new byte[8192];
            Dictionary<byte, FragmentUploadJob> fragsInBatch = batch.Block.GetFragments(batch.FragmentNumbers);
            if ((fragsInBatch == null) || (fragsInBatch.Count == 0)) {
                // This batch doesn't contain any fragments for this block, nothing more to do...
                Log.Debug("skipping empty batch.");
                yield break;
            }
            if (batch.Block.CurrentState != BlockUploadJob.State.Fragmenting) {
                // A cancelled block exits silently; any other state besides Fragmenting is
                // unexpected and logged.
                if (batch.Block.CurrentState != BlockUploadJob.State.Cancelled) {
                    Log.WarnFormat("upload block [{0}] in state {1}, not generating fragments", batch.Block.LongName,
                        batch.Block.CurrentState);
                }

                // Don't start anything if the block is in the wrong state... nevermind :)
                yield break;
            }

            Log.DebugFormat("generating {0} fragments from upload block [{1}]...", fragsInBatch.Count, batch.Block.LongName);

            yield return Async<GenerationResult>.BeginExecute(x => GenerateFragmentsAsync(x, batch.SourceStream, batch.Block, fragsInBatch.Values,
                encodeBuffer), outer, null);
            GenerationResult result;
            try {
                result = Async<GenerationResult>.EndExecute(outer.DequeueAsyncResult());

                Log.DebugFormat("upload block [{0}] fragment generation succeeded", batch.Block.LongName);
            } catch (Exception e) {
                // Fatal exceptions propagate; any other error becomes a Failure result so the
                // caller handles it like a normal outcome.
                if (ExceptionUtil.IsFatal(e))
                    throw;

                result = new GenerationResult
                    {
                        Failure = e
                    };

                // After cancellation failures are expected, so no warning is logged then.
                if (!IsCanceled)
                    ExceptionLogger.WarnWithException(Log, e, "upload block [{0}] fragment generation failed",
                        batch.Block.LongName);
            }

            outer.Return = result;
            yield break;
        }

        #endregion
        #endregion
    }
}
