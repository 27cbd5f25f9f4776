using System;
using log4net;

namespace Velvarel.Core.Synchronization
{
    public enum ChangeOutcome
    {
        Ignore,
        Create,
        Update,
        Replace,
        ReplaceMetadata,
        SaveConflict,
        DeleteAndSaveTombstone,
        SaveTombstone,
        ReplaceWithTombstone,
        RenameTargetFileAndCreate,
        RenameSourceFileAndCreate,

        // the names the local change applier uses
        NoChange = Ignore,
        /// <summary>
        /// Each alias shares its value with the member it names, so a switch can use only one name
        /// per value, and ToString may print either name.
        /// </summary>
        Created = Create,
        Updated = Update,
        Deleted = DeleteAndSaveTombstone,
        NameAndVersionAlreadyApplied = SaveTombstone,
        DeleteAlreadyApplied = ReplaceWithTombstone,
        NameCollidedWithDelete = Replace,
        NameCollidedWithUpdate = RenameTargetFileAndCreate,
        VersionCollidedWithUpdate = RenameSourceFileAndCreate,
        NoContentChange = ReplaceMetadata,
        Conflict = SaveConflict
    }

    public static class SyncChangeApplier
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SyncChangeApplier));

        /// <summary>
        /// Resolves the outcome for a given sync operation.
        /// </summary>
        /// <remarks>Based on http://msdn.microsoft.com/en-us/library/ff605154.aspx.</remarks>
        /// <typeparam name="T">The type of change.</typeparam>
        /// <param name="sourceSummary">The source summary.</param>
        /// <param name="source">The source change.</param>
        /// <param name="targetSummary">The target summary.</param>
        /// <param name="target">The target change.</param>
        /// <param name="policy">The conflict resolution policy.</param>
        /// <returns>The outcome fo the sync operation.</returns>
        public static ChangeOutcome GetChangeOutcome<T>(
            SyncSummary sourceSummary,
            T source,
            SyncSummary targetSummary,
            T target,
            ConflictResolutionPolicy policy) where T : ItemChange
        {
            // When the target has already seen / applied this change.
            if (targetSummary.Contains(source.Id, source.ChangeVersion)
                || (target != null && target.ChangeVersion == source.ChangeVersion))
            {
                // The target already has the change but no item for it, so the item is still
                // created or its tombstone saved.
                if (target == null)
                {
                    return source.IsTombstone ? ChangeOutcome.SaveTombstone : ChangeOutcome.Create;
                }

                return ChangeOutcome.Ignore;
            }

            if (target != null && !target.IsTombstone)
            {
                // The source has already seen the target's current version.
                if (sourceSummary.Contains(target.Id, target.ChangeVersion)
                    && source.IsSubFolder == target.IsSubFolder)
                {
                    // A folder/file mismatch does not return here; it falls through to the
                    // conflict checks below.
                    return source.IsTombstone ? ChangeOutcome.DeleteAndSaveTombstone : ChangeOutcome.Update;
                }
            }
            else if (target == null || !targetSummary.Contains(source.Id, source.CreationVersion))
            {
                // Every null target returns here, so target is non-null in all the code below.
                return source.IsTombstone ? ChangeOutcome.SaveTombstone : ChangeOutcome.Create;
            }

            if (CanConflictBeSafelyResolved(source, target))
            {
                return ChangeOutcome.ReplaceMetadata;
            }

            // At this point we have a mix of old and new changes and conflict detected.

            // The remote target has a tombstone which is newer than this update (tombstones currently have infinite retention).
            if (target.IsTombstone)
            {
                // A live source against a newer tombstone recreates the item, while two tombstones
                // only need their metadata replaced.
                return source.IsTombstone ? ChangeOutcome.ReplaceMetadata : ChangeOutcome.Create;
            }

            // The remote target item should be overwritten by the source.
            if (policy == ConflictResolutionPolicy.Overwrite)
            {
                return source.IsTombstone ? ChangeOutcome.ReplaceWithTombstone : ChangeOutcome.Replace;
            }

            // Rename local and apply the remote.
            if (policy == ConflictResolutionPolicy.RenameTargetFiles && !target.IsSubFolder && !source.IsTombstone)
            {
                // A folder target or a source tombstone skips this branch and, under this policy,
                // ends at SaveConflict.
                return ChangeOutcome.RenameTargetFileAndCreate;
            }

            // Rename remote and transfer it.
            if (policy == ConflictResolutionPolicy.RenameSourceFiles && !source.IsSubFolder && !source.IsTombstone
                && !target.IsSubFolder)
            {
                // Neither side may be a folder, and a source tombstone is never renamed.
                return ChangeOutcome.RenameSourceFileAndCreate;
            }

            // Both local and remote changed, even though when they left off they were in the same place.
            // Let the upper level app figure out how to merge the two.
            return ChangeOutcome.SaveConflict;
        }

        /// <summary>
        /// These conflicts need no choice: two folders in the same live or deleted state, two
        /// deleted files, or two live files with the same content.
        /// </summary>
        private static bool CanConflictBeSafelyResolved(ItemChange source, ItemChange target)
        {
            if (source.IsSubFolder && target.IsSubFolder && source.IsTombstone == target.IsTombstone)
            {
                Log.DebugFormat("Conflict resolved due to directory creates/deletes. Source: '{0}', Target: '{1}'",
                    source.RelativePath,
                    target.RelativePath);
                return true;
            }

            if (!source.IsSubFolder && source.IsTombstone && !target.IsSubFolder && target.IsTombstone)
            {
                Log.DebugFormat("Conflict resolved due to file deletes. Source: '{0}', Target: '{1}'",
                    source.RelativePath,
                    target.RelativePath);
                return true;
            }

            if (!source.IsTombstone && !source.IsSubFolder && !target.IsTombstone && !target.IsSubFolder)
            {
                // This is checked before the checksums, so two empty files match whatever their
                // checksums are.
                if (source.Size == 0 && target.Size == 0)
                {
                    Log.DebugFormat("Conflict resolved due to 0 size. Source: '{0}', Target: '{1}'",
                        source.RelativePath,
                        target.RelativePath);
                    return true;
                }

                if (source.Size == target.Size && Util.ArrayEquals(source.Checksum, target.Checksum))
                {
                    Log.DebugFormat("Conflict resolved due to same checksum. Source: '{0}', Target: '{1}'",
                        source.RelativePath,
                        target.RelativePath);
                    return true;
                }
            }

            Log.DebugFormat("Conflict not resolved. Source: '{0}', Target: '{1}'", source.RelativePath, target.RelativePath);
            return false;
        }
    }
}
