/*
 * Keeps one shard name in memory and mirrors each new value into a file, which a later instance
 * reads back in its constructor. The write stream opens on the first set and stays open until
 * Dispose, so each set rewrites the same open file.
 */
using System;
using System.IO;
using System.Text;
using FS = Velvarel.Core.FS;

namespace Velvarel.Storage.Node.Contribution
{
    /// <summary>
    /// The shard a scan of a sharded store has reached, kept in a file so that the scan resumes there after a restart.
    /// </summary>
    public sealed class ShardCursor : IDisposable
    {
        private readonly string path;
        private FileStream stream;
        private string current;

        public ShardCursor(string path, string initialShard)
        {
            this.path = path;
            current = initialShard;

            if (FS.File.Exists(path))
            {
                string saved;
                // ReadWrite sharing lets this read succeed while another handle has the file open
                // for writing.
                using (var reader = new StreamReader(FS.File.Open(path, FS.FileMode.Open, FS.FileAccess.Read, FS.FileShare.ReadWrite)))
                {
                    saved = reader.ReadToEnd().Trim();
                }

                // A saved value is used only when it is as long as the initial shard and matches
                // the shard pattern; a truncated or foreign file falls back to the initial shard.
                if (saved.Length == initialShard.Length && ShardedFileStore.ShardParser.IsMatch(saved))
                {
                    current = saved;
                }
            }
        }

        public string Current
        {
            get
            {
                return current;
            }

            set
            {
                current = value;
                if (stream == null)
                {
                    stream = FS.File.Open(path, FS.FileMode.OpenOrCreate, FS.FileAccess.Write, FS.FileShare.Read);
                }

                var bytes = Encoding.ASCII.GetBytes(value);
                // Truncating before the write leaves no trailing bytes from a longer old value;
                // Flush pushes the new bytes out at once.
                stream.SetLength(0);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
        }

        public void Dispose()
        {
            if (stream != null)
            {
                stream.Dispose();
                stream = null;
            }
        }
    }
}
