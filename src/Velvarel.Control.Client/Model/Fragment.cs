using System.Net;
using Velvarel.Control.Client.Model.Serializer;
using Velvarel.Core;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// A fragment of a block: its hash, its position in the block and the node that stores it.
    /// </summary>
    public class Fragment : IFragmentId, IModelSerializable
    {
        public HashId Hash { get; set; }
        public byte Position { get; set; }
        public IPEndPoint NodeEndPoint { get; set; }

        /// <summary>
        /// Implemented explicitly, so Read and Write are reached only through IModelSerializable;
        /// both hand off to FragmentSerializer, which owns the field layout.
        /// </summary>
        void IModelSerializable.Read(ModelReader reader)
        {
            FragmentSerializer.Read(this, reader);
        }

        void IModelSerializable.Write(ModelWriter writer)
        {
            FragmentSerializer.Write(this, writer);
        }
    }
}
