/*
 * Converts ThrottleRates to and from the model format as a tagged struct of six 64-bit integers
 * with ids 1 through 6: upload rate and burst, download rate and burst, concurrent requests and
 * queue limit. Serialize writes them in id order and closes with a stop marker. Deserialize reads
 * until that marker and assigns each field only when its type is I64. The values are transferred
 * as given, and the derivation in GetThrottleRates is not re-run on either side.
 */
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model.Serializer
{
    public class ThrottleRatesSerializer : IModelSerializer
    {
        public void Deserialize(ModelReader reader, object x)
        {
            var obj = x as ThrottleRates;

            reader.ReadStructBegin();

            // Missing ids leave the matching property at its current value. For a freshly
            // constructed ThrottleRates that value is 0, since the class declares no constructor.
            while (true)
            {
                var field = reader.ReadFieldBegin();
                if (field.Type == ModelType.Stop)
                {
                    break;
                }

                // Unknown ids and type mismatches go to Skip, so streams carrying extra or
                // differently typed fields can still be read without losing alignment.
                switch (field.Id)
                {
                    case 1:
                        if (field.Type == (ModelType.I64))
                        {
                            obj.UploadBitRate = reader.ReadInt64();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 2:
                        if (field.Type == (ModelType.I64))
                        {
                            obj.UploadBurstSize = reader.ReadInt64();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 3:
                        if (field.Type == (ModelType.I64))
                        {
                            obj.DownloadBitRate = reader.ReadInt64();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 4:
                        if (field.Type == (ModelType.I64))
                        {
                            obj.DownloadBurstSize = reader.ReadInt64();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 5:
                        if (field.Type == (ModelType.I64))
                        {
                            // ConcurrentRequests is a count, yet it travels as I64 like the rates;
                            // if it arrives as I32 it is skipped.
                            obj.ConcurrentRequests = reader.ReadInt64();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 6:
                        if (field.Type == (ModelType.I64))
                        {
                            obj.QueueLimit = reader.ReadInt64();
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
                // Each field, whether consumed or skipped, is closed before the next one is read.
                reader.ReadFieldEnd();
            }
            reader.ReadStructEnd();
        }

        public void Serialize(ModelWriter writer, object x)
        {
            var obj = x as ThrottleRates;

            writer.WriteStructBegin(new ModelStruct());

            // Field ids and types here must stay in step with the cases above; changing only one
            // side would make the reader skip that value.
            writer.WriteFieldBegin(new ModelField("UploadBitRate", 1, ModelType.I64));
            writer.WriteInt64(obj.UploadBitRate);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("UploadBurstSize", 2, ModelType.I64));
            writer.WriteInt64(obj.UploadBurstSize);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("DownloadBitRate", 3, ModelType.I64));
            writer.WriteInt64(obj.DownloadBitRate);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("DownloadBurstSize", 4, ModelType.I64));
            writer.WriteInt64(obj.DownloadBurstSize);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("ConcurrentRequests", 5, ModelType.I64));
            writer.WriteInt64(obj.ConcurrentRequests);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("QueueLimit", 6, ModelType.I64));
            writer.WriteInt64(obj.QueueLimit);
            writer.WriteFieldEnd();

            // The stop marker ends the Deserialize loop.
            writer.WriteFieldStop();
            writer.WriteStructEnd();
        }

    }
}
