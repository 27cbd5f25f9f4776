/*
 * Serves as the base for format readers: subclasses supply the begin and end markers for structs,
 * fields, lists, collections and dictionaries plus the primitive reads, and Skip uses them to step
 * over a value of any ModelType without keeping it. Callers pair each Begin with its End in
 * nesting order. Encoding defaults to UTF-8 without a byte order mark and can be replaced before
 * reading.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Velvarel.Core.Serialization
{
    /// <summary>
    /// Reads models from an underlying stream.
    /// </summary>
    public abstract class ModelReader : IDisposable
    {
        protected ModelReader(Stream stream)
        {
            Stream = stream;
            Encoding = new UTF8Encoding(false);
        }

        public Stream Stream { get; private set; }

        public Encoding Encoding { get; set; }

        public abstract ModelStruct ReadStructBegin();
        public abstract void ReadStructEnd();
        public abstract ModelField ReadFieldBegin();
        public abstract void ReadFieldEnd();
        public abstract ModelList ReadListBegin();
        public abstract void ReadListEnd();
        public abstract ModelCollection ReadCollectionBegin();
        public abstract void ReadCollectionEnd();
        public abstract ModelDictionary ReadDictionaryBegin();
        public abstract void ReadDictionaryEnd();
        public abstract bool ReadBoolean();
        public abstract byte ReadByte();
        public abstract byte[] ReadBytes();
        public abstract char ReadChar();
        public abstract char[] ReadChars();
        public abstract DateTime ReadDateTime();
        public abstract decimal ReadDecimal();
        public abstract double ReadDouble();
        public abstract short ReadInt16();
        public abstract int ReadInt32();
        public abstract long ReadInt64();
        public abstract sbyte ReadSByte();
        public abstract float ReadSingle();
        public abstract string ReadString();
        public abstract ushort ReadUInt16();
        public abstract uint ReadUInt32();
        public abstract ulong ReadUInt64();
        public abstract IPEndPoint ReadIPEndPoint();
        public abstract Guid ReadGuid();

        /// <summary>
        /// Reads past a value of the specified type (an unknown or unexpected field).
        /// </summary>
        public void Skip(ModelType type)
        {
            // Several types are skipped through a read of another type of the same width (unsigned
            // through signed, Single through Int32, Double and DateTime through Int64, Char and
            // String through ReadBytes), which holds only if the subclass encodes each grouped
            // type in the same bytes as that read.
            switch (type)
            {
                // A stop marker carries no payload.
                case ModelType.Stop:
                    break;
                case ModelType.Boolean:
                    ReadBoolean();
                    break;
                case ModelType.Byte:
                case ModelType.SByte:
                    ReadByte();
                    break;
                case ModelType.Int16:
                case ModelType.UInt16:
                    ReadInt16();
                    break;
                case ModelType.Int32:
                case ModelType.UInt32:
                case ModelType.Single:
                    ReadInt32();
                    break;
                case ModelType.Int64:
                case ModelType.UInt64:
                case ModelType.Double:
                case ModelType.DateTime:
                    ReadInt64();
                    break;
                case ModelType.Decimal:
                    ReadDecimal();
                    break;
                case ModelType.Char:
                case ModelType.String:
                case ModelType.Bytes:
                    ReadBytes();
                    break;
                case ModelType.Guid:
                    ReadGuid();
                    break;
                case ModelType.IPEndPoint:
                    ReadIPEndPoint();
                    break;
                case ModelType.Struct:
                    // Fields are read until a Stop field, and each field's value is skipped by
                    // recursion, so nested structs, lists and maps are stepped over at any depth.
                    ReadStructBegin();
                    while (true)
                    {
                        ModelField field = ReadFieldBegin();
                        if (field.Type == ModelType.Stop)
                            break;

                        Skip(field.Type);
                        ReadFieldEnd();
                    }

                    ReadStructEnd();
                    break;
                case ModelType.List:
                    // With a count of 0 only the begin and end markers are read.
                    ModelList list = ReadListBegin();
                    for (int i = 0; i < list.Count; ++i)
                        Skip(list.Type);

                    ReadListEnd();
                    break;
                case ModelType.Collection:
                    ModelCollection collection = ReadCollectionBegin();
                    for (int i = 0; i < collection.Count; ++i)
                        Skip(collection.Type);

                    ReadCollectionEnd();
                    break;
                case ModelType.Map:
                    // Keys and values alternate per entry: a count of 2 skips key, value, key,
                    // value.
                    ModelDictionary map = ReadDictionaryBegin();
                    for (int i = 0; i < map.Count; ++i)
                    {
                        Skip(map.Key);
                        Skip(map.Value);
                    }

                    ReadDictionaryEnd();
                    break;
                default:
                    // The width of an unknown type cannot be known, so the stream cannot be kept
                    // aligned and reading stops with an exception.
                    throw new InvalidDataException(string.Format("Cannot skip a value of unknown type {0}.", type));
            }
        }

        public virtual void Dispose()
        {
        }
    }
}
