/*
 * Round-trips data through the project's model serialization. Sample writes and reads itself field
 * by field with ModelWriter and ModelReader. Each field is tagged with a name, an id and a type,
 * and the struct ends with a stop field. RoundTrip sends a Sample through the binary writer and
 * reader over one stream and checks that every byte is consumed. Other tests cover skipping a
 * field the reader does not know, JSON for an IPv6 endpoint, and ModelSerializer both on a
 * property model and with a serializer registered for Sample.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Velvarel.Core;
using Velvarel.Core.Json;
using Velvarel.Core.Serialization;
using Xunit;

namespace Velvarel.Tests
{
    public class SerializationTests
    {
        // A small model written the way the project's serializers write theirs.
        private class Sample
        {
            public int Number;
            public string Text;
            public OverlayId Id;
            /// <summary>
            /// Both collections start empty because Read adds to them rather than replacing them,
            /// so reading into a used Sample would append to what is already there.
            /// </summary>
            public List<ulong> Values = new List<ulong>();
            public Dictionary<string, long> Map = new Dictionary<string, long>();
            public IPEndPoint EndPoint;
            public DateTime Time;

            /// <summary>
            /// Each field is written as begin, value, end, and a stop marker closes the struct.
            /// withUnknownField inserts field 99 between fields 1 and 2, so the reader meets it in
            /// the middle of the struct.
            /// </summary>
            public void Write(ModelWriter writer, bool withUnknownField)
            {
                writer.WriteStructBegin(new ModelStruct());
                writer.WriteFieldBegin(new ModelField("number", 1, ModelType.Int32));
                writer.WriteInt32(Number);
                writer.WriteFieldEnd();
                if (withUnknownField)
                {
                    // Declared as Struct type, with an OverlayId's own encoding as the payload.
                    // Read has no case for id 99, so this field goes through Skip.
                    writer.WriteFieldBegin(new ModelField("unknown", 99, ModelType.Struct));
                    new OverlayId(new byte[20]).Write(writer);
                    writer.WriteFieldEnd();
                }

                writer.WriteFieldBegin(new ModelField("text", 2, ModelType.String));
                writer.WriteString(Text);
                writer.WriteFieldEnd();
                writer.WriteFieldBegin(new ModelField("id", 3, ModelType.Id));
                Id.Write(writer);
                writer.WriteFieldEnd();
                writer.WriteFieldBegin(new ModelField("values", 4, ModelType.List));
                // The list header carries the count and element type, and Read uses the count to
                // know how many values follow.
                writer.WriteListBegin(new ModelList(Values.Count, ModelType.UInt64));
                foreach (var value in Values)
                    writer.WriteUInt64(value);
                writer.WriteListEnd();
                writer.WriteFieldEnd();
                writer.WriteFieldBegin(new ModelField("map", 5, ModelType.Map));
                // The header records the count and the key and value types. Entries are written
                // key then value, which is the order Read pulls them in.
                writer.WriteDictionaryBegin(new ModelDictionary(Map.Count, ModelType.String, ModelType.Int64));
                foreach (var pair in Map)
                {
                    writer.WriteString(pair.Key);
                    writer.WriteInt64(pair.Value);
                }
                writer.WriteDictionaryEnd();
                writer.WriteFieldEnd();
                writer.WriteFieldBegin(new ModelField("endPoint", 6, ModelType.IPEndPoint));
                writer.WriteIPEndPoint(EndPoint);
                writer.WriteFieldEnd();
                writer.WriteFieldBegin(new ModelField("time", 7, ModelType.DateTime));
                writer.WriteDateTime(Time);
                writer.WriteFieldEnd();
                writer.WriteFieldStop();
                writer.WriteStructEnd();
            }

            /// <summary>
            /// Reads fields until one of type Stop arrives and dispatches on the field id rather
            /// than on position. Unknown ids fall through to Skip, so the struct is still read to
            /// its end.
            /// </summary>
            public void Read(ModelReader reader)
            {
                reader.ReadStructBegin();
                while (true)
                {
                    var field = reader.ReadFieldBegin();
                    if (field.Type == ModelType.Stop)
                        break;

                    switch (field.Id)
                    {
                        case 1: Number = reader.ReadInt32(); break;
                        case 2: Text = reader.ReadString(); break;
                        case 3: Id.Read(reader); break;
                        case 4:
                            var list = reader.ReadListBegin();
                            for (int i = 0; i < list.Count; i++)
                                Values.Add(reader.ReadUInt64());
                            reader.ReadListEnd();
                            break;
                        case 5:
                            var map = reader.ReadDictionaryBegin();
                            for (int i = 0; i < map.Count; i++)
                                Map.Add(reader.ReadString(), reader.ReadInt64());
                            reader.ReadDictionaryEnd();
                            break;
                        case 6: EndPoint = reader.ReadIPEndPoint(); break;
                        case 7: Time = reader.ReadDateTime(); break;
                        // Skip consumes a value using only its declared type, which is how field
                        // 99 is passed over without knowing its layout.
                        default: reader.Skip(field.Type); break;
                    }

                    // Every field is closed here, skipped fields included, before the next header
                    // is read.
                    reader.ReadFieldEnd();
                }

                reader.ReadStructEnd();
            }
        }

        // A model the ModelSerializer writes from its properties.
        public class PropertyModel
        {
            public string Name { get; set; }
            public long? Size { get; set; }
            public HashId Hash { get; set; }
            public IList<PropertyModel> Children { get; set; }
        }

        /// <summary>
        /// The values reach the edges of their types: a negative int, non-ASCII text, 0 and
        /// ulong.MaxValue in the list, long.MinValue in the map, and a UTC time.
        /// </summary>
        private static Sample NewSample()
        {
            var sample = new Sample
            {
                Number = -42,
                Text = "héllo",
                Id = OverlayId.Random(),
                EndPoint = new IPEndPoint(IPAddress.Parse("10.1.2.3"), 59234),
                Time = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc),
            };
            sample.Values.AddRange(new ulong[] { 0, 1, ulong.MaxValue });
            sample.Map.Add("a", long.MinValue);
            sample.Map.Add("b", 7);
            return sample;
        }

        /// <summary>
        /// The writer's using block ends before the rewind, so reading starts only after writing is
        /// finished.
        /// </summary>
        private static Sample RoundTrip(Sample sample, bool withUnknownField)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new ModelBinaryWriter(stream))
                    sample.Write(writer, withUnknownField);

                stream.Position = 0;
                var read = new Sample();
                using (var reader = new ModelBinaryReader(stream))
                    read.Read(reader);

                // The reader must stop exactly at the end of the written bytes. Leftover bytes
                // would mean a field or end marker went unread.
                Assert.Equal(stream.Length, stream.Position);
                return read;
            }
        }

        private static void AssertEqual(Sample expected, Sample actual)
        {
            Assert.Equal(expected.Number, actual.Number);
            Assert.Equal(expected.Text, actual.Text);
            Assert.Equal(expected.Id, actual.Id);
            Assert.Equal(expected.Values, actual.Values);
            Assert.Equal(expected.Map, actual.Map);
            Assert.Equal(expected.EndPoint, actual.EndPoint);
            Assert.Equal(expected.Time, actual.Time);
        }

        [Fact]
        public void StructWithListMapAndIdReadsBackEqual()
        {
            var sample = NewSample();
            AssertEqual(sample, RoundTrip(sample, false));
        }

        /// <summary>
        /// The same Sample, with field 99 inserted, must read back equal, which shows the unknown
        /// field is skipped without disturbing the fields after it.
        /// </summary>
        [Fact]
        public void UnknownFieldIsSkipped()
        {
            var sample = NewSample();
            AssertEqual(sample, RoundTrip(sample, true));
        }

        [Fact]
        public void JsonReadsBackAnIPv6EndPoint()
        {
            var endPoint = new IPEndPoint(IPAddress.IPv6Loopback, 59234);

            // An IPv6 endpoint is serialized to JSON and read back, and must equal the original
            // address and port.
            Assert.Equal(endPoint, JsonUtil.Deserialize<IPEndPoint>(JsonUtil.Serialize(endPoint)));
        }

        /// <summary>
        /// Covers a string, a nullable long, a HashId and a nested list of the same type. The
        /// child's Size is never set and must come back null rather than 0.
        /// </summary>
        [Fact]
        public void ModelSerializerRoundTripsPropertiesAndLists()
        {
            var hash = new HashId(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20 });
            var model = new PropertyModel
            {
                Name = "root",
                Size = 5,
                Children = new List<PropertyModel> { new PropertyModel { Name = "child", Hash = hash } },
            };
            var serializer = new ModelSerializer();

            var read = new PropertyModel();
            using (var stream = new MemoryStream())
            {
                serializer.Serialize(stream, model);
                stream.Position = 0;
                serializer.Deserialize(stream, read);
            }

            Assert.Equal("root", read.Name);
            Assert.Equal(5, read.Size);
            Assert.Equal("child", read.Children[0].Name);
            Assert.Null(read.Children[0].Size);
            Assert.Equal(hash, read.Children[0].Hash);
        }

        [Fact]
        public void ModelSerializerUsesRegisteredSerializer()
        {
            var serializer = new ModelSerializer();
            serializer.AddTypeSerializer(typeof(Sample), new SampleSerializer());
            var sample = NewSample();

            var read = new List<Sample>();
            using (var stream = new MemoryStream())
            {
                // The same Sample instance is written twice, so the list holds two separately
                // encoded copies.
                serializer.Serialize(stream, new List<Sample> { sample, sample });
                stream.Position = 0;
                serializer.Deserialize(stream, read);
            }

            Assert.Equal(2, read.Count);
            // The second element is checked, which shows that elements after the first also decode
            // completely.
            AssertEqual(sample, read[1]);
        }

        /// <summary>
        /// Adapts Sample's own Read and Write to IModelSerializer, and always writes without the
        /// unknown field.
        /// </summary>
        private class SampleSerializer : IModelSerializer
        {
            public void Deserialize(ModelReader reader, object instance)
            {
                ((Sample)instance).Read(reader);
            }

            public void Serialize(ModelWriter writer, object instance)
            {
                ((Sample)instance).Write(writer, false);
            }
        }
    }
}
