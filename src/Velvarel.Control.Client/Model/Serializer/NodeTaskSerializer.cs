/*
 * Adapts NodeTask to the serializer interface: Deserialize brackets NodeTask.Read with
 * ReadStructBegin and ReadStructEnd, while Serialize passes the writer straight to NodeTask.Write
 * without adding any framing.
 */
using Velvarel.Core;
using Velvarel.Core.Serialization;
#pragma warning disable 168,169,219
namespace Velvarel.Control.Client.Model.Serializer
{
    public class NodeTaskSerializer : IModelSerializer
    {
        public void Deserialize( ModelReader reader, object x ) {
            var obj = x as NodeTask;
            reader.ReadStructBegin(  );
            obj.Read( reader );
            reader.ReadStructEnd();
        }

        public void Serialize( ModelWriter writer, object x ) {
            var obj = x as NodeTask;
            obj.Write( writer );
        }
    }
}
