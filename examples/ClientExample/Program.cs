// Uses the client SDK against cloud control: create a folder, upload a file, search, download, copy, move and delete it.
using System;
using System.IO;
using System.Linq;
using System.Net;
using Velvarel.Control.Client;
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using Velvarel.Core.Rest;

namespace ClientExample
{
    public static class Program
    {
        /// <summary>
        /// Returns 2 when the argument count is wrong, 1 when any step throws, and 0 when all
        /// checks pass; the finally block deletes the work directory whether Run succeeds or
        /// throws.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: mono ClientExample.exe <cloud control url> <node id> <secret key>");
                return 2;
            }

            // A new GUID-named directory under the temp path keeps separate runs apart; it holds
            // the client's cache, the random source file and each downloaded copy.
            string work = Path.Combine(Path.GetTempPath(), "ClientExample-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                var client = new VelvarelClient(new Uri(args[0]), new OverlayId(args[1]), new OverlayId(args[2]),
                    new VelvarelClientSettings { CachePath = Path.Combine(work, "cache") });
                Run(client, work);
                Console.WriteLine("all checks passed");
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("FAILED: " + e);
                return 1;
            }
            finally
            {
                VelvarelClient.CancelAll();
                Directory.Delete(work, true);
            }
        }

        private static void Run(VelvarelClient client, string work)
        {
            // The 3,000,000 random bytes give a payload whose exact round trip through upload,
            // copy and move is checked byte for byte with SequenceEqual.
            var content = new byte[3000000];
            new Random().NextBytes(content);
            string local = Path.Combine(work, "report.bin");
            File.WriteAllBytes(local, content);

            // The UTC tick count gives each run a distinct folder name.
            Folder folder = client.CreateFolder("example-" + DateTime.UtcNow.Ticks);
            Check(folder.Id != 0, "created folder " + folder.Name + " (" + folder.Id + ")");

            Check(client.CreateSubFolder(folder.Id, "docs").IsSubFolder && client.SubFolderExists(folder.Id, "docs"), "created subfolder docs");
            client.UploadFile(local, folder, "docs/report.bin");
            ItemMetadata uploaded = client.GetItemMetadata(folder.Id, "docs/report.bin");
            Check(uploaded != null && uploaded.Size == content.Length, "uploaded docs/report.bin, " + content.Length + " bytes");

            // The search must return exactly one item, docs/report.bin, which also shows that
            // nothing else in the folder matches "report" at this point.
            var found = client.SearchItems(folder.Id, null, "report");
            Check(found.Count == 1 && found[0].RelativePath == "docs/report.bin", "search 'report' found docs/report.bin");

            Check(Download(client, folder, "docs/report.bin", work).SequenceEqual(content), "downloaded docs/report.bin: same bytes");

            client.CopyFile(folder.Id, "docs/report.bin", "copy.bin");
            Check(Download(client, folder, "copy.bin", work).SequenceEqual(content), "copied to copy.bin: same bytes");

            client.MoveFile(folder.Id, "copy.bin", "moved.bin");
            // After the move, the old name must be gone and the new name must hold identical
            // bytes.
            Check(!client.FileExists(folder.Id, "copy.bin") && Download(client, folder, "moved.bin", work).SequenceEqual(content), "moved copy.bin to moved.bin: same bytes");

            client.DeleteFile(folder.Id, "moved.bin");
            Check(!client.FileExists(folder.Id, "moved.bin"), "deleted moved.bin");

            // Both calls must fail with a 404 RestfulException; any other exception type passes
            // through NotFound up to Main and fails the run.
            NotFound(() => Download(client, folder, "moved.bin", work), "download of the deleted moved.bin");
            NotFound(() => client.DeleteFile(folder.Id, "missing.bin"), "delete of a missing file");

            // True is passed so the subfolder is removed together with the file still inside it,
            // which the next check confirms.
            client.DeleteSubFolder(folder.Id, "docs", true);
            Check(!client.SubFolderExists(folder.Id, "docs") && !client.FileExists(folder.Id, "docs/report.bin"), "deleted subfolder docs with its file");

            client.DeleteFolder(folder.Id);
            Console.WriteLine("ok: deleted folder " + folder.Id);
        }

        /// <summary>
        /// Each download goes to a fresh GUID-named file in the work directory, so repeated
        /// downloads of one remote path never overwrite each other; the file stays there for Main's
        /// cleanup.
        /// </summary>
        private static byte[] Download(VelvarelClient client, Folder folder, string remote, string work)
        {
            string local = Path.Combine(work, Guid.NewGuid().ToString("N"));
            client.DownloadFile(folder, remote, local);
            return File.ReadAllBytes(local);
        }

        /// <summary>
        /// Passes only when call throws RestfulException with status NotFound; another status fails
        /// the check, and a call that returns normally reaches Check(false), which throws.
        /// </summary>
        private static void NotFound(Action call, string what)
        {
            try
            {
                call();
            }
            catch (RestfulException e)
            {
                Check(e.StatusCode == HttpStatusCode.NotFound, what + " fails: " + e.Message);
                return;
            }

            Check(false, what + " fails");
        }

        /// <summary>
        /// Throwing on failure stops Run at the first failed check and reaches Main's catch, which
        /// prints the message and returns 1.
        /// </summary>
        private static void Check(bool ok, string what)
        {
            if (!ok)
            {
                throw new Exception("check failed: " + what);
            }

            Console.WriteLine("ok: " + what);
        }
    }
}
