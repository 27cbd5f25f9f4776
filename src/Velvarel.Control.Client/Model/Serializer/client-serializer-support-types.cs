/*
 * Converts several client model objects to and from a tagged field stream through ModelReader and
 * ModelWriter. Each writer opens a struct and writes each field as a begin/value/end triple
 * carrying a label, a numeric id and a wire type, then writes a stop marker and closes the struct.
 * Each reader loops over incoming fields until the stop marker and dispatches on the numeric id,
 * skipping unknown ids and fields whose wire type does not match. A field missing from the stream
 * leaves the target property as it was. Nested OverlayId values read and write their own encoding
 * on the same reader or writer.
 */
using System.Net;
using Velvarel.Core.Serialization;
using Velvarel.Core;

namespace Velvarel.Control.Client.Model.Serializer
{
    /// <summary>
    /// Maps a BcheckReport to four fields numbered 1 to 4: the target and tester node ids, the
    /// scheduled time and the result code.
    /// </summary>
    public class BcheckReportSerializer : IModelSerializer
    {
        #region Serialization

        /// <summary>
        /// Fills the passed BcheckReport from the stream. Fields are matched by numeric id, so they
        /// may arrive in any order, and a field absent from the stream leaves its property at
        /// whatever value the object already held.
        /// </summary>
        public void Deserialize(ModelReader reader, object x)
        {
            // x must be a BcheckReport, because the as cast yields null for any other object and
            // the property assignments below would then have no target.
            var type = x as BcheckReport;

            reader.ReadStructBegin();
            while (true)
            {
                // The stop marker is the only way out of the loop. It ends the struct without a
                // matching ReadFieldEnd, mirroring WriteFieldStop on the writing side.
                var field = reader.ReadFieldBegin();
                if (field.Type == ModelType.Stop)
                    break;

                switch (field.Id)
                {
                    case 1:
                        // Each case checks the wire type as well as the id, so a field 1 sent with
                        // a different type is skipped rather than misread as an OverlayId.
                        if (field.Type == ModelType.Id)
                        {
                            // OverlayId reads its own encoding from the same reader and consumes
                            // it before control returns to this loop.
                            var targetNodeId = new OverlayId();
                            targetNodeId.Read(reader);
                            type.TargetNodeId = targetNodeId;
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;

                    case 2:
                        if (field.Type == ModelType.Id)
                        {
                            var testerNodeId = new OverlayId();
                            testerNodeId.Read(reader);
                            type.TesterNodeId = testerNodeId;
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;

                    case 3:
                        if (field.Type == ModelType.DateTime)
                        {
                            type.ScheduledTime = reader.ReadDateTime();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;

                    case 4:
                        if (field.Type == ModelType.Byte)
                        {
                            // The byte is cast to BcheckResult without a range check, so a value
                            // with no named member, for example 200, is stored as that raw number.
                            type.Result = (BcheckResult)reader.ReadByte();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;

                    // Unknown ids are skipped by their wire type, which lets this reader accept
                    // streams that carry fields it does not handle.
                    default:
                        reader.Skip(field.Type);
                        break;
                }
                // Every non-stop field, whether read or skipped, is closed here so the reader
                // stays aligned with the writer's begin/end pairs.
                reader.ReadFieldEnd();
            }
            reader.ReadStructEnd();
        }

        /// <summary>
        /// Writes all four fields unconditionally and in id order. The ids and wire types here must
        /// match the cases in Deserialize, while the string labels are never consulted by
        /// Deserialize.
        /// </summary>
        public void Serialize(ModelWriter writer, object x)
        {
            var type = x as BcheckReport;

            writer.WriteStructBegin(new ModelStruct());

            writer.WriteFieldBegin(new ModelField("targetNodeId", 1, ModelType.Id));
            type.TargetNodeId.Write(writer);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("testerNodeId", 2, ModelType.Id));
            type.TesterNodeId.Write(writer);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("scheduledTime", 3, ModelType.DateTime));
            writer.WriteDateTime(type.ScheduledTime);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("result", 4, ModelType.Byte));
            // The enum is narrowed to a byte, so only result values from 0 to 255 come back
            // unchanged after a round trip.
            writer.WriteByte((byte)type.Result);
            writer.WriteFieldEnd();

            // The stop marker must come before WriteStructEnd, because it is what ends the reading
            // loop on the other side.
            writer.WriteFieldStop();
            writer.WriteStructEnd();
        }

        #endregion
    }

    /// <summary>
    /// Carries a single OverlayId under field 1, which the reader stores into SecretKey.
    /// </summary>
    public class NodeRestoreResultSerializer : IModelSerializer
    {
        #region Serialization

        public void Deserialize(ModelReader reader, object x)
        {
            var type = x as NodeRestoreResult;

            reader.ReadStructBegin();
            while (true)
            {
                var field = reader.ReadFieldBegin();
                if (field.Type == ModelType.Stop)
                    break;

                switch (field.Id)
                {
                    case 1:
                        if (field.Type == ModelType.Id)
                        {
                            var id = new OverlayId();
                            id.Read(reader);
                            type.SecretKey = id;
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
            var type = x as NodeRestoreResult;

            writer.WriteStructBegin(new ModelStruct());

            writer.WriteFieldBegin(new ModelField("secretKey", 1, ModelType.Id));
            type.SecretKey.Write(writer);
            writer.WriteFieldEnd();

            writer.WriteFieldStop();
            writer.WriteStructEnd();
        }

        #endregion
    }

    /// <summary>
    /// Maps a Customer to twelve numbered fields. The four string fields are optional on the wire,
    /// while the two ids and all numeric counts are always written.
    /// </summary>
    public class CustomerSerializer : IModelSerializer
    {
        #region Serialization

        /// <summary>
        /// Reads whichever of fields 1 to 12 are present. Serialize omits null strings, so an
        /// object reused for reading keeps its earlier Name, Description, ContactEmail or field 7
        /// value when the stream lacks that field.
        /// </summary>
        public void Deserialize(ModelReader reader, object x)
        {
            var customer = x as Customer;

            reader.ReadStructBegin();
            while (true)
            {
                var field = reader.ReadFieldBegin();
                if (field.Type == ModelType.Stop)
                    break;

                switch (field.Id)
                {
                    case 1:
                        if (field.Type == ModelType.Id)
                        {
                            var id = new OverlayId();
                            id.Read(reader);
                            customer.Id = id;
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;

                    case 2:
                        if (field.Type == ModelType.String)
                        {
                            customer.Name = reader.ReadString();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;

                    case 3:
                        if (field.Type == ModelType.String)
                        {
                            customer.Description = reader.ReadString();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;

                    case 4:
                        if (field.Type == ModelType.Id)
                        {
                            var overlayId = new OverlayId();
                            overlayId.Read(reader);
                            customer.ManagerOrganizationId = overlayId;
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;

                    case 5:
                        if (field.Type == ModelType.Int32)
                        {
                            // The node count is a signed 32-bit value, while the counts in cases 8
                            // to 12 are unsigned 16-bit. Because the wire type is checked, a count
                            // sent with the other width is skipped, not converted.
                            customer.NumberOfNodes = reader.ReadInt32();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;

                    case 6:
                        if (field.Type == ModelType.String)
                        {
                            customer.ContactEmail = reader.ReadString();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;

                    case 7:
                        if (field.Type == ModelType.String)
                        {
                            customer.ConnectWiseCompanyId = reader.ReadString();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;

                    case 8:
                        if (field.Type == ModelType.UInt16)
                        {
                            customer.ClientLicenseCount = reader.ReadUInt16();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;

                    case 9:
                        if (field.Type == ModelType.UInt16)
                        {
                            customer.ServerLicenseCount = reader.ReadUInt16();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;

                    case 10:
                        if (field.Type == ModelType.UInt16)
                        {
                            customer.StorageCraftDesktopLicenseCount = reader.ReadUInt16();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;

                    case 11:
                        if (field.Type == ModelType.UInt16)
                        {
                            customer.StorageCraftServerLicenseCount = reader.ReadUInt16();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;

                    case 12:
                        if (field.Type == ModelType.UInt16)
                        {
                            customer.StorageCraftSBSLicenseCount = reader.ReadUInt16();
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
            var customer = x as Customer;

            writer.WriteStructBegin(new ModelStruct());

            writer.WriteFieldBegin(new ModelField("id", 1, ModelType.Id));
            customer.Id.Write(writer);
            writer.WriteFieldEnd();

            // A null string is left out entirely rather than written empty, so the reader sees no
            // field 2 and leaves Name as it was.
            if (customer.Name != null)
            {
                writer.WriteFieldBegin(new ModelField("name", 2, ModelType.String));
                writer.WriteString(customer.Name);
                writer.WriteFieldEnd();
            }

            if (customer.Description != null)
            {
                writer.WriteFieldBegin(new ModelField("description", 3, ModelType.String));
                writer.WriteString(customer.Description);
                writer.WriteFieldEnd();
            }

            // Ids written with a leading zero, such as 04, 08 or 09, are ordinary decimal literals
            // in C#. These are fields 4, 8 and 9, and they match the reader's cases.
            writer.WriteFieldBegin(new ModelField("managerOrganizationId", 04, ModelType.Id));
            customer.ManagerOrganizationId.Write(writer);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("numberOfNodes", 05, ModelType.Int32));
            writer.WriteInt32(customer.NumberOfNodes);
            writer.WriteFieldEnd();

            if (customer.ContactEmail != null)
            {
                writer.WriteFieldBegin(new ModelField("contactEmail", 06, ModelType.String));
                writer.WriteString(customer.ContactEmail);
                writer.WriteFieldEnd();
            }

            // Field 7 follows the same null rule. Its label's capitalisation differs from fields 1
            // to 6, which has no effect on reading because only the numeric id is matched.
            if (customer.ConnectWiseCompanyId != null)
            {
                writer.WriteFieldBegin(new ModelField("ConnectWiseCompanyId", 07, ModelType.String));
                writer.WriteString(customer.ConnectWiseCompanyId);
                writer.WriteFieldEnd();
            }

            // The five unsigned 16-bit counts in fields 8 to 12 are written even when zero, so a
            // reader always receives them from this writer.
            writer.WriteFieldBegin(new ModelField("ClientLicenseCount", 08, ModelType.UInt16));
            writer.WriteUInt16(customer.ClientLicenseCount);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("ServerLicenseCount", 09, ModelType.UInt16));
            writer.WriteUInt16(customer.ServerLicenseCount);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("StorageCraftDesktopLicenseCount", 10, ModelType.UInt16));
            writer.WriteUInt16(customer.StorageCraftDesktopLicenseCount);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("StorageCraftServerLicenseCount", 11, ModelType.UInt16));
            writer.WriteUInt16(customer.StorageCraftServerLicenseCount);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("StorageCraftSBSLicenseCount", 12, ModelType.UInt16));
            writer.WriteUInt16(customer.StorageCraftSBSLicenseCount);
            writer.WriteFieldEnd();

            writer.WriteFieldStop();
            writer.WriteStructEnd();
        }

        #endregion
    }

    /// <summary>
    /// Carries one optional IP endpoint under field 1.
    /// </summary>
    public class EchoResultSerializer : IModelSerializer
    {
        #region Serialization

        public void Deserialize(ModelReader reader, object x)
        {
            var result = x as EchoResult;

            reader.ReadStructBegin();
            while (true)
            {
                var field = reader.ReadFieldBegin();
                if (field.Type == ModelType.Stop)
                    break;

                switch (field.Id)
                {
                    case 1:
                        // Address and port travel together as a single IPEndPoint value in one
                        // field.
                        if (field.Type == ModelType.IPEndPoint)
                        {
                            result.EndPoint = reader.ReadIPEndPoint();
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
            var result = x as EchoResult;

            writer.WriteStructBegin(new ModelStruct());

            // With a null EndPoint the struct holds only the stop marker, and the reader then
            // leaves EndPoint as it was.
            if (result.EndPoint != null)
            {
                writer.WriteFieldBegin(new ModelField("endPoint", 1, ModelType.IPEndPoint));
                writer.WriteIPEndPoint(result.EndPoint);
                writer.WriteFieldEnd();
            }

            writer.WriteFieldStop();
            writer.WriteStructEnd();
        }

        #endregion
    }

    /// <summary>
    /// Fragment support is a pair of extension methods that take the Fragment typed rather than as
    /// object. They are called as fragment.Read(reader) or fragment.Write(writer) and need no cast.
    /// </summary>
    public static class FragmentSerializer
    {
        public static void Read(this Fragment type, ModelReader reader)
        {
            reader.ReadStructBegin();
            while (true)
            {
                var field = reader.ReadFieldBegin();
                if (field.Type == ModelType.Stop)
                    break;

                switch (field.Id)
                {
                    case 1:
                        if (field.Type == ModelType.Bytes)
                        {
                            // The hash travels as a raw byte array. The reader passes the whole
                            // array and 0 to the HashId constructor, and the writer produces the
                            // array with GetBytes.
                            type.Hash = new HashId(reader.ReadBytes(), 0);
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;

                    case 2:
                        if (field.Type == ModelType.Byte)
                        {
                            // Position is a single byte on the wire, so it holds values from 0 to
                            // 255.
                            type.Position = reader.ReadByte();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;

                    case 3:
                        if (field.Type == ModelType.IPEndPoint)
                        {
                            type.NodeEndPoint = reader.ReadIPEndPoint();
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

        public static void Write(this Fragment type, ModelWriter writer)
        {
            writer.WriteStructBegin(new ModelStruct());

            // The labels id, number and host differ from the property names Hash, Position and
            // NodeEndPoint. Only the numeric ids 1 to 3 tie this writer to Read.
            writer.WriteFieldBegin(new ModelField("id", 1, ModelType.Bytes));
            writer.WriteBytes(type.Hash.GetBytes());
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("number", 2, ModelType.Byte));
            writer.WriteByte(type.Position);
            writer.WriteFieldEnd();

            // Field 3 is written only for a non-null endpoint. A fragment without a node address
            // therefore comes back with NodeEndPoint left as the reading object had it.
            if (type.NodeEndPoint != null)
            {
                writer.WriteFieldBegin(new ModelField("host", 3, ModelType.IPEndPoint));
                writer.WriteIPEndPoint(type.NodeEndPoint);
                writer.WriteFieldEnd();
            }

            writer.WriteFieldStop();
            writer.WriteStructEnd();
        }
    }

    /// <summary>
    /// Maps a NodeConnectivityTestResult to its test outcome code under field 1 and the tested
    /// node's id under field 2.
    /// </summary>
    public class NodeConnectivityTestResultSerializer : IModelSerializer
    {
        #region Serialization

        public void Deserialize(ModelReader reader, object x)
        {
            var type = x as NodeConnectivityTestResult;

            reader.ReadStructBegin();
            while (true)
            {
                var field = reader.ReadFieldBegin();
                if (field.Type == ModelType.Stop)
                    break;

                switch (field.Id)
                {
                    case 1:
                        if (field.Type == ModelType.Int16)
                        {
                            // The outcome travels as a signed 16-bit number and is cast back to
                            // NodeTestResult without a range check.
                            type.TestResult = (NodeTestResult)reader.ReadInt16();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 2:
                        if (field.Type == ModelType.Id)
                        {
                            var nodeId = new OverlayId();
                            nodeId.Read(reader);
                            type.NodeId = nodeId;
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
            var type = x as NodeConnectivityTestResult;

            writer.WriteStructBegin(new ModelStruct());

            writer.WriteFieldBegin(new ModelField("testResult", 1, ModelType.Int16));
            // The enum is narrowed to short, matching the Int16 wire type that the reader requires
            // for field 1.
            writer.WriteInt16((short)type.TestResult);
            writer.WriteFieldEnd();

            writer.WriteFieldBegin(new ModelField("nodeId", 2, ModelType.Id));
            type.NodeId.Write(writer);
            writer.WriteFieldEnd();

            writer.WriteFieldStop();
            writer.WriteStructEnd();
        }

        #endregion
    }
}
