using Velvarel.Core.Http;

namespace Velvarel.Core.Rest
{
  /// <summary>A service answering the requests a RestfulServiceHost receives under its name.</summary>
  public interface IRestfulService
  {
    /// <summary>
    /// The synchronous entry point; IRestfulAsyncService adds a Begin/End pair alongside it.
    /// </summary>
    void ProcessRequest(HttpContext context);
  }
}
