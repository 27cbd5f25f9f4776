/*
 * Reads and writes FragmentId as a struct of numbered fields, where each FieldId value is the wire
 * field number: LegacyBlockId 0, FragmentNumber 1, Hash 2, BlockId 3. Serialize always writes the
 * fragment number and hash, and writes each block ID only when it differs from its default.
 * Deserialize accepts fields in any order but needs at least one block ID, so a FragmentId whose
 * two block IDs are both default cannot round-trip.
 */
using System;
using Velvarel.Core;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model.Serializer
{
	public class FragmentIdSerializer : IModelSerializer
	{
		public enum FieldId
		{
			LegacyBlockId,
			FragmentNumber,
			Hash,
			BlockId
		}

		/// <summary>
		/// Each flag starts true and is cleared only when its field is read with the expected type,
		/// so a field sent with the wrong type counts as absent.
		/// </summary>
		public void Deserialize(ModelReader reader, object instance)
		{
			bool legacyBlockIdAbsent = true;
			bool fragmentNumberAbsent = true;
			bool hashAbsent = true;
			bool blockIdAbsent = true;
			var fragmentId = (FragmentId)instance;
			reader.ReadStructBegin();
			while (true)
			{
				ModelField field = reader.ReadFieldBegin();
				if (field.Type == ModelType.Stop)
				{
					break;
				}

				// Unknown field numbers and mismatched types are skipped rather than rejected, so
				// extra fields are tolerated.
				switch ((FieldId) field.Id)
				{
					case FieldId.LegacyBlockId:
						if (field.Type == ModelType.Struct)
						{
							var value = new OverlayId();
							value.Read(reader);
							fragmentId.LegacyBlockId = value;
							legacyBlockIdAbsent = false;
						}
						else
						{
							reader.Skip(field.Type);
						}
						break;
					case FieldId.FragmentNumber:
						if (field.Type == ModelType.Byte)
						{
							fragmentId.FragmentNumber = reader.ReadByte();
							fragmentNumberAbsent = false;
						}
						else
						{
							reader.Skip(field.Type);
						}
						break;
					case FieldId.Hash:
						if (field.Type == ModelType.Struct)
						{
							var value = new HashId();
							value.Read(reader);
							fragmentId.Hash = value;
							hashAbsent = false;
						}
						else
						{
							reader.Skip(field.Type);
						}
						break;
                    case FieldId.BlockId:
                        if (field.Type == ModelType.UInt64)
                        {
                            fragmentId.BlockId = reader.ReadUInt64();
                            blockIdAbsent = false;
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

			// Example: a struct with only BlockId 5, fragment number 2 and a hash passes, because
			// BlockId stands in for LegacyBlockId. The same struct without the hash throws.
			if((legacyBlockIdAbsent && blockIdAbsent) || fragmentNumberAbsent || hashAbsent)
			{
				throw new ArgumentException("block ID, fragment number and hash all required for fragment IDs");
			}
		}

		public void Serialize(ModelWriter writer, object instance)
		{
			var obj = (FragmentId) instance;
			writer.WriteStructBegin(new ModelStruct());
			if (obj.LegacyBlockId != OverlayId.MinValue)
			{
				writer.WriteFieldBegin(new ModelField(FieldId.LegacyBlockId.ToString(), 0, ModelType.Struct));
				obj.LegacyBlockId.Write(writer);
				writer.WriteFieldEnd();
			}
            // BlockId is written between fields 0 and 1, which Deserialize accepts because it
            // dispatches on field ID, not position.
            if (obj.BlockId != 0UL)
            {
                writer.WriteFieldBegin(new ModelField(FieldId.BlockId.ToString(), 3, ModelType.UInt64));
                writer.WriteUInt64(obj.BlockId);
                writer.WriteFieldEnd();
            }
			writer.WriteFieldBegin(new ModelField(FieldId.FragmentNumber.ToString(), 1, ModelType.Byte));
			writer.WriteByte(obj.FragmentNumber);
			writer.WriteFieldEnd();
			writer.WriteFieldBegin(new ModelField(FieldId.Hash.ToString(), 2, ModelType.Struct));
			obj.Hash.Write(writer);
			writer.WriteFieldEnd();
			writer.WriteFieldStop();
			writer.WriteStructEnd();
		}
	}
}
