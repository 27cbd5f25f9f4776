using System;
using Velvarel.Core.Http;

namespace Velvarel.Core.Rest
{
  /// <summary>A service whose requests the host processes asynchronously.</summary>
  public interface IRestfulAsyncService : IRestfulService
  {
    IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback callback, object state);

    /// <summary>
    /// Takes the IAsyncResult that BeginProcessRequest returned for the same request.
    /// </summary>
    void EndProcessRequest(IAsyncResult result);
  }
}
