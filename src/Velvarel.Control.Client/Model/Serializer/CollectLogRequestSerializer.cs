/*
 * Reads and writes a CollectLogRequest whose only field, id 1, is a counted collection of strings.
 * Deserialize builds a new Collection<string> from the counted entries and replaces Logs with it.
 * Serialize writes the field only when Logs is not null, so an empty collection goes out with
 * count zero while null sends nothing and leaves a reader's Logs as it was.
 */
using System.Collections.ObjectModel;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model.Serializer
{
    public class CollectLogRequestSerializer : IModelSerializer
    {
        public void Deserialize(ModelReader reader, object x)
        {
            // x must be a CollectLogRequest; for any other type the as-cast gives null and
            // assigning Logs would throw.
            var instance = x as CollectLogRequest;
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
                        if (field.Type == ModelType.Collection)
                         {
                             // The header's Count decides how many strings follow; a count of 3
                             // reads exactly three strings before the collection end.
                             var collectionLogs = reader.ReadCollectionBegin();
                             var logs = new Collection<string>();
                             for (int i = 0; i < collectionLogs.Count; i++)
                             {
                                 logs.Add(reader.ReadString());
                             }
                             // Logs is replaced whole, not appended to, so earlier content on the
                             // instance is dropped.
                             instance.Logs = logs;
                             reader.ReadCollectionEnd();
                         }
                         else
                         {
                             reader.Skip(field.Type);
                         }
                         break;
                    // Any other id, or field 1 with another type, is passed to reader.Skip.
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
            var instance = x as CollectLogRequest;
            writer.WriteStructBegin(new ModelStruct());

            if (instance.Logs != null)
             {
                 writer.WriteFieldBegin(new ModelField("logs", 1, ModelType.Collection));
                 // The count written here must equal the number of strings written next, since the
                 // reader reads exactly that many.
                 writer.WriteCollectionBegin(new ModelCollection(instance.Logs.Count, ModelType.Collection));
                 foreach (var log in instance.Logs)
                 {
                     writer.WriteString(log);
                 }
                 writer.WriteCollectionEnd();
                 writer.WriteFieldEnd();
             }

             // The stop marker ends the reader's field loop even when no field was written.
             writer.WriteFieldStop();
             writer.WriteStructEnd();
        }
    }
}
