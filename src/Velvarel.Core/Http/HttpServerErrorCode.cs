/*
 * Tells an HttpServerException which connection failure ended reading a request.
 */
namespace Velvarel.Core.Http
{
	public enum HttpServerErrorCode
	{
		ConnectionClosed,
		Timeout
	}
}
