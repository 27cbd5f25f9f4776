/*
 * Response envelope whose single payload is carried in Entry.
 */
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
	[ModelSerializable]
	public class GenericRestResponse<T> : BaseResponseEnvelope
	{
		public T Entry { get; set; }
	}
}
