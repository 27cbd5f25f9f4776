/*
 * Converts an Organization to and from the tagged field stream. Deserialize loops over fields
 * until a Stop marker, keeping fields whose id and wire type it knows and skipping everything
 * else. Serialize always writes id, type, bandwidthType, managerOrganizationId, the three
 * storage-credit numbers and restricted; the remaining fields are written only when non-null. The
 * nested User and FreePolicyConfigSettings values are handled by their own serializers inside the
 * enclosing field. CompanyName is tied to two ids, 6 and 24, in both directions.
 */
using Velvarel.Core;
using Velvarel.Core.Serialization;
#pragma warning disable 168,169,219
namespace Velvarel.Control.Client.Model.Serializer
{
    /// <summary>
    /// Stateless; nested serializers are created only when a nested field is met.
    /// </summary>
    public class OrganizationSerializer : IModelSerializer
    {
        /// <summary>
        /// Fills the supplied Organization in place, so fields missing from the stream leave
        /// existing values unchanged.
        /// </summary>
        public void Deserialize( ModelReader reader, object x ) {
            // A non-Organization argument becomes null here, and the first property assignment
            // then throws.
            var obj = x as Organization;
            reader.ReadStructBegin(  );

            while ( true ) {
                var field = reader.ReadFieldBegin(  );

                // On Stop the loop ends without calling ReadFieldEnd; ReadStructEnd follows
                // directly.
                if ( field.Type == ModelType.Stop ) {
                    break;
                }

                switch ( field.Id ) {
                    case 1:
                        if ( field.Type == ModelType.STRUCT ) {
                            var organizationId = default(OverlayId);
                            organizationId.Read( reader );
                            obj.Id = organizationId;
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    // Ids 2 to 5, 14 to 16, 18, 23 and 25 to 28 have no case and are skipped by
                    // the default branch.
                    case 6:
                        if ( field.Type == ModelType.String ) {
                            obj.CompanyName = reader.ReadString(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 7:
                        if ( field.Type == ModelType.String ) {
                            obj.AddressLine1 = reader.ReadString(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 8:
                        if ( field.Type == ModelType.String ) {
                            obj.AddressLine2 = reader.ReadString(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 9:
                        if ( field.Type == ModelType.String ) {
                            obj.City = reader.ReadString(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 10:
                        if ( field.Type == ModelType.String ) {
                            obj.PostalCode = reader.ReadString(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 11:
                        if ( field.Type == ModelType.String ) {
                            obj.Country = reader.ReadString(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 12:
                        if ( field.Type == ModelType.String ) {
                            obj.State = reader.ReadString(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 13:
                        if ( field.Type == ModelType.String ) {
                            obj.PhoneNumber = reader.ReadString(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 17:
                        if ( field.Type == ModelType.String ) {
                            obj.LogoImageUrl = reader.ReadString(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 19:
                        if ( field.Type == ModelType.Byte ) {
                            // The byte is cast to the enum with no range check, so a byte value
                            // with no named member still produces an enum value carrying that
                            // number.
                            obj.Type = (OrganizationType)reader.ReadByte(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 20:
                        if ( field.Type == ModelType.Byte ) {
                            // Read under the field name bandwidthType, but stored in
                            // ConnectionType, with the same unchecked byte-to-enum cast.
                            obj.ConnectionType = (ConnectionType)reader.ReadByte(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 21:
                        if ( field.Type == ModelType.Boolean ) {
                            obj.HasAdvanceITSkills = reader.ReadBoolean(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 22:
                        if ( field.Type == ModelType.String ) {
                            obj.LeadSource = reader.ReadString(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    // Id 24 also sets CompanyName. Serialize writes the same value under both 6
                    // and 24, so whichever of the two arrives later wins; with the writer's
                    // ascending order that is id 24.
                    case 24:
                        if ( field.Type == ModelType.String ) {
                            obj.CompanyName = reader.ReadString(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 29:
                        if ( field.Type == ModelType.STRUCT ) {
                            // Filled by OverlayId.Read on a default-initialised local before being
                            // assigned.
                            var managerOrganizationId = default(OverlayId);
                            managerOrganizationId.Read( reader );
                            obj.ManagerOrganizationId = managerOrganizationId;
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 30:
                        if ( field.Type == ModelType.String ) {
                            obj.ManagerLogoImageUrl = reader.ReadString(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 31:
                        if ( field.Type == ModelType.Int32 ) {
                            // StorageCreditsReceived is a signed 32-bit value, while the two
                            // storage sizes that follow are unsigned 64-bit; each must arrive with
                            // exactly that wire type or it is skipped.
                            obj.StorageCreditsReceived = reader.ReadInt32(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 32:
                        if ( field.Type == ModelType.UInt64 ) {
                            obj.StoragePerCreditWhenContributing = reader.ReadUInt64(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 33:
                        if ( field.Type == ModelType.UInt64 ) {
                            obj.MaxFreeStorageWhenContributing = reader.ReadUInt64(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 34:
                        if ( field.Type == ModelType.STRUCT ) {
                            // The User serializer reads the whole nested struct, including its
                            // Stop marker and end, and the resulting User replaces any existing
                            // one.
                            var userSerializer = new UserSerializer(  );
                            var user = new User(  );
                            userSerializer.Deserialize( reader, user );
                            obj.User = user;
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 35:
                        if ( field.Type == ModelType.Boolean ) {
                            obj.Restricted = reader.ReadBoolean(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 36:
                        if ( field.Type == ModelType.STRUCT ) {
                            // Handled the same way as User: a new settings object is filled by its
                            // own serializer and then assigned.
                            var settingsSerializer = new FreePolicyConfigSettingsSerializer(  );
                            var settings = new FreePolicyConfigSettings(  );
                            settingsSerializer.Deserialize( reader, settings );
                            obj.FreePolicyConfigSettings = settings;
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    // Unknown ids are consumed by type and ignored, so newer fields do not break
                    // this reader.
                    default:
                        reader.Skip( field.Type );
                        break;
                }

                // Called after every non-Stop field, including skipped ones, to keep field
                // begin/end calls balanced.
                reader.ReadFieldEnd(  );
            }

            reader.ReadStructEnd(  );
        }

        /// <summary>
        /// Writes fields in ascending id order. The reader here dispatches only on Id and Type and
        /// never looks at the descriptor's Name, so Name values such as "companyname" and "name"
        /// matter only to whatever the writer does with them.
        /// </summary>
        public void Serialize( ModelWriter writer, object x ) {
            var obj = x as Organization;
            var struct30 = new ModelStruct();
            writer.WriteStructBegin( struct30 );
            var field106 = new ModelField();
            field106.Name = "id";
            field106.Type = ModelType.STRUCT;
            field106.Id = 1;
            writer.WriteFieldBegin( field106 );
            // Id has no null check and is always written as field 1.
            obj.Id.Write( writer );
            writer.WriteFieldEnd(  );

            // The first of two writes of CompanyName; id 24 below repeats the same value under the
            // name "name".
            if ( obj.CompanyName != null ) {
                var field122 = new ModelField();
                field122.Name = "companyname";
                field122.Type = ModelType.String;
                field122.Id = 6;
                writer.WriteFieldBegin( field122 );
                writer.WriteString( obj.CompanyName );
                writer.WriteFieldEnd(  );
            }

            if ( obj.AddressLine1 != null ) {
                var field123 = new ModelField();
                field123.Name = "addressLine1";
                field123.Type = ModelType.String;
                field123.Id = 7;
                writer.WriteFieldBegin( field123 );
                writer.WriteString( obj.AddressLine1 );
                writer.WriteFieldEnd(  );
            }

            if ( obj.AddressLine2 != null ) {
                var field124 = new ModelField();
                field124.Name = "addressLine2";
                field124.Type = ModelType.String;
                field124.Id = 8;
                writer.WriteFieldBegin( field124 );
                writer.WriteString( obj.AddressLine2 );
                writer.WriteFieldEnd(  );
            }

            if ( obj.City != null ) {
                var field125 = new ModelField();
                field125.Name = "city";
                field125.Type = ModelType.String;
                field125.Id = 9;
                writer.WriteFieldBegin( field125 );
                writer.WriteString( obj.City );
                writer.WriteFieldEnd(  );
            }

            if ( obj.PostalCode != null ) {
                var field126 = new ModelField();
                field126.Name = "postalCode";
                field126.Type = ModelType.String;
                field126.Id = 10;
                writer.WriteFieldBegin( field126 );
                writer.WriteString( obj.PostalCode );
                writer.WriteFieldEnd(  );
            }

            if ( obj.Country != null ) {
                var field127 = new ModelField();
                field127.Name = "country";
                field127.Type = ModelType.String;
                field127.Id = 11;
                writer.WriteFieldBegin( field127 );
                writer.WriteString( obj.Country );
                writer.WriteFieldEnd(  );
            }

            if ( obj.State != null ) {
                var field128 = new ModelField();
                field128.Name = "state";
                field128.Type = ModelType.String;
                field128.Id = 12;
                writer.WriteFieldBegin( field128 );
                writer.WriteString( obj.State );
                writer.WriteFieldEnd(  );
            }

            if ( obj.PhoneNumber != null ) {
                var field129 = new ModelField();
                field129.Name = "phoneNumber";
                field129.Type = ModelType.String;
                field129.Id = 13;
                writer.WriteFieldBegin( field129 );
                writer.WriteString( obj.PhoneNumber );
                writer.WriteFieldEnd(  );
            }

            if ( obj.LogoImageUrl != null ) {
                var field130 = new ModelField();
                field130.Name = "logoImageUrl";
                field130.Type = ModelType.String;
                field130.Id = 17;
                writer.WriteFieldBegin( field130 );
                writer.WriteString( obj.LogoImageUrl );
                writer.WriteFieldEnd(  );
            }

            // Type and ConnectionType are written on every call, each cast to a single byte.
            var field131 = new ModelField();
            field131.Name = "type";
            field131.Type = ModelType.Byte;
            field131.Id = 19;
            writer.WriteFieldBegin( field131 );
            writer.WriteByte( (byte)obj.Type );
            writer.WriteFieldEnd(  );
            // The wire name is "bandwidthType" even though the property is ConnectionType; the
            // reader matches by id 20 and ignores the name.
            var field132 = new ModelField();
            field132.Name = "bandwidthType";
            field132.Type = ModelType.Byte;
            field132.Id = 20;
            writer.WriteFieldBegin( field132 );
            writer.WriteByte( (byte)obj.ConnectionType );
            writer.WriteFieldEnd(  );

            // HasAdvanceITSkills is nullable and is written only when it holds a value.
            if ( obj.HasAdvanceITSkills != null ) {
                var field133 = new ModelField();
                field133.Name = "hasAdvanceITSkills";
                field133.Type = ModelType.Boolean;
                field133.Id = 21;
                writer.WriteFieldBegin( field133 );
                writer.WriteBoolean( obj.HasAdvanceITSkills.Value );
                writer.WriteFieldEnd(  );
            }

            if ( obj.LeadSource != null ) {
                var field134 = new ModelField();
                field134.Name = "leadSource";
                field134.Type = ModelType.String;
                field134.Id = 22;
                writer.WriteFieldBegin( field134 );
                writer.WriteString( obj.LeadSource );
                writer.WriteFieldEnd(  );
            }

            // Uses the same null check as id 6, so ids 6 and 24 are either both present or both
            // absent.
            if ( obj.CompanyName != null ) {
                var field135 = new ModelField();
                field135.Name = "name";
                field135.Type = ModelType.String;
                field135.Id = 24;
                writer.WriteFieldBegin( field135 );
                writer.WriteString( obj.CompanyName );
                writer.WriteFieldEnd(  );
            }

            // ManagerOrganizationId is written without a null check, unlike Node's nullable
            // CustomerId.
            var field136 = new ModelField();
            field136.Name = "managerOrganizationId";
            field136.Type = ModelType.STRUCT;
            field136.Id = 29;
            writer.WriteFieldBegin( field136 );
            obj.ManagerOrganizationId.Write( writer );
            writer.WriteFieldEnd(  );

            if ( obj.ManagerLogoImageUrl != null ) {
                var field137 = new ModelField();
                field137.Name = "managerLogoImageUrl";
                field137.Type = ModelType.String;
                field137.Id = 30;
                writer.WriteFieldBegin( field137 );
                writer.WriteString( obj.ManagerLogoImageUrl );
                writer.WriteFieldEnd(  );
            }

            // The three storage-credit values are plain numbers with no null check, so all three
            // are always written, even when zero.
            var field138 = new ModelField();
            field138.Name = "storageCreditsReceived";
            field138.Type = ModelType.Int32;
            field138.Id = 31;
            writer.WriteFieldBegin( field138 );
            writer.WriteInt32( obj.StorageCreditsReceived );
            writer.WriteFieldEnd(  );
            var field139 = new ModelField();
            field139.Name = "storagePerCreditWhenContributing";
            field139.Type = ModelType.UInt64;
            field139.Id = 32;
            writer.WriteFieldBegin( field139 );
            writer.WriteUInt64( obj.StoragePerCreditWhenContributing );
            writer.WriteFieldEnd(  );
            var field140 = new ModelField();
            field140.Name = "maxFreeStorageWhenContributing";
            field140.Type = ModelType.UInt64;
            field140.Id = 33;
            writer.WriteFieldBegin( field140 );
            writer.WriteUInt64( obj.MaxFreeStorageWhenContributing );
            writer.WriteFieldEnd(  );

            // The nested User is written only when present; its serializer frames its own struct
            // inside field 34.
            if ( obj.User != null ) {
                var userSerializer = new UserSerializer(  );
                var field142 = new ModelField();
                field142.Name = "user";
                field142.Type = ModelType.STRUCT;
                field142.Id = 34;
                writer.WriteFieldBegin( field142 );
                userSerializer.Serialize( writer, obj.User );
                writer.WriteFieldEnd(  );
            }

            // Restricted is a plain bool and is always written, so a reader always receives id 35.
            var field143 = new ModelField();
            field143.Name = "restricted";
            field143.Type = ModelType.Boolean;
            field143.Id = 35;
            writer.WriteFieldBegin( field143 );
            writer.WriteBoolean( obj.Restricted );
            writer.WriteFieldEnd(  );

            // Written only when non-null, through its own serializer, as field 36.
            if ( obj.FreePolicyConfigSettings != null ) {
                var settingsSerializer = new FreePolicyConfigSettingsSerializer(  );
                var field145 = new ModelField();
                field145.Name = "freePolicyConfigSettings";
                field145.Type = ModelType.STRUCT;
                field145.Id = 36;
                writer.WriteFieldBegin( field145 );
                settingsSerializer.Serialize( writer, obj.FreePolicyConfigSettings );
                writer.WriteFieldEnd(  );
            }

            // The Stop marker ends the reader's loop and must come before WriteStructEnd.
            writer.WriteFieldStop(  );
            writer.WriteStructEnd();
        }
    }
}
