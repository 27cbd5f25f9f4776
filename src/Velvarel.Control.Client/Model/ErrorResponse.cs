/*
 * Error details (code, message and extra data) that a response envelope carries on failure.
 */
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
	[ModelSerializable]
	public class ErrorResponse
	{
		public int Code { get; set; }
		public string Message { get; set; }
		public string Data { get; set; }
	}
}
