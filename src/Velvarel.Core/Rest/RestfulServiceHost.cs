/*
 * Routes each request to a registered service chosen by the first path segment, ignoring case, on
 * both the synchronous and the Async-iterator path. On the iterator path, services implementing
 * IRestfulAsyncService run through Begin/End, while others run synchronously inside it. A path
 * with no registered first segment fails with HttpException NotFound.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Velvarel.Core.Asynchronous;
using Velvarel.Core.Http;

namespace Velvarel.Core.Rest
{
  /// <summary>
  /// An HTTP server handing each request for "/{name}/..." to the service registered under that name.
  /// </summary>
  public class RestfulServiceHost : HttpServer
  {
    /// <summary>
    /// Locked because Register may run while requests are being routed; registering a name again
    /// replaces its service.
    /// </summary>
    private readonly Dictionary<string, IRestfulService> services = new Dictionary<string, IRestfulService>(StringComparer.OrdinalIgnoreCase);

    public RestfulServiceHost(int port, bool useTeredo = false)
      : base(port, useTeredo)
    {
    }

    public RestfulServiceHost(int port, bool useTeredo, int maxConcurrentRequests, int maxRequestsQueued)
      : base(port, useTeredo, maxConcurrentRequests, maxRequestsQueued)
    {
    }

    public void Register(string name, IRestfulService service)
    {
      lock (services)
      {
        services[name] = service;
      }
    }

    protected override void ProcessRequest(HttpContext context)
    {
      GetService(context).ProcessRequest(context);
    }

    protected override IEnumerator<IAsyncResult> ProcessRequestAsync(Async outer, HttpContext context)
    {
      var service = GetService(context);
      var asyncService = service as IRestfulAsyncService;
      if (asyncService == null)
      {
        service.ProcessRequest(context);
        yield break;
      }

      // outer.Callback resumes this iterator on completion, and DequeueAsyncResult then hands that
      // result to EndProcessRequest.
      yield return asyncService.BeginProcessRequest(context, outer.Callback, null);
      asyncService.EndProcessRequest(outer.DequeueAsyncResult());
    }

    private IRestfulService GetService(HttpContext context)
    {
      // Example: "/files/a?x=1" gives path "/files/a" and segments ["files", "a"]; empty entries
      // are dropped, so "//files" also routes to "files" and "/" gives no segments.
      var path = context.Request.Resource.Split('?')[0];
      var segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
      IRestfulService service = null;
      lock (services)
      {
        if (segments.Length > 0)
        {
          services.TryGetValue(segments[0], out service);
        }
      }

      if (service == null)
      {
        throw new HttpException(HttpStatusCode.NotFound, "No service for " + path);
      }
      return service;
    }
  }
}
