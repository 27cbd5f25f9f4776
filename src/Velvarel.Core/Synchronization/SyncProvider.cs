using System;

namespace Velvarel.Core.Synchronization
{
    /// <summary>
    /// One side of a sync session: it hands out batches of its changes and applies the other side's.
    /// </summary>
    public abstract class SyncProvider : IDisposable
    {
        private bool disposed;

        public bool IsInitialized { get; protected set; }

        public abstract void Initialize();

        public abstract void Cancel(Action progressAction = null);

        public abstract SyncParameters GetSyncParameters();

        /// <summary>
        /// Returns the next batch of changes the other side (known by targetSummary) lacks, and the loader of their items.
        /// </summary>
        public abstract ChangeBatchOrdered GetChangeBatch(SyncSummary targetSummary, int batchSize, SyncEvents events, out IFileLoader fileLoader);

        /// <summary>
        /// Applies the other side's batch, loading its items through loader, and learns the batch's summary.
        /// </summary>
        public abstract void ApplyChangeBatch(ChangeBatchOrdered batch, ConflictResolutionPolicy policy, IFileLoader loader, SyncEvents events, ISyncCancel syncCancelToken);

        public void Dispose()
        {
            // The flag is set only after Dispose(bool) returns, so if that call throws, a later
            // Dispose call runs it again.
            if (!this.disposed)
            {
                this.Dispose(true);
                this.disposed = true;
            }

            // This runs on every call, including repeats. Derived classes override Dispose(bool)
            // instead of this method.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Derived members call this first so that any use after Dispose raises
        /// ObjectDisposedException.
        /// </summary>
        protected void ThrowIfDisposed()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }
        }
    }
}
