/*
 * Sends one file to a URL with an HTTP PUT and reports whether the server accepted it. The file is
 * streamed into the request body, and the response body is then read only so it can be logged. Web
 * and I/O failures are logged and become false, which the caller counts as a failed upload; any
 * other exception propagates to the caller.
 */
namespace Velvarel.Node.LogUploader
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;
    using Velvarel.Core;
    using Velvarel.Core.FS;
    using Velvarel.Core.IO;
    using log4net;
    using File = Velvarel.Core.FS.File;
    using FileAccess = Velvarel.Core.FS.FileAccess;
    using FileMode = Velvarel.Core.FS.FileMode;
    using FileShare = Velvarel.Core.FS.FileShare;
    using Path = Velvarel.Core.FS.Path;

    public class LogUploaderClient : ILogUploaderClient
    {
        public bool Upload(string logToUploadPath, string url)
        {
            HttpWebRequest httpWebRequest;
            try
            {
                httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Method = WebRequestMethods.Http.Put;
                httpWebRequest.KeepAlive = true;

                using (var sourceFileStream = File.Open(logToUploadPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // ContentLength must be set before GetRequestStream and must match the bytes
                    // copied; a 2048-byte file declares 2048. Opening with FileShare.Read leaves
                    // other readers unblocked during the copy.
                    httpWebRequest.ContentLength = sourceFileStream.Length;
                    using (Stream requestStream = httpWebRequest.GetRequestStream())
                    {
                        sourceFileStream.CopyTo(requestStream);
                    }
                }

                // GetResponse throws WebException for error status codes such as 404 or 500, so
                // reaching the return means the server answered with a success status.
                using (var httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    var responseString = string.Empty;

                    using (var streamReaderResponse = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8))
                    {
                        responseString = streamReaderResponse.ReadToEnd();
                    }

                    log.InfoFormat("Log was uploaded successfully. Log={0}. Url={1}. Response headers={2}. Response String={3}", logToUploadPath, url, httpWebResponse.Headers, responseString);
                    return true;
                }
            }
            catch (WebException webEx)
            {
                var exceptionMessage = new StringBuilder();
                exceptionMessage.AppendFormat("A WebException was caught when attempting to do Upload from {0} to {1}. Message = {2}", logToUploadPath, url, webEx.Message);
                // webEx.Response is null when no HTTP reply arrived, such as on a name resolution
                // or connection failure. When a reply is present, it is disposed here after its
                // status and headers are read.
                using (var errorResponse = (HttpWebResponse)webEx.Response)
                {
                    if (errorResponse != null)
                    {
                        exceptionMessage.AppendFormat("Status {0}. Status Description {1}, Response headers={2}", errorResponse.StatusCode, errorResponse.StatusDescription, errorResponse.Headers);
                    }
                }
                log.Error(exceptionMessage.ToString());
                return false;
            }
            catch (IOException ex)
            {
                log.ErrorFormat("Caught IOException during uploading file: {0}. Exception={1}", logToUploadPath, Environment.NewLine + ex);
                return false;
            }
        }

        private static ILog log = LogManager.GetLogger(typeof(LogUploaderClient));
    }
}
