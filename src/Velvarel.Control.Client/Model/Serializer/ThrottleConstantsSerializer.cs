/*
 * Converts ThrottleConstants to and from the model format as a tagged struct holding five
 * settings. Ids 1, 4 and 7 are 64-bit integers, id 2 is a 32-bit integer and id 6 is a double.
 * Serialize writes them in that id order followed by a stop marker, and Deserialize reads until it
 * reaches the marker. The const members of ThrottleConstants are not part of the stream.
 */
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model.Serializer
{
    /// <summary>
    /// Represents a throttle constants serializer.
    /// </summary>
    public class ThrottleConstantsSerializer : IModelSerializer
    {
        public void Deserialize(ModelReader reader, object x)
        {
            var obj = x as ThrottleConstants;

            reader.ReadStructBegin();
            // The loop ends only on a Stop field. Absent fields leave the object untouched, so a
            // ThrottleConstants built by its constructor keeps 104857600 bytes per virtual node
            // and 100 minimum virtual nodes unless ids 1 and 2 are present.
            while (true)
            {
                var field = reader.ReadFieldBegin();
                if (field.Type == ModelType.Stop)
                    break;

                // A field whose id is unknown, or whose type does not match the expected one, is
                // skipped, which keeps the reader positioned at the next field.
                switch (field.Id)
                {
                    case 1:
                        if (field.Type == (ModelType.I64))
                        {
                            obj.BytesPerVirtualNode = reader.ReadInt64();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 2:
                        if (field.Type == (ModelType.I32))
                        {
                            // Id 2 is the only 32-bit field; if it arrives as I64 it is skipped,
                            // not narrowed.
                            obj.MinimumVirtualNodes = reader.ReadInt32();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 4:
                        if (field.Type == (ModelType.I64))
                        {
                            obj.MinimumBitRate = reader.ReadInt64();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 6:
                        if (field.Type == (ModelType.Double))
                        {
                            // The double is read as is; nothing here checks its sign or range.
                            obj.BpsPerContributionByte = reader.ReadDouble();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 7:
                        if (field.Type == (ModelType.I64))
                        {
                            obj.MinimumPledge = reader.ReadInt64();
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
            var obj = x as ThrottleConstants;

            writer.WriteStructBegin(new ModelStruct());

            writer.WriteFieldBegin(new ModelField("BytesPerVirtualNode", 1, ModelType.I64));
            writer.WriteInt64(obj.BytesPerVirtualNode);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("MinimumVirtualNodes", 2, ModelType.I32));
            writer.WriteInt32(obj.MinimumVirtualNodes);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("MinimumBitRate", 4, ModelType.I64));
            writer.WriteInt64(obj.MinimumBitRate);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("BpsPerContributionByte", 6, ModelType.Double));
            writer.WriteDouble(obj.BpsPerContributionByte);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("MinimumPledge", 7, ModelType.I64));
            writer.WriteInt64(obj.MinimumPledge);
            writer.WriteFieldEnd();

            // Writes the Stop marker that the Deserialize loop waits for.
            writer.WriteFieldStop();
            writer.WriteStructEnd();
        }
    }
}
