/*
 * Contract for sending one local file to a URL and reporting success.
 */
namespace Velvarel.Node.LogUploader
{
    public interface ILogUploaderClient
    {
        bool Upload(string logToUploadPath, string url);
    }
}
