/*
 * Small value carriers that describe serialized shapes: a field's name, numeric id and type; a
 * collection's element count and element type; and a struct's name. ModelBinaryWriter writes a
 * field's type and id and a collection's type and count, but writes nothing for a struct's name.
 */
namespace Velvarel.Core.Serialization
{
    // Information about a named field/element/key/value.
    public struct ModelField
    {
        public ModelField(string name, short id, ModelType type)
            : this()
        {
            this.Name = name;
            this.Id = id;
            this.Type = type;
        }

        public string Name { get; set; }
        public short Id { get; set; }
        public ModelType Type { get; set; }
    }

    // Information about a element (list/hashtable/dictionary).
    public struct ModelCollection
    {
        public ModelCollection(int count, ModelType type)
            : this()
        {
            this.Count = count;
            this.Type = type;
        }

        public int Count { get; set; }
        public ModelType Type { get; set; }
    }

    // Information about a struct type.
    public struct ModelStruct
    {
        public ModelStruct(string name)
            : this()
        {
            this.Name = name;
        }

        public string Name { get; set; }
    }
}
