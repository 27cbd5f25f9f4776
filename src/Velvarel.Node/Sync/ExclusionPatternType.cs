/*
 * Two kinds of exclusion pattern with fixed values; File, at 0, is the default.
 */
namespace Velvarel.Node.Sync
{
    public enum ExclusionPatternType
    {
        File = 0,
        Directory = 1
    }
}
