/*
 * Checks basic file and folder creation, moving and deletion, plus the true or false results of
 * the Safe helpers, inside a temporary directory that Dispose removes with everything in it.
 */
using System;
using Velvarel.Core.FS;
using Xunit;

namespace Velvarel.Tests
{
    public class FileSystemTests : IDisposable
    {
        /// <summary>
        /// GetRandomFileName gives each instance its own directory; the tests create it themselves
        /// instead of the constructor doing so.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "velvarel-fs-" + Path.GetRandomFileName());

        public void Dispose()
        {
            FileSystemUtil.SafeDeleteDirectory(root, true, true);
        }

        [Fact]
        public void CreatesMovesAndDeletesAFile()
        {
            Directory.CreateDirectory(root);
            var source = Path.Combine(root, "a.txt");
            var target = Path.Combine(root, "b.txt");
            using (var stream = File.Open(source, FileMode.Create, FileAccess.Write))
            {
                stream.WriteByte(7);
            }

            File.Move(source, target);
            Assert.False(File.Exists(source));
            // One byte was written, so the moved file must be 1 byte long.
            Assert.Equal(1, new FileInfo(target).Length);

            File.Delete(target);
            Assert.False(File.Exists(target));
        }

        [Fact]
        public void CreatesMovesAndDeletesAFolderTree()
        {
            // Creating the nested path also creates "one" beneath root.
            var nested = Path.CombineMultiple(root, "one", "two");
            Directory.CreateDirectory(nested);
            File.WriteAllText(Path.Combine(nested, "c.txt"), "c");

            var moved = Path.Combine(root, "moved");
            // Moving "one" carries "two" and its file along, so "moved" has exactly one subfolder.
            Directory.Move(Path.Combine(root, "one"), moved);
            Assert.True(File.Exists(Path.CombineMultiple(moved, "two", "c.txt")));
            Assert.Single(new DirectoryInfo(moved).GetDirectories());

            Directory.Delete(moved, true);
            Assert.False(Directory.Exists(moved));
        }

        [Fact]
        public void SafeOperationsReportWhatTheyDid()
        {
            var dir = Path.Combine(root, "safe");
            Assert.True(FileSystemUtil.SafeCreateDirectory(dir));
            var file = Path.Combine(dir, "empty");
            FileSystemUtil.CreateEmptyFile(file);
            Assert.Equal(0, new FileInfo(file).Length);

            var missing = Path.Combine(dir, "missing");
            // With false passed, a missing source gives a false result; the two-argument overload
            // throws an IOException, or a subclass of it, instead.
            Assert.False(FileSystemUtil.SafeMoveFile(missing, file, false));
            Assert.ThrowsAny<System.IO.IOException>(() => FileSystemUtil.SafeMoveFile(missing, file));
            // Deleting reports true while the file exists and false once it is gone.
            Assert.True(FileSystemUtil.SafeDeleteFile(file));
            Assert.False(FileSystemUtil.SafeDeleteFile(file));
        }
    }
}
