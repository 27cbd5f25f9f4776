/*
 * Reads and writes a CollectLogResponse whose only field, id 1, is AuthorizedLogs, a map of string
 * keys to string values. Each entry is written as key then value. Reading builds a fresh
 * Dictionary and replaces the property. A null map is left out on write, while an empty one is
 * sent with count zero.
 */
using System.Collections.Generic;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model.Serializer
{
    public class CollectLogResponseSerializer : IModelSerializer
    {
        public void Deserialize(ModelReader reader, object x)
        {
            var instance = x as CollectLogResponse;
            reader.ReadStructBegin();

            while (true)
            {
                var field = reader.ReadFieldBegin();
                if (field.Type == ModelType.Stop)
                {
                    break;
                }

                switch (field.Id)
                {
                    case 1:
                        if (field.Type == ModelType.Map)
                        {
                            // The map header's Count gives the number of pairs; each pair is two
                            // consecutive strings, so a count of 2 reads four strings.
                            var mapLogs = reader.ReadDictionaryBegin();
                            var logs = new Dictionary<string, string>();
                            for (int i = 0; i < mapLogs.Count; i++)
                            {
                                // Arguments are evaluated left to right, so the first string read
                                // becomes the key and the second the value, matching the write
                                // order; Dictionary.Add throws on a repeated key.
                                logs.Add(reader.ReadString(), reader.ReadString());
                            }
                            // Assigned before ReadDictionaryEnd; the property is replaced, not
                            // merged with any existing entries.
                            instance.AuthorizedLogs = logs;
                            reader.ReadDictionaryEnd();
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
            var instance = x as CollectLogResponse;
            writer.WriteStructBegin(new ModelStruct());

            if (instance.AuthorizedLogs != null)
            {
                writer.WriteFieldBegin(new ModelField("authorizedLogs", 1, ModelType.Map));
                // Key and value types are both declared String, and the count must match the
                // number of pairs written below.
                writer.WriteDictionaryBegin(new ModelDictionary(instance.AuthorizedLogs.Count, ModelType.String, ModelType.String));
                foreach (var log in instance.AuthorizedLogs)
                {
                    writer.WriteString(log.Key);
                    writer.WriteString(log.Value);
                }
                writer.WriteDictionaryEnd();
                writer.WriteFieldEnd();
            }

            writer.WriteFieldStop();
            writer.WriteStructEnd();
        }
    }
}
