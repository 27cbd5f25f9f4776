/*
 * Converts an Alert to and from the field-tagged model stream by hand. Serialize writes a struct
 * of numbered fields, leaving out DedupId and Description when they are null, then a stop marker.
 * Deserialize loops over fields until that marker, copies each known id whose type matches and
 * passes everything else to reader.Skip, so fields may arrive in any order and absent ones keep
 * the instance's current values. The wire ids (dedupId 2, description 3, timestamp 6,
 * notificationCount 7) differ from the Order values on Alert, and reading looks only at id and
 * type, never at the field name.
 */
using Velvarel.Core.Serialization;
using Velvarel.Core;

namespace Velvarel.Control.Client.Model.Serializer
{
    public class AlertSerializer : IModelSerializer
    {
        /// <summary>
        /// x must be an Alert: the as-cast yields null for any other type, and the first known
        /// field would then throw on assignment.
        /// </summary>
        public void Deserialize(ModelReader reader, object x)
        {
            Alert instance = x as Alert;

            reader.ReadStructBegin();

            while (true)
            {
                // Each pass reads one field header; the loop ends at the Stop marker that
                // Serialize writes after the last field, and no ReadFieldEnd is called for that
                // marker.
                ModelField field = reader.ReadFieldBegin();

                if (field.Type == ModelType.Stop)
                {
                    break;
                }
                switch (field.Id)
                {
                    case 1:
                        // A field with the right id but an unexpected type is passed to
                        // reader.Skip instead of being read; every case below follows the same
                        // pattern.
                        if(field.Type == ModelType.Object)
                        {
                            OverlayId objectId = new OverlayId();
                            // OverlayId reads its own nested content from the same reader, between
                            // this field's begin and end.
                            objectId.Read(reader);
                            instance.ObjectId = objectId;
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 2:
                        if(field.Type == ModelType.String)
                        {
                            instance.DedupId = reader.ReadString();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 3:
                        if(field.Type == ModelType.String)
                        {
                            instance.Description = reader.ReadString();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 4:
                        if(field.Type == ModelType.UInt8)
                        {
                            // Any byte value is cast to AlertSeverity as is, so a value with no
                            // named member is stored unchanged.
                            instance.Severity = (AlertSeverity)reader.ReadByte();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 5:
                        if(field.Type == ModelType.Int32)
                        {
                            instance.Count = reader.ReadInt32();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 6:
                        if(field.Type == ModelType.DateTime)
                        {
                            instance.LastReported = reader.ReadDateTime();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 7:
                        if (field.Type == ModelType.Int32)
                        {
                            instance.NotificationCount = reader.ReadInt32();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    // Ids other than 1 to 7 are skipped, leaving the instance untouched.
                    default:
                        reader.Skip(field.Type);
                        break;

                }
                reader.ReadFieldEnd();
            }
            
            reader.ReadStructEnd();
        }

        /// <summary>
        /// Writes fields in id order 1 to 7; ObjectId is written without a null check, so it must
        /// be set before calling, while a null DedupId or Description is simply left out.
        /// </summary>
        public void Serialize(ModelWriter writer, object x)
        {

            Alert instance = x as Alert;
            writer.WriteStructBegin(new ModelStruct());

            writer.WriteFieldBegin(new ModelField("objectId", 1, ModelType.Object));
            instance.ObjectId.Write(writer);
            writer.WriteFieldEnd();

            if (instance.DedupId != null)
            {
                writer.WriteFieldBegin(new ModelField("dedupId", 2, ModelType.String));
                writer.WriteString(instance.DedupId);
                writer.WriteFieldEnd();
            }

            // Only null is left out: an empty Description is still written as an empty string.
            if (instance.Description != null)
            {
                writer.WriteFieldBegin(new ModelField("description", 3, ModelType.String));
                writer.WriteString(instance.Description);
                writer.WriteFieldEnd();
            }

            writer.WriteFieldBegin(new ModelField("severity", 4, ModelType.UInt8));
            // Severity is narrowed to one byte, matching the UInt8 that case 4 of Deserialize
            // expects.
            writer.WriteByte((byte)instance.Severity);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("count", 5, ModelType.Int32));
            writer.WriteInt32(instance.Count);
            writer.WriteFieldEnd();

            // Named timestamp here while the property is LastReported; Deserialize matches id 6
            // and the DateTime type, not the name.
            writer.WriteFieldBegin(new ModelField("timestamp", 6, ModelType.DateTime));
            writer.WriteDateTime(instance.LastReported);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("notificationCount", 7, ModelType.Int32));
            writer.WriteInt32(instance.NotificationCount);
            writer.WriteFieldEnd();

            // This marker is what ends the read loop in Deserialize, and it must come before the
            // struct end.
            writer.WriteFieldStop();
            writer.WriteStructEnd();
        }
    }
}
