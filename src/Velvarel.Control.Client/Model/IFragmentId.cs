using Velvarel.Core;

namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Represents a unique id for a fragment of a block.
    /// </summary>
    public interface IFragmentId
    {
        /// <summary>
        /// The block's hash
        /// </summary>
        HashId Hash { get; set; }

        /// <summary>
        /// The fragment's position
        /// </summary>
        byte Position { get; set; }
    }
}
