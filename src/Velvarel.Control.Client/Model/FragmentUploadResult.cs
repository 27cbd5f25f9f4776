/*
 * Records one uploaded fragment's position, its target id and a receipt string.
 */
namespace Velvarel.Control.Client.Model
{
    public class FragmentUploadResult
    {
        public byte FragmentPosition { get; set; }
        public int TargetId { get; set; }
        public string Receipt { get; set; }
    }
}
