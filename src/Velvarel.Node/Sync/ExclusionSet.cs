using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Velvarel.Core.FS;

namespace Velvarel.Node.Sync
{
    /// <summary>
    /// The entries of a sync folder that are not synced: the folder's private metadata folder and any added
    /// wildcard patterns (* and ?) on file or directory names.
    /// </summary>
    public class ExclusionSet
    {
        /// <summary>
        /// The root without its volume part; for example C:\Sync\ becomes \Sync.
        /// </summary>
        private readonly string rootWithoutVolume;
        private readonly List<KeyValuePair<Regex, ExclusionPatternType>> patterns = new List<KeyValuePair<Regex, ExclusionPatternType>>();

        public ExclusionSet(string rootFolder)
        {
            // Trailing separators are trimmed so the suffix match in ShouldExclude sees the same
            // form as GetDirectoryName returns.
            var root = Path.GetFullPath(rootFolder).TrimEnd('/', '\\');
            // A volume snapshot reads the folder under another volume path, so the root is matched without its volume
            this.rootWithoutVolume = root.Substring(Path.GetPathRoot(root).TrimEnd('/', '\\').Length);
        }

        public void Add(string pattern, ExclusionPatternType type)
        {
            // Only * and ? are wildcards; everything else is matched literally, without regard to
            // case, against the whole name. For example *.tmp becomes ^.*\.tmp$ and matches A.TMP
            // but not a.tmp.bak.
            var regex = new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
            this.patterns.Add(new KeyValuePair<Regex, ExclusionPatternType>(regex, type));
        }

        public bool ShouldExclude(string fullName, bool isDirectory)
        {
            // Patterns match the entry's own name only, never its path.
            var name = Path.GetFileName(fullName);
            var parent = (Path.GetDirectoryName(fullName) ?? string.Empty).TrimEnd('/', '\\');
            // Matching by suffix lets a path read through a volume snapshot still count as the
            // root.
            var isRoot = parent.EndsWith(this.rootWithoutVolume, StringComparison.OrdinalIgnoreCase);
            if (isDirectory && LocalProvider.IsSkippableDirectory(isRoot, name))
            {
                return true;
            }

            var type = isDirectory ? ExclusionPatternType.Directory : ExclusionPatternType.File;
            // A pattern applies only to its own kind: a file pattern never excludes a directory.
            return this.patterns.Any(p => p.Value == type && p.Key.IsMatch(name));
        }
    }
}
