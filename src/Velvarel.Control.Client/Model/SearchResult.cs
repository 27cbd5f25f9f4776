/*
 * One search hit: item ID, weight, and the matched record as an untyped object.
 */
namespace Velvarel.Control.Client.Model
{
	public class SearchResult
	{
		public ulong ItemId { get; set; }
		public int SearchWeight { get; set; }
		public object Record { get; set; }
	}
}
