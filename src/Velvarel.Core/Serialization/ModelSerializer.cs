/*
 * Maps .NET objects to the model format by reflection: GetModelType classifies a type, WriteValue
 * and ReadValue dispatch on that class, and structs, lists and maps recurse back through them.
 * Serialize and Deserialize each open a binary writer or reader on the stream for a single root
 * object and dispose it afterwards; Deserialize fills the given instance instead of creating one.
 * A serializer registered through AddTypeSerializer replaces the built-in handling for its exact
 * type, and the registry is shared under a lock. Struct field ids come from property order, so
 * writer and reader need the same set of properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;

namespace Velvarel.Core.Serialization
{
    /// <summary>
    /// Serializes models in the binary model format. A type uses, in this order, the serializer
    /// registered for it, its own <see cref="IModelSerializable"/> implementation, or its readable and
    /// writable public properties (without <see cref="ModelIgnoreAttribute"/>), numbered from 1 in name order.
    /// Lists and dictionaries are written element by element.
    /// </summary>
    public class ModelSerializer
    {
        /// <summary>
        /// Matched by exact type only; callers unwrap Nullable and enum types before looking up
        /// here.
        /// </summary>
        private static readonly Dictionary<Type, ModelType> PrimitiveTypes = new Dictionary<Type, ModelType>
        {
            { typeof(bool), ModelType.Boolean },
            { typeof(byte), ModelType.Byte },
            { typeof(sbyte), ModelType.SByte },
            { typeof(short), ModelType.Int16 },
            { typeof(ushort), ModelType.UInt16 },
            { typeof(int), ModelType.Int32 },
            { typeof(uint), ModelType.UInt32 },
            { typeof(long), ModelType.Int64 },
            { typeof(ulong), ModelType.UInt64 },
            { typeof(float), ModelType.Single },
            { typeof(double), ModelType.Double },
            { typeof(decimal), ModelType.Decimal },
            { typeof(char), ModelType.Char },
            { typeof(string), ModelType.String },
            { typeof(byte[]), ModelType.Bytes },
            { typeof(DateTime), ModelType.DateTime },
            { typeof(Guid), ModelType.Guid },
            { typeof(IPEndPoint), ModelType.IPEndPoint },
        };

        /// <summary>
        /// Keyed by exact type; a second registration for the same type replaces the first.
        /// </summary>
        private readonly Dictionary<Type, IModelSerializer> serializers = new Dictionary<Type, IModelSerializer>();

        public void AddTypeSerializer(Type type, IModelSerializer serializer)
        {
            lock (serializers)
            {
                serializers[type] = serializer;
            }
        }

        public void Serialize(Stream stream, object instance)
        {
            using (var writer = new ModelBinaryWriter(stream))
            {
                // The root is written with its runtime type, not a declared one.
                WriteValue(writer, instance.GetType(), instance);
            }
        }

        public void Deserialize(Stream stream, object instance)
        {
            using (var reader = new ModelBinaryReader(stream))
            {
                Type type = instance.GetType();
                // Populate fills the caller's object, so the root does not need a public
                // parameterless constructor.
                Populate(reader, type, GetModelType(type), instance);
            }
        }

        private IModelSerializer FindSerializer(Type type)
        {
            IModelSerializer serializer;
            lock (serializers)
            {
                serializers.TryGetValue(type, out serializer);
            }

            return serializer;
        }

        private static Type GetInterface(Type type, Type genericInterface)
        {
            // GetInterfaces does not list the type itself, so an interface such as
            // IDictionary<string, int> has to be matched here.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == genericInterface)
                return type;

            // When several constructed forms match, the first one GetInterfaces returns is used.
            return type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == genericInterface);
        }

        private static ModelType GetModelType(Type type)
        {
            // Nullable and enum types are reduced first, so int? and an int-based enum both
            // classify as Int32.
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
                type = Enum.GetUnderlyingType(type);

            ModelType modelType;
            if (PrimitiveTypes.TryGetValue(type, out modelType))
                return modelType;

            // Dictionaries are tested before enumerables because a generic dictionary is also an
            // IEnumerable of its entries; string and byte[] are enumerable too but were already
            // matched as primitives.
            if (typeof(IModelSerializable).IsAssignableFrom(type))
                return ModelType.Struct;

            if (GetInterface(type, typeof(IDictionary<,>)) != null)
                return ModelType.Map;

            // Any other type, including plain classes and structs, is written as a struct of its
            // properties.
            return GetInterface(type, typeof(IEnumerable<>)) != null ? ModelType.List : ModelType.Struct;
        }

        private static IEnumerable<PropertyInfo> GetProperties(Type type)
        {
            // Ids follow ordinal name order, where upper case sorts before lower: Name, Age and
            // age get Age=1, Name=2, age=3, and adding or renaming a property shifts the ids of
            // those after it.
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && !p.IsDefined(typeof(ModelIgnoreAttribute), true))
                .OrderBy(p => p.Name, StringComparer.Ordinal);
        }

        private void WriteValue(ModelWriter writer, Type type, object value)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
            {
                type = Enum.GetUnderlyingType(type);
                // The boxed enum is converted to its underlying type so it matches the primitive
                // case chosen below.
                value = Convert.ChangeType(value, type);
            }

            ModelType modelType = GetModelType(type);
            // Registered serializers are looked up here only for list and map types; struct types
            // are looked up by runtime type in WriteStruct, and primitives never use one.
            IModelSerializer serializer = modelType == ModelType.Map || modelType == ModelType.List ? FindSerializer(type) : null;
            if (serializer != null)
            {
                serializer.Serialize(writer, value);
                return;
            }

            switch (modelType)
            {
                case ModelType.Boolean: writer.WriteBoolean((bool)value); break;
                case ModelType.Byte: writer.WriteByte((byte)value); break;
                case ModelType.SByte: writer.WriteSByte((sbyte)value); break;
                case ModelType.Int16: writer.WriteInt16((short)value); break;
                case ModelType.UInt16: writer.WriteUInt16((ushort)value); break;
                case ModelType.Int32: writer.WriteInt32((int)value); break;
                case ModelType.UInt32: writer.WriteUInt32((uint)value); break;
                case ModelType.Int64: writer.WriteInt64((long)value); break;
                case ModelType.UInt64: writer.WriteUInt64((ulong)value); break;
                case ModelType.Single: writer.WriteSingle((float)value); break;
                case ModelType.Double: writer.WriteDouble((double)value); break;
                case ModelType.Decimal: writer.WriteDecimal((decimal)value); break;
                case ModelType.Char: writer.WriteChar((char)value); break;
                // Null strings and byte arrays are written empty, so they read back as empty
                // rather than null.
                case ModelType.String: writer.WriteString((string)value ?? string.Empty); break;
                case ModelType.Bytes: writer.WriteBytes((byte[])value ?? new byte[0]); break;
                case ModelType.DateTime: writer.WriteDateTime((DateTime)value); break;
                case ModelType.Guid: writer.WriteGuid((Guid)value); break;
                case ModelType.IPEndPoint: writer.WriteIPEndPoint((IPEndPoint)value); break;
                case ModelType.Map: WriteMap(writer, type, (IEnumerable)value); break;
                case ModelType.List: WriteList(writer, type, (IEnumerable)value); break;
                default: WriteStruct(writer, type, value); break;
            }
        }

        private void WriteList(ModelWriter writer, Type type, IEnumerable value)
        {
            Type elementType = GetInterface(type, typeof(IEnumerable<>)).GetGenericArguments()[0];
            // Enumerated once into a list so the count can go into the header before the items.
            var items = value.Cast<object>().ToList();

            // Every item is written with the declared element type, not its runtime type.
            writer.WriteListBegin(new ModelList(items.Count, GetModelType(elementType)));
            foreach (object item in items)
                WriteValue(writer, elementType, item);

            writer.WriteListEnd();
        }

        private void WriteMap(ModelWriter writer, Type type, IEnumerable value)
        {
            Type[] types = GetInterface(type, typeof(IDictionary<,>)).GetGenericArguments();
            var entries = value.Cast<object>().ToList();

            writer.WriteDictionaryBegin(new ModelDictionary(entries.Count, GetModelType(types[0]), GetModelType(types[1])));
            foreach (object entry in entries)
            {
                // Key and Value are read by reflection from each enumerated entry, a KeyValuePair
                // for generic dictionaries.
                Type entryType = entry.GetType();
                WriteValue(writer, types[0], entryType.GetProperty("Key").GetValue(entry, null));
                WriteValue(writer, types[1], entryType.GetProperty("Value").GetValue(entry, null));
            }

            writer.WriteDictionaryEnd();
        }

        private void WriteStruct(ModelWriter writer, Type type, object value)
        {
            // Registered serializers and IModelSerializable instances write their own output, and
            // nothing is written around it here.
            IModelSerializer serializer = value == null ? null : FindSerializer(value.GetType());
            if (serializer != null)
            {
                serializer.Serialize(writer, value);
                return;
            }

            if (value is IModelSerializable)
            {
                ((IModelSerializable)value).Write(writer);
                return;
            }

            // A null value still produces a struct, made of only its begin, stop and end markers,
            // so it reads back as no fields.
            writer.WriteStructBegin(new ModelStruct(type.Name));
            if (value != null)
            {
                short id = 0;
                foreach (PropertyInfo property in GetProperties(type))
                {
                    // The id advances before the null check, so a skipped property keeps its
                    // number: with A, B and C and B null, ids 1 and 3 are written.
                    ++id;
                    object propertyValue = property.GetValue(value, null);
                    if (propertyValue == null)
                        continue;

                    writer.WriteFieldBegin(new ModelField(property.Name, id, GetModelType(property.PropertyType)));
                    WriteValue(writer, property.PropertyType, propertyValue);
                    writer.WriteFieldEnd();
                }
            }

            writer.WriteFieldStop();
            writer.WriteStructEnd();
        }

        private object ReadValue(ModelReader reader, Type type, ModelType modelType)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
                return Enum.ToObject(type, ReadValue(reader, Enum.GetUnderlyingType(type), modelType));

            switch (modelType)
            {
                case ModelType.Boolean: return reader.ReadBoolean();
                case ModelType.Byte: return reader.ReadByte();
                case ModelType.SByte: return reader.ReadSByte();
                case ModelType.Int16: return reader.ReadInt16();
                case ModelType.UInt16: return reader.ReadUInt16();
                case ModelType.Int32: return reader.ReadInt32();
                case ModelType.UInt32: return reader.ReadUInt32();
                case ModelType.Int64: return reader.ReadInt64();
                case ModelType.UInt64: return reader.ReadUInt64();
                case ModelType.Single: return reader.ReadSingle();
                case ModelType.Double: return reader.ReadDouble();
                case ModelType.Decimal: return reader.ReadDecimal();
                case ModelType.Char: return reader.ReadChar();
                case ModelType.String: return reader.ReadString();
                case ModelType.Bytes: return reader.ReadBytes();
                case ModelType.DateTime: return reader.ReadDateTime();
                case ModelType.Guid: return reader.ReadGuid();
                case ModelType.IPEndPoint: return reader.ReadIPEndPoint();
            }

            // Arrays cannot grow, so elements are read into a List<T> and then copied into an
            // array of exactly the count read.
            if (type.IsArray && modelType == ModelType.List && FindSerializer(type) == null)
            {
                var items = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type.GetElementType()));
                ReadList(reader, type, items);
                Array array = Array.CreateInstance(type.GetElementType(), items.Count);
                items.CopyTo(array, 0);
                return array;
            }

            // When no instance can be made, the value is still skipped so the reader stays aligned
            // with the stream, and null is returned.
            object instance = CreateInstance(type, modelType);
            if (instance == null)
            {
                reader.Skip(modelType);
                return null;
            }

            return Populate(reader, type, modelType, instance);
        }

        private static object CreateInstance(Type type, ModelType modelType)
        {
            // Interface list types become List<T> and interface map types become Dictionary<K,V>,
            // using the generic arguments of the matched interface.
            if (type.IsInterface && modelType == ModelType.List)
                return Activator.CreateInstance(typeof(List<>).MakeGenericType(GetInterface(type, typeof(IEnumerable<>)).GetGenericArguments()));

            if (type.IsInterface && modelType == ModelType.Map)
                return Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(GetInterface(type, typeof(IDictionary<,>)).GetGenericArguments()));

            // Only public parameterless constructors count; value types can always be created by
            // Activator.
            if (type.IsInterface || type.IsAbstract || (!type.IsValueType && type.GetConstructor(Type.EmptyTypes) == null))
                return null;

            return Activator.CreateInstance(type);
        }

        private object Populate(ModelReader reader, Type type, ModelType modelType, object instance)
        {
            // The order is a serializer registered for the declared type, then IModelSerializable,
            // then IList lists, other enumerables, maps, and finally properties.
            IModelSerializer serializer = FindSerializer(type);
            if (serializer != null)
                serializer.Deserialize(reader, instance);
            else if (instance is IModelSerializable)
                ((IModelSerializable)instance).Read(reader);
            else if (modelType == ModelType.List && instance is IList)
                ReadList(reader, type, (IList)instance);
            else if (modelType == ModelType.List)
                ReadCollection(reader, type, instance);
            else if (modelType == ModelType.Map)
                ReadMap(reader, type, (IDictionary)instance);
            else
                ReadStruct(reader, type, instance);

            return instance;
        }

        private void ReadList(ModelReader reader, Type type, IList list)
        {
            // Items are added to whatever the list already holds; it is not cleared first.
            Type elementType = GetInterface(type, typeof(IEnumerable<>)).GetGenericArguments()[0];
            ModelList header = reader.ReadListBegin();
            for (int i = 0; i < header.Count; ++i)
                list.Add(ReadValue(reader, elementType, header.Type));

            reader.ReadListEnd();
        }

        private void ReadCollection(ModelReader reader, Type type, object collection)
        {
            Type elementType = GetInterface(type, typeof(IEnumerable<>)).GetGenericArguments()[0];
            // Enumerables that are not IList are read into a temporary List<T> and then added one
            // by one through ICollection<T>.Add by reflection.
            var items = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
            ReadList(reader, type, items);
            MethodInfo add = GetInterface(type, typeof(ICollection<>)).GetMethod("Add");
            foreach (object item in items)
                add.Invoke(collection, new[] { item });
        }

        private void ReadMap(ModelReader reader, Type type, IDictionary map)
        {
            Type[] types = GetInterface(type, typeof(IDictionary<,>)).GetGenericArguments();
            ModelDictionary header = reader.ReadDictionaryBegin();
            for (int i = 0; i < header.Count; ++i)
            {
                object key = ReadValue(reader, types[0], header.Key);
                // The indexer is used, so a repeated key keeps its last value instead of throwing.
                map[key] = ReadValue(reader, types[1], header.Value);
            }

            reader.ReadDictionaryEnd();
        }

        private void ReadStruct(ModelReader reader, Type type, object instance)
        {
            // Built by the same GetProperties as the writer, so field ids line up with positions
            // in this array.
            PropertyInfo[] properties = GetProperties(type).ToArray();

            reader.ReadStructBegin();
            while (true)
            {
                ModelField field = reader.ReadFieldBegin();
                if (field.Type == ModelType.Stop)
                    break;

                // A field is skipped when its id has no property, such as id 5 on a type with four
                // properties, or when its type differs, such as a property changed from int
                // (Int32) to long (Int64); properties absent from the stream keep their current
                // values.
                PropertyInfo property = field.Id > 0 && field.Id <= properties.Length ? properties[field.Id - 1] : null;
                if (property != null && GetModelType(property.PropertyType) == field.Type)
                    property.SetValue(instance, ReadValue(reader, property.PropertyType, field.Type), null);
                else
                    reader.Skip(field.Type);

                reader.ReadFieldEnd();
            }

            reader.ReadStructEnd();
        }
    }
}
