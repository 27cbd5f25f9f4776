/*
 * Converts a StorageNode to and from the tagged field stream, and is called by the Node serializer
 * for its field 9. Deserialize reads fields until a Stop marker, casting byte fields to enums and
 * passing field 13 to the contribution-metrics serializer. Serialize writes every plain field on
 * every call; only IPEndPoint and Metrics are gated on being non-null.
 */
using Velvarel.Core;
using Velvarel.Core.Serialization;
#pragma warning disable 168,169,219
namespace Velvarel.Control.Client.Model.Serializer
{
    public class StorageNodeSerializer : IModelSerializer
    {
        /// <summary>
        /// Fills the supplied StorageNode in place; absent fields keep their prior values.
        /// </summary>
        public void Deserialize( ModelReader reader, object x ) {
            var obj = x as StorageNode;
            reader.ReadStructBegin(  );

            while ( true ) {
                var field = reader.ReadFieldBegin(  );

                if ( field.Type == ModelType.Stop ) {
                    break;
                }

                switch ( field.Id ) {
                    case 1:
                        if ( field.Type == ModelType.STRUCT ) {
                            var nodeId = default(OverlayId);
                            nodeId.Read( reader );
                            obj.Id = nodeId;
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 2:
                        if ( field.Type == ModelType.Byte ) {
                            // Status and Type are both cast from a single byte with no range
                            // check.
                            obj.Status = (StorageNodeStatus)reader.ReadByte(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 4:
                        if ( field.Type == ModelType.Date ) {
                            // Field 4 must carry the Date wire type to be read as a DateTime;
                            // otherwise it is skipped.
                            obj.LastStatusChangeTime = reader.ReadDateTime(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 5:
                        if ( field.Type == ModelType.Byte ) {
                            obj.Type = (StorageNodeType)reader.ReadByte(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 6:
                        if ( field.Type == ModelType.IPEndPoint ) {
                            obj.IPEndPoint = reader.ReadIPEndPoint(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 7:
                        if ( field.Type == ModelType.Int64 ) {
                            obj.VolumeSize = reader.ReadInt64(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 8:
                        if ( field.Type == ModelType.Int64 ) {
                            obj.VolumeFreeSpace = reader.ReadInt64(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 9:
                        if ( field.Type == ModelType.Int64 ) {
                            // Field 9 fills PledgedSpace, which Serialize writes under the wire
                            // name "volumeQuota".
                            obj.PledgedSpace = reader.ReadInt64(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 12:
                        if ( field.Type == ModelType.Int64 ) {
                            obj.ComputedContributedSpace = reader.ReadInt64(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 13:
                        if ( field.Type == ModelType.STRUCT ) {
                            // Ids 3, 10 and 11 have no case; id 13 delegates the whole nested
                            // struct to the metrics serializer and assigns the result.
                            var metricsSerializer = new ContributionMetricsSerializer(  );
                            var metrics = new ContributionMetrics(  );
                            metricsSerializer.Deserialize( reader, metrics );
                            obj.Metrics = metrics;
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    default:
                        // Unknown ids are consumed by type and ignored.
                        reader.Skip( field.Type );
                        break;
                }

                reader.ReadFieldEnd(  );
            }

            reader.ReadStructEnd(  );
        }

        /// <summary>
        /// Writes ids 1, 2, 4, 5, 6, 7, 8, 9, 12 and 13 in that order, followed by the Stop marker
        /// and struct end.
        /// </summary>
        public void Serialize( ModelWriter writer, object x ) {
            var obj = x as StorageNode;
            var struct30 = new ModelStruct();
            writer.WriteStructBegin( struct30 );
            var field64 = new ModelField();
            field64.Name = "id";
            field64.Type = ModelType.STRUCT;
            field64.Id = 1;
            writer.WriteFieldBegin( field64 );
            // Id has no null check and is always written.
            obj.Id.Write( writer );
            writer.WriteFieldEnd(  );
            var field66 = new ModelField();
            field66.Name = "status";
            field66.Type = ModelType.Byte;
            field66.Id = 2;
            writer.WriteFieldBegin( field66 );
            writer.WriteByte( (byte)obj.Status );
            writer.WriteFieldEnd(  );
            var field67 = new ModelField();
            field67.Name = "lastStatusChangeTime";
            field67.Type = ModelType.Date;
            field67.Id = 4;
            writer.WriteFieldBegin( field67 );
            // LastStatusChangeTime is always written with the Date wire type, matching the type
            // check in Deserialize.
            writer.WriteDateTime( obj.LastStatusChangeTime );
            writer.WriteFieldEnd(  );
            var field68 = new ModelField();
            field68.Name = "type";
            field68.Type = ModelType.Byte;
            field68.Id = 5;
            writer.WriteFieldBegin( field68 );
            writer.WriteByte( (byte)obj.Type );
            writer.WriteFieldEnd(  );

            // IPEndPoint is a reference and is left out when null; the reader then keeps its
            // existing value.
            if ( obj.IPEndPoint != null ) {
                var field69 = new ModelField();
                field69.Name = "endPoint";
                field69.Type = ModelType.IPEndPoint;
                field69.Id = 6;
                writer.WriteFieldBegin( field69 );
                writer.WriteIPEndPoint( obj.IPEndPoint );
                writer.WriteFieldEnd(  );
            }

            var field70 = new ModelField();
            field70.Name = "volumeSize";
            field70.Type = ModelType.Int64;
            field70.Id = 7;
            writer.WriteFieldBegin( field70 );
            // Unlike Node's nullable volume figures, these four Int64 values are written on every
            // call, so zero is sent rather than omitted.
            writer.WriteInt64( obj.VolumeSize );
            writer.WriteFieldEnd(  );
            var field71 = new ModelField();
            field71.Name = "volumeFreeSpace";
            field71.Type = ModelType.Int64;
            field71.Id = 8;
            writer.WriteFieldBegin( field71 );
            writer.WriteInt64( obj.VolumeFreeSpace );
            writer.WriteFieldEnd(  );
            var field72 = new ModelField();
            field72.Name = "volumeQuota";
            field72.Type = ModelType.Int64;
            field72.Id = 9;
            writer.WriteFieldBegin( field72 );
            // PledgedSpace goes out under the name "volumeQuota" with id 9, which the reader maps
            // back to PledgedSpace.
            writer.WriteInt64( obj.PledgedSpace );
            writer.WriteFieldEnd(  );
            var field73 = new ModelField();
            field73.Name = "computedContributedSpace";
            field73.Type = ModelType.Int64;
            field73.Id = 12;
            writer.WriteFieldBegin( field73 );
            writer.WriteInt64( obj.ComputedContributedSpace );
            writer.WriteFieldEnd(  );

            // Metrics is written only when present, and its serializer frames its own struct
            // inside field 13.
            if ( obj.Metrics != null ) {
                var metricsSerializer = new ContributionMetricsSerializer(  );
                var field74 = new ModelField();
                field74.Name = "metrics";
                field74.Type = ModelType.STRUCT;
                field74.Id = 13;
                writer.WriteFieldBegin( field74 );
                metricsSerializer.Serialize( writer, obj.Metrics );
                writer.WriteFieldEnd(  );
            }

            // The Stop marker ends the reader's field loop; WriteStructEnd must follow it.
            writer.WriteFieldStop(  );
            writer.WriteStructEnd();
        }
    }
}
