/*
 * Converts a Node to and from a tagged, field-by-field model stream, using a ModelReader for
 * reading and a ModelWriter for writing. Each field carries a numeric id and a wire type.
 * Deserialize loops over incoming fields until it meets a Stop marker, and fills each Node
 * property whose id and type it recognises. Serialize writes Id and SecretKey every time, writes
 * the other properties only when they are non-null, and ends with a Stop marker and struct end.
 * The nested SyncNode and StorageNode values are delegated to their own serializers, which frame
 * their own struct inside the enclosing field.
 */
using Velvarel.Core;
using Velvarel.Core.Serialization;
#pragma warning disable 168,169,219
namespace Velvarel.Control.Client.Model.Serializer
{
    /// <summary>
    /// Holds no state, so one instance can serve any number of calls; a fresh nested serializer is
    /// created whenever a nested value is met.
    /// </summary>
    public class NodeSerializer : IModelSerializer
    {
        /// <summary>
        /// Fills an existing Node in place rather than building one, so any property whose field is
        /// absent from the stream keeps the value it already had; pass a newly constructed Node to
        /// get only what the stream carries.
        /// </summary>
        public void Deserialize( ModelReader reader, object x ) {
            // With "as", an argument that is not a Node yields null, and the first property
            // assignment then throws a NullReferenceException.
            var obj = x as Node;
            // Every ReadStructBegin here is paired with the ReadStructEnd after the loop, so a
            // nested struct read through this method leaves the reader positioned just after it.
            reader.ReadStructBegin(  );

            // Fields may arrive in any order, because each one is dispatched by its id rather than
            // by its position.
            while ( true ) {
                var field = reader.ReadFieldBegin(  );

                // The Stop marker ends the struct, and ReadFieldEnd is not called for it; the loop
                // exits straight to ReadStructEnd.
                if ( field.Type == ModelType.Stop ) {
                    break;
                }

                // Ids 7 and 10 have no case here, so like any other unknown id they fall to the
                // default branch and are skipped.
                switch ( field.Id ) {
                    case 1:
                        // An id is accepted only when its wire type also matches. For example, id
                        // 1 arriving as a String is skipped and Id keeps its prior value, rather
                        // than being misread as a struct.
                        if ( field.Type == ModelType.STRUCT ) {
                            // The identifier is read into a default-initialised local by
                            // OverlayId.Read and only then assigned, so the property is set only
                            // after the read has returned.
                            var nodeId = default(OverlayId);
                            nodeId.Read( reader );
                            obj.Id = nodeId;
                        }
                        else {
                            // Skip consumes the whole value according to its declared type, which
                            // keeps the reader aligned for the next ReadFieldBegin.
                            reader.Skip( field.Type );
                        }

                        break;

                    case 2:
                        if ( field.Type == ModelType.STRUCT ) {
                            var secretKey = default(OverlayId);
                            secretKey.Read( reader );
                            obj.SecretKey = secretKey;
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 3:
                        if ( field.Type == ModelType.String ) {
                            obj.Name = reader.ReadString(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 4:
                        if ( field.Type == ModelType.String ) {
                            obj.LocationDescription = reader.ReadString(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 5:
                        if ( field.Type == ModelType.String ) {
                            obj.Description = reader.ReadString(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 6:
                        if ( field.Type == ModelType.STRUCT ) {
                            var customerId = default(OverlayId);
                            customerId.Read( reader );
                            obj.CustomerId = customerId;
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 8:
                        if ( field.Type == ModelType.STRUCT ) {
                            // The nested serializer consumes the SyncNode's own struct begin,
                            // fields, Stop marker and struct end, and the finished object then
                            // replaces whatever SyncNode the Node had.
                            var syncNodeSerializer = new SyncNodeSerializer(  );
                            var syncNode = new SyncNode(  );
                            syncNodeSerializer.Deserialize( reader, syncNode );
                            obj.SyncNode = syncNode;
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 9:
                        if ( field.Type == ModelType.STRUCT ) {
                            var storageNodeSerializer = new StorageNodeSerializer(  );
                            var storageNode = new StorageNode(  );
                            storageNodeSerializer.Deserialize( reader, storageNode );
                            obj.StorageNode = storageNode;
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 11:
                        if ( field.Type == ModelType.String ) {
                            obj.SoftwareVersion = reader.ReadString(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 12:
                        if ( field.Type == ModelType.String ) {
                            obj.OperatingSystem = reader.ReadString(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 13:
                        if ( field.Type == ModelType.IPEndPoint ) {
                            // Field 13 must be tagged IPEndPoint on the wire; any other type is
                            // skipped.
                            obj.LastSeenIPAddress = reader.ReadIPEndPoint(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 14:
                        if ( field.Type == ModelType.String ) {
                            obj.CustomerName = reader.ReadString(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 15:
                        if ( field.Type == ModelType.Int64 ) {
                            // VolumeSize and VolumeFreeSpace are 64-bit here, so a volume byte
                            // count larger than the Int32 range still reads exactly.
                            obj.VolumeSize = reader.ReadInt64(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 16:
                        if ( field.Type == ModelType.Int64 ) {
                            obj.VolumeFreeSpace = reader.ReadInt64(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 17:
                        if ( field.Type == ModelType.Boolean ) {
                            obj.HasBattery = reader.ReadBoolean(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    // Unknown ids are skipped rather than rejected, so a stream carrying extra
                    // fields still deserialises.
                    default:
                        reader.Skip( field.Type );
                        break;
                }

                // ReadFieldEnd closes every non-Stop field, including skipped ones, to keep
                // begin/end calls balanced.
                reader.ReadFieldEnd(  );
            }

            reader.ReadStructEnd(  );
        }

        /// <summary>
        /// Writes fields in ascending id order: 1, 2, 3, 4, 5, 6, 8, 9, 11–17. Because the reader
        /// dispatches by id, this order is a convention rather than something Deserialize depends
        /// on.
        /// </summary>
        public void Serialize( ModelWriter writer, object x ) {
            var obj = x as Node;
            // A blank ModelStruct is enough to open the struct; only the field descriptors carry a
            // name, type and id.
            var struct30 = new ModelStruct();
            writer.WriteStructBegin( struct30 );
            var field = new ModelField();
            field.Name = "id";
            field.Type = ModelType.STRUCT;
            field.Id = 1;
            writer.WriteFieldBegin( field );
            // Id and SecretKey have no null check and are written on every call, so a reader
            // always receives fields 1 and 2.
            obj.Id.Write( writer );
            writer.WriteFieldEnd(  );
            var field36 = new ModelField();
            field36.Name = "secretKey";
            field36.Type = ModelType.STRUCT;
            field36.Id = 2;
            writer.WriteFieldBegin( field36 );
            obj.SecretKey.Write( writer );
            writer.WriteFieldEnd(  );

            // Null properties are left out entirely rather than written as empty, so after a round
            // trip a missing field leaves the target's existing value untouched.
            if ( obj.Name != null ) {
                var field37 = new ModelField();
                field37.Name = "name";
                field37.Type = ModelType.String;
                field37.Id = 3;
                writer.WriteFieldBegin( field37 );
                writer.WriteString( obj.Name );
                writer.WriteFieldEnd(  );
            }

            if ( obj.LocationDescription != null ) {
                var field38 = new ModelField();
                field38.Name = "location";
                field38.Type = ModelType.String;
                field38.Id = 4;
                writer.WriteFieldBegin( field38 );
                writer.WriteString( obj.LocationDescription );
                writer.WriteFieldEnd(  );
            }

            if ( obj.Description != null ) {
                var field39 = new ModelField();
                field39.Name = "description";
                field39.Type = ModelType.String;
                field39.Id = 5;
                writer.WriteFieldBegin( field39 );
                writer.WriteString( obj.Description );
                writer.WriteFieldEnd(  );
            }

            // CustomerId is nullable; only when it has a value is that value unwrapped and written
            // as a struct under id 6.
            if ( obj.CustomerId != null ) {
                var field41 = new ModelField();
                field41.Name = "customerId";
                field41.Type = ModelType.STRUCT;
                field41.Id = 6;
                writer.WriteFieldBegin( field41 );
                obj.CustomerId.Value.Write( writer );
                writer.WriteFieldEnd(  );
            }

            // The nested serializer writes a complete struct, from begin through its Stop marker
            // and end, between this field's begin and end.
            if ( obj.SyncNode != null ) {
                var syncNodeSerializer = new SyncNodeSerializer(  );
                var field42 = new ModelField();
                field42.Name = "syncNode";
                field42.Type = ModelType.STRUCT;
                field42.Id = 8;
                writer.WriteFieldBegin( field42 );
                syncNodeSerializer.Serialize( writer, obj.SyncNode );
                writer.WriteFieldEnd(  );
            }

            if ( obj.StorageNode != null ) {
                var storageNodeSerializer = new StorageNodeSerializer(  );
                var field43 = new ModelField();
                field43.Name = "storageNode";
                field43.Type = ModelType.STRUCT;
                field43.Id = 9;
                writer.WriteFieldBegin( field43 );
                storageNodeSerializer.Serialize( writer, obj.StorageNode );
                writer.WriteFieldEnd(  );
            }

            if ( obj.SoftwareVersion != null ) {
                var field44 = new ModelField();
                field44.Name = "softwareVersion";
                field44.Type = ModelType.String;
                field44.Id = 11;
                writer.WriteFieldBegin( field44 );
                writer.WriteString( obj.SoftwareVersion );
                writer.WriteFieldEnd(  );
            }

            if ( obj.OperatingSystem != null ) {
                var field45 = new ModelField();
                field45.Name = "operatingSystem";
                field45.Type = ModelType.String;
                field45.Id = 12;
                writer.WriteFieldBegin( field45 );
                writer.WriteString( obj.OperatingSystem );
                writer.WriteFieldEnd(  );
            }

            if ( obj.LastSeenIPAddress != null ) {
                var field46 = new ModelField();
                field46.Name = "lastSeenIPAddress";
                field46.Type = ModelType.IPEndPoint;
                field46.Id = 13;
                writer.WriteFieldBegin( field46 );
                writer.WriteIPEndPoint( obj.LastSeenIPAddress );
                writer.WriteFieldEnd(  );
            }

            if ( obj.CustomerName != null ) {
                var field47 = new ModelField();
                field47.Name = "customerName";
                field47.Type = ModelType.String;
                field47.Id = 14;
                writer.WriteFieldBegin( field47 );
                writer.WriteString( obj.CustomerName );
                writer.WriteFieldEnd(  );
            }

            // VolumeSize, VolumeFreeSpace and HasBattery are nullable on Node, so each is written
            // only when set, and via .Value.
            if ( obj.VolumeSize != null ) {
                var field48 = new ModelField();
                field48.Name = "volumeSize";
                field48.Type = ModelType.Int64;
                field48.Id = 15;
                writer.WriteFieldBegin( field48 );
                writer.WriteInt64( obj.VolumeSize.Value );
                writer.WriteFieldEnd(  );
            }

            if ( obj.VolumeFreeSpace != null ) {
                var field49 = new ModelField();
                field49.Name = "volumeFreeSpace";
                field49.Type = ModelType.Int64;
                field49.Id = 16;
                writer.WriteFieldBegin( field49 );
                writer.WriteInt64( obj.VolumeFreeSpace.Value );
                writer.WriteFieldEnd(  );
            }

            if ( obj.HasBattery != null ) {
                var field50 = new ModelField();
                field50.Name = "hasBattery";
                field50.Type = ModelType.Boolean;
                field50.Id = 17;
                writer.WriteFieldBegin( field50 );
                writer.WriteBoolean( obj.HasBattery.Value );
                writer.WriteFieldEnd(  );
            }

            // The Stop marker is what ends the reader's field loop; without it Deserialize would
            // try to read past the struct.
            writer.WriteFieldStop(  );
            writer.WriteStructEnd();
        }
    }
}
