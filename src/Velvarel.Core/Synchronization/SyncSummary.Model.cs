/*
 * Reads and writes a summary as a model struct with one string field, id 1, that holds the
 * summary's JSON. Write emits that field followed by a Stop, and Read picks it out of whatever
 * fields the struct contains.
 */
using Velvarel.Core.Json;
using Velvarel.Core.Serialization;

namespace Velvarel.Core.Synchronization
{
    /// <summary>
    /// The binary model form of a summary (sync calls to cloud control): its JSON, as the folder metadata keeps it.
    /// </summary>
    public partial class SyncSummary : IModelSerializable
    {
        public void Read(ModelReader reader)
        {
            reader.ReadStructBegin();
            while (true)
            {
                // Fields are read until a Stop field. Any field other than a string with id 1 is
                // skipped, so extra fields do not break reading.
                var field = reader.ReadFieldBegin();
                if (field.Type == ModelType.Stop)
                    break;

                if (field.Id == 1 && field.Type == ModelType.String)
                {
                    // Read runs on an existing instance, so the maps of the deserialized copy are
                    // moved into this one. If field 1 is absent, the maps stay as they were.
                    var copy = JsonUtil.Deserialize<SyncSummary>(reader.ReadString());
                    this.replicaMap = copy.replicaMap;
                    this.rangeMap = copy.rangeMap;
                }
                else
                {
                    reader.Skip(field.Type);
                }

                reader.ReadFieldEnd();
            }
            reader.ReadStructEnd();
        }

        public void Write(ModelWriter writer)
        {
            writer.WriteStructBegin(new ModelStruct());
            writer.WriteFieldBegin(new ModelField("summary", 1, ModelType.String));
            writer.WriteString(JsonUtil.Serialize(this));
            writer.WriteFieldEnd();
            writer.WriteFieldStop();
            writer.WriteStructEnd();
        }
    }
}
