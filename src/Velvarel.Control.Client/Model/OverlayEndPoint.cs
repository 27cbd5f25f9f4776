/*
 * Pairs a node's overlay id with an IP end point and reads and writes the pair as a model struct
 * of tagged fields, with the id as field 1 and the end point as field 2. ToString shows them as
 * "id@endpoint".
 */
using System.Net;
using Velvarel.Core;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// A node's id together with the end point it is reached at.
    /// </summary>
    public struct OverlayEndPoint : IModelSerializable
    {
        public OverlayId Id { get; set; }

        public IPEndPoint EndPoint { get; set; }

        public void Read(ModelReader reader)
        {
            reader.ReadStructBegin();
            // Reads fields until a Stop field; a field missing from the input leaves its property
            // as it was.
            while (true)
            {
                var field = reader.ReadFieldBegin();
                if (field.Type == ModelType.Stop)
                    break;

                // A field is taken only when both its id and its type match.
                if (field.Id == 1 && field.Type == ModelType.Id)
                {
                    var id = new OverlayId();
                    id.Read(reader);
                    Id = id;
                }
                else if (field.Id == 2 && field.Type == ModelType.IPEndPoint)
                {
                    EndPoint = reader.ReadIPEndPoint();
                }
                else
                {
                    // Unknown or mistyped fields are skipped, so input with extra fields still
                    // reads.
                    reader.Skip(field.Type);
                }

                reader.ReadFieldEnd();
            }

            reader.ReadStructEnd();
        }

        public void Write(ModelWriter writer)
        {
            writer.WriteStructBegin(new ModelStruct());

            writer.WriteFieldBegin(new ModelField("id", 1, ModelType.Id));
            Id.Write(writer);
            writer.WriteFieldEnd();

            // A null end point is left out, and reading such input leaves EndPoint unchanged.
            if (EndPoint != null)
            {
                writer.WriteFieldBegin(new ModelField("endPoint", 2, ModelType.IPEndPoint));
                writer.WriteIPEndPoint(EndPoint);
                writer.WriteFieldEnd();
            }

            writer.WriteFieldStop();
            writer.WriteStructEnd();
        }

        public override string ToString()
        {
            // A null EndPoint formats as empty, giving "id@".
            return string.Format("{0}@{1}", Id, EndPoint);
        }
    }
}
