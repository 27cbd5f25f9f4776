/*
 * Reads and writes FreePolicyConfigSettings as numbered fields: the quotas, per-credit storage,
 * free-storage caps and maximum contribution as UInt64, and the training period as Int32. Ids 1 to
 * 4 and 7 to 11 are used; neither method uses 5 or 6. Serialize writes all nine fields
 * unconditionally in id order, then the stop marker. Deserialize matches by id and type and skips
 * the rest; field 3, MinimumContributionRequired, is written but skipped when read, so the
 * instance keeps the value it already held.
 */
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model.Serializer
{
    public class FreePolicyConfigSettingsSerializer : IModelSerializer
    {
        public void Deserialize(ModelReader reader, object x)
        {
            // x must be a FreePolicyConfigSettings; for another type the as-cast gives null and
            // the first matched field would throw on assignment.
            var instance = x as FreePolicyConfigSettings;
            reader.ReadStructBegin();

            while (true)
            {
                var field = reader.ReadFieldBegin();
                if (field.Type == ModelType.Stop)
                {
                    break;
                }

                // Each case checks the field's declared type before reading, so a value sent with
                // another type is skipped and the property keeps its current value.
                switch (field.Id)
                { 
                    case 1:
                        if(field.Type == ModelType.UInt64)
                        {
                            instance.BaseQuotaWhenNotContributing = reader.ReadUInt64();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 2:
                        if (field.Type == ModelType.UInt64)
                        {
                            instance.BaseQuotaWhenContributing = reader.ReadUInt64();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    // There is no type test here: any field 3 is passed to reader.Skip.
                    case 3:
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 4:
                        // Training period is the only Int32 value; a UInt64 sent under id 4 would
                        // be skipped and leave the old value.
                        if (field.Type == ModelType.Int32)
                        {
                            instance.FreeAccountTrainingPeriod = reader.ReadInt32();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 7:
                        if (field.Type == ModelType.UInt64)
                        {
                            instance.StoragePerCreditWhenContributing = reader.ReadUInt64();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 8:
                        if (field.Type == ModelType.UInt64)
                        {
                            instance.StoragePerCreditWhenNotContributing = reader.ReadUInt64();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 9:
                        if (field.Type == ModelType.UInt64)
                        {
                            instance.MaxFreeStorageWhenContributing = reader.ReadUInt64();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 10:
                        if (field.Type == ModelType.UInt64)
                        {
                            instance.MaxFreeStorageWhenNotContributing = reader.ReadUInt64();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 11:
                        if (field.Type == ModelType.UInt64)
                        {
                            instance.MaximumContributionAllowed = reader.ReadUInt64();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    // Ids 5 and 6 have no case and go to default, as does any id above 11.
                    default:
                        reader.Skip(field.Type);
                        break;
                }
                reader.ReadFieldEnd();
            }

            // The struct end is read only after the loop has consumed the stop marker.
            reader.ReadStructEnd();
        }

        public void Serialize(ModelWriter writer, object x)
        {
            var instance = x as FreePolicyConfigSettings;
            writer.WriteStructBegin(new ModelStruct());

            
            // The field names written are the property names; Deserialize matches only id and
            // type, so the names do not affect reading.
            writer.WriteFieldBegin(new ModelField("BaseQuotaWhenNotContributing", 1, ModelType.UInt64));
            writer.WriteUInt64(instance.BaseQuotaWhenNotContributing);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("BaseQuotaWhenContributing", 2, ModelType.UInt64));
            writer.WriteUInt64(instance.BaseQuotaWhenContributing);
            writer.WriteFieldEnd();

            // Written with type UInt64, while case 3 of Deserialize skips this field whatever its
            // type.
            writer.WriteFieldBegin(new ModelField("MinimumContributionRequired", 3, ModelType.UInt64));
            writer.WriteUInt64(instance.MinimumContributionRequired);
            writer.WriteFieldEnd();

            // The Int32 type must match case 4 in Deserialize; changing one without the other
            // makes the reader skip the value.
            writer.WriteFieldBegin(new ModelField("FreeAccountTrainingPeriod", 4, ModelType.Int32));
            writer.WriteInt32(instance.FreeAccountTrainingPeriod);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("StoragePerCreditWhenContributing", 7, ModelType.UInt64));
            writer.WriteUInt64(instance.StoragePerCreditWhenContributing);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("StoragePerCreditWhenNotContributing", 8, ModelType.UInt64));
            writer.WriteUInt64(instance.StoragePerCreditWhenNotContributing);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("MaxFreeStorageWhenContributing", 9, ModelType.UInt64));
            writer.WriteUInt64(instance.MaxFreeStorageWhenContributing);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("MaxFreeStorageWhenNotContributing", 10, ModelType.UInt64));
            writer.WriteUInt64(instance.MaxFreeStorageWhenNotContributing);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("MaximumContributionAllowed", 11, ModelType.UInt64));
            writer.WriteUInt64(instance.MaximumContributionAllowed);
            writer.WriteFieldEnd();
            
            // Ends the field list that Deserialize loops over.
            writer.WriteFieldStop();
            writer.WriteStructEnd();
        }
    }
}
