using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
	/// <summary>
	/// Paging and filtering fields shared by REST responses. The filter and sort flags are carried
	/// as strings, not booleans.
	/// </summary>
	[ModelSerializable]
	public class BaseResponseEnvelope
	{
		public int ItemsPerPage { get; set; }
		public int StartIndex { get; set; }
		public int TotalResults { get; set; }

		public string IsFiltered { get; set; }
		public string Criteria { get; set; }

		public string IsSorted { get; set; }

		public string IsUpdatedSince { get; set; }

		// The rest interface presumes a successful result and sets this value in the event of any kind of failure.  
		public ErrorResponse Error { get; set; }
    }
}
