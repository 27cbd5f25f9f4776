/*
 * Holds only the 64-bit id of a file upload.
 */
namespace Velvarel.Control.Client.Model
{
    public class FileUploadResponse
    {
        public ulong FileUploadId { get; set; }
    }
}
