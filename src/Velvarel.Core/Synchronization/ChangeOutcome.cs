/*
 * Names eleven outcome values, numbered 0 to 10 in declaration order, so default(ChangeOutcome) is
 * Ignore.
 */
namespace Velvarel.Core.Synchronization
{
    public enum ChangeOutcome
    {
        Ignore,
        Create,
        Update,
        DeleteAndSaveTombstone,
        SaveTombstone,
        SaveConflict,
        Replace,
        ReplaceMetadata,
        ReplaceWithTombstone,
        RenameTargetFileAndCreate,
        RenameSourceFileAndCreate
    }
}
