/*
 * Settings and cancellation calls shared by REST clients.
 */
using System.Net;

namespace Velvarel.Core.Rest
{
  public interface IRestfulClient
  {
    IPEndPoint LocalEndPoint { get; set; }

    string ConnectionGroup { get; set; }

    string UserAgentString { set; }

    bool Cancel(object state);

    void CancelAll();
  }
}
