/*
 * Reads and writes a FragmentConfirmResult using the ids in the nested FieldId enum. Field 0
 * carries the object-typed LegacyBlockId, field 4 the UInt64 BlockId, field 1 the fragment number
 * byte, field 2 the instruction byte and field 5 an optional list of new block ids. Serialize
 * writes 0, 4, 1 and 2 in that order, and field 5 only when the list has entries. Deserialize
 * accepts fields in any order and skips ids or types it does not expect. Field names on the wire
 * are the enum member names.
 */
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model.Serializer
{
    public class FragmentConfirmResultSerializer : IModelSerializer
    {
        /// <summary>
        /// The numeric values are the wire ids and both methods depend on them; member order does
        /// not follow id order, and no member has id 3.
        /// </summary>
        public enum FieldId : int
        {
            BlockId = 0,
            FragmentNumber = 1,
            Instruction = 2,
            NewBlockIds = 5,
            LegacyBlockId = 4
        }
        public void Deserialize(ModelReader reader, object instance)
        {
            // A direct cast, so an argument of any other type throws InvalidCastException before
            // anything is read.
            FragmentConfirmResult fragmentConfirmResult = (FragmentConfirmResult)instance;

            reader.ReadStructBegin();

            while (true)
            {
                ModelField field = reader.ReadFieldBegin();

                if (field.Type == ModelType.Stop)
                {
                    break;
                }

                // Casting the raw id to FieldId lets the cases use names; an id with no member,
                // such as 3, falls to default and is skipped.
                switch ((FieldId)field.Id)
                {
                    case FieldId.BlockId:
                        if (field.Type == ModelType.Object)
                        {
                            var blockId = new Velvarel.Core.OverlayId();
                            blockId.Read(reader);
                            fragmentConfirmResult.LegacyBlockId = blockId;
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case FieldId.LegacyBlockId:
                        if (field.Type == ModelType.UInt64)
                        {
                            fragmentConfirmResult.BlockId = reader.ReadUInt64();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case FieldId.FragmentNumber:
                        if (field.Type == ModelType.UInt8)
                        {
                            fragmentConfirmResult.FragmentNumber = reader.ReadByte();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case FieldId.Instruction:
                        if (field.Type == ModelType.UInt8)
                        {
                            fragmentConfirmResult.Instruction = (FragmentConfirmResult.ConfirmInstruction)reader.ReadByte();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case FieldId.NewBlockIds:
                        if (field.Type == ModelType.List)
                        {

                            var listBlockIds = reader.ReadListBegin();
                            // A new list replaces NewBlockIds before it is filled, so an instance
                            // read without field 5 keeps whatever NewBlockIds it already had.
                            fragmentConfirmResult.NewBlockIds = new System.Collections.Generic.List<ulong>();
                            for (int i = 0; i < listBlockIds.Count; i++)
                            {
                                // A header count of 2 reads exactly two UInt64 values.
                                fragmentConfirmResult.NewBlockIds.Add(reader.ReadUInt64());
                            }
                            reader.ReadListEnd();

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

        public void Serialize(ModelWriter writer, object instance)
        {
            FragmentConfirmResult fragmentConfirmResult = (FragmentConfirmResult)instance;
            writer.WriteStructBegin(new ModelStruct());

            writer.WriteFieldBegin(new ModelField(FieldId.BlockId.ToString(), (short)FieldId.BlockId, ModelType.Object));
            // LegacyBlockId is written without a null check, so it must be set before Serialize is
            // called.
            fragmentConfirmResult.LegacyBlockId.Write(writer);
            writer.WriteFieldEnd();
            
            writer.WriteFieldBegin(new ModelField(FieldId.LegacyBlockId.ToString(), (short)FieldId.LegacyBlockId, ModelType.UInt64));
            writer.WriteUInt64(fragmentConfirmResult.BlockId);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField(FieldId.FragmentNumber.ToString(), (short)FieldId.FragmentNumber, ModelType.UInt8));
            writer.WriteByte(fragmentConfirmResult.FragmentNumber);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField(FieldId.Instruction.ToString(), (short)FieldId.Instruction, ModelType.UInt8));
            // Instruction is narrowed to a byte, matching the UInt8 read and cast back in
            // Deserialize.
            writer.WriteByte((byte)fragmentConfirmResult.Instruction);
            writer.WriteFieldEnd();

            // Both a null and an empty list are left out, so an empty list on the writing side
            // gives the reader no field 5, and its NewBlockIds stays as it was.
            if (fragmentConfirmResult.NewBlockIds != null && fragmentConfirmResult.NewBlockIds.Count > 0)
            {
                writer.WriteFieldBegin(new ModelField(FieldId.NewBlockIds.ToString(), (short)FieldId.NewBlockIds, ModelType.List));
                // The list header declares UInt64 elements and the count the reader will use.
                writer.WriteListBegin(new ModelList(fragmentConfirmResult.NewBlockIds.Count, ModelType.UInt64));
                foreach (var newBlockId in fragmentConfirmResult.NewBlockIds)
                {
                    writer.WriteUInt64(newBlockId);
                }
                writer.WriteListEnd();
                writer.WriteFieldEnd();
            }

            writer.WriteFieldStop();
            writer.WriteStructEnd();
        }
    }
}
