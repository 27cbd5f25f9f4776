/*
 * Converts a SyncNode to and from the model reader/writer format as a tagged struct. Serialize
 * writes six fields in ascending id order (1, 2, 4, 8, 11, 13) and then a stop marker. Deserialize
 * loops over fields until it reaches that stop marker and fills only those same six properties.
 * The other SyncNode properties, such as folders, licence counts and used space, are neither
 * written nor read, so they keep whatever the target object already held. Both methods take an
 * untyped object and cast it, so callers must pass a SyncNode.
 */
using Velvarel.Core;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model.Serializer
{
    /// <summary>
    /// Represents a sync node serializer.
    /// </summary>
    public class SyncNodeSerializer : IModelSerializer
    {
        public void Deserialize(ModelReader reader, object x)
        {
            var obj = x as SyncNode;

            reader.ReadStructBegin();

            // Fields may arrive in any order or be missing. Each pass handles one field, and the
            // loop ends only on a Stop-typed field.
            while (true)
            {
                var field = reader.ReadFieldBegin();
                if (field.Type == ModelType.Stop)
                {
                    break;
                }

                // An unknown id, or a known id with an unexpected type, is skipped rather than
                // rejected. The property keeps its previous value and the reader stays positioned
                // at the next field.
                switch (field.Id)
                {
                    case 1:
                        if (field.Type == ModelType.Struct)
                        {
                            // The id is read into a local first and assigned to the property only
                            // after Read returns.
                            var value1 = default(OverlayId);
                            value1.Read(reader);
                            obj.Id = value1;
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 2:
                        if (field.Type == (ModelType.I8))
                        {
                            // Any byte is cast to the enum, including values that have no named
                            // member.
                            obj.Status = (SyncNodeStatus)reader.ReadByte();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 4:
                        if (field.Type == (ModelType.DateTime))
                        {
                            obj.LastStatusChangeTime = reader.ReadDateTime();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 8:
                        if (field.Type == (ModelType.DateTime))
                        {
                            obj.CreatedDate = reader.ReadDateTime();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 11:
                        if (field.Type == (ModelType.I8))
                        {
                            obj.LicenseType = (SyncNodeLicenseType)reader.ReadByte();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 13:
                        if (field.Type == (ModelType.I8))
                        {
                            obj.ThirdPartyBundle = (SyncNodeThirdPartyBundle)reader.ReadByte();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    default:
                        reader.Skip(field.Type);
                        break;
                }
                reader.ReadFieldEnd();
            }
            reader.ReadStructEnd();
        }

        public void Serialize(ModelWriter writer, object x)
        {
            var obj = x as SyncNode;
            writer.WriteStructBegin(new ModelStruct());
            // The ids and types written here must match the cases in Deserialize; if they differ,
            // the reader skips that field instead of setting it.
            writer.WriteFieldBegin(new ModelField("id", 1, ModelType.Struct));
            obj.Id.Write(writer);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("status", 2, ModelType.I8));
            writer.WriteByte((byte)obj.Status);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("lastStatusChangeTime", 4, ModelType.DateTime));
            writer.WriteDateTime(obj.LastStatusChangeTime);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("createdDate", 8, ModelType.DateTime));
            writer.WriteDateTime(obj.CreatedDate);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("licenseType", 11, ModelType.I8));
            writer.WriteByte((byte)obj.LicenseType);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("thirdPartyBundle", 13, ModelType.I8));
            writer.WriteByte((byte)obj.ThirdPartyBundle);
            writer.WriteFieldEnd();

            // The stop marker is what ends the read loop; without it Deserialize would keep
            // reading past this struct.
            writer.WriteFieldStop();
            writer.WriteStructEnd();
        }
    }
}
