/*
 * Reads and writes a User as numbered fields 1 to 11: the OverlayId, email, an embedded manager
 * Organization, three password strings, first and last name, activation code, the activation flag
 * and the minimum password length. The organization is nested by handing the same reader or writer
 * to a new OrganizationSerializer between this field's begin and end. Serialize always writes the
 * id, the activation flag and the minimum password length, and each reference field only when it
 * is not null. Deserialize accepts fields in any order, fills only those that arrive with the
 * expected type and skips the rest.
 */
using Velvarel.Core;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model.Serializer
{
    public class UserSerializer : IModelSerializer
    {
        public void Deserialize(ModelReader reader, object x)
        {
            // x must be a User; for another type the as-cast gives null and the first matched
            // field would throw on assignment.
            var instance = x as User;
            reader.ReadStructBegin();

            while (true)
            {
                ModelField field = reader.ReadFieldBegin();
                if (field.Type == ModelType.Stop)
                {
                    break;
                }

                switch (field.Id)
                {
                    case 1:
                        if(field.Type == ModelType.Object)
                        {
                            var id = new OverlayId();
                            id.Read(reader);
                            // Id is assigned only after OverlayId has read its content from the
                            // stream.
                            instance.Id = id;
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 2:
                        if (field.Type == ModelType.String)
                        {
                            instance.Email = reader.ReadString();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 3:
                        // A new Organization is filled by OrganizationSerializer from the same
                        // reader and then assigned, so ManagerOrganization is replaced, not
                        // merged; a field 3 of another type leaves it unchanged.
                        if (field.Type == ModelType.Object)
                        {
                            var organizationSerializer = new OrganizationSerializer();
                            var managerOrganization = new Organization();
                            organizationSerializer.Deserialize(reader, managerOrganization);
                            instance.ManagerOrganization = managerOrganization;
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 4:
                        // Fields 2 and 4 to 9 are all strings and follow one pattern: read when
                        // typed String, otherwise skipped.
                        if (field.Type == ModelType.String)
                        {
                            instance.Password = reader.ReadString();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 5:
                        if (field.Type == ModelType.String)
                        {
                            instance.ConfirmPassword = reader.ReadString();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 6:
                        if (field.Type == ModelType.String)
                        {
                            instance.NewPassword = reader.ReadString();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 7:
                        if (field.Type == ModelType.String)
                        {
                            instance.FirstName = reader.ReadString();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 8:
                        if (field.Type == ModelType.String)
                        {
                            instance.LastName = reader.ReadString();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 9:
                        if (field.Type == ModelType.String)
                        {
                            instance.ActivationCode = reader.ReadString();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 10:
                        // Read only when typed Boolean; a differently typed field 10 leaves
                        // Activated unchanged.
                        if (field.Type == ModelType.Boolean)
                        {
                            instance.Activated = reader.ReadBoolean();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;
                    case 11:
                        // Read only when typed Int32, matching the type Serialize writes for id
                        // 11.
                        if (field.Type == ModelType.Int32)
                        {
                            instance.MinimumPasswordLength = reader.ReadInt32();
                        }
                        else
                        {
                            reader.Skip(field.Type);
                        }
                        break;

                    // Any id outside 1 to 11 is passed to reader.Skip.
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
            var instance = x as User;
            writer.WriteStructBegin(new ModelStruct());

            writer.WriteFieldBegin(new ModelField("id", 1, ModelType.Object));
            // Id is written without a null check, so it must be set before Serialize is called.
            instance.Id.Write(writer);
            writer.WriteFieldEnd();

            if (instance.Email != null)
            {
                writer.WriteFieldBegin(new ModelField("email", 2, ModelType.String));
                writer.WriteString(instance.Email);
                writer.WriteFieldEnd();
            }

            if (instance.ManagerOrganization != null)
            {
                // Only a non-null organization is written; the nested serializer writes inside
                // field 3's begin and end, the mirror of case 3 in Deserialize.
                var organizationSerializer = new OrganizationSerializer();
                writer.WriteFieldBegin(new ModelField("managerOrganization", 3, ModelType.Object));
                organizationSerializer.Serialize(writer, instance.ManagerOrganization);
                writer.WriteFieldEnd();
            }
            // Each of the three password strings is sent whenever it is not null, independently of
            // the others; an empty string still counts as present.
            if (instance.Password != null)
            {
                writer.WriteFieldBegin(new ModelField("password", 4, ModelType.String));
                writer.WriteString(instance.Password);
                writer.WriteFieldEnd();
            }
            if (instance.ConfirmPassword != null)
            {
                writer.WriteFieldBegin(new ModelField("confirmPassword", 5, ModelType.String));
                writer.WriteString(instance.ConfirmPassword);
                writer.WriteFieldEnd();
            }
            if (instance.NewPassword != null)
            {
                writer.WriteFieldBegin(new ModelField("newPassword", 6, ModelType.String));
                writer.WriteString(instance.NewPassword);
                writer.WriteFieldEnd();
            }

            if (instance.FirstName != null)
            {
                writer.WriteFieldBegin(new ModelField("firstName", 7, ModelType.String));
                writer.WriteString(instance.FirstName);
                writer.WriteFieldEnd();
            }

            if (instance.LastName != null)
            {
                writer.WriteFieldBegin(new ModelField("lastName", 8, ModelType.String));
                writer.WriteString(instance.LastName);
                writer.WriteFieldEnd();
            }

            // A null ActivationCode is left out, so a reader keeps whatever ActivationCode it
            // already had.
            if (instance.ActivationCode != null)
            {
                writer.WriteFieldBegin(new ModelField("activationCode", 9, ModelType.String));
                writer.WriteString(instance.ActivationCode);
                writer.WriteFieldEnd();
            }
            
            // Named isActivated on the wire while the property is Activated; the reader matches
            // only on id 10 and the Boolean type.
            writer.WriteFieldBegin(new ModelField("isActivated", 10, ModelType.Boolean));
            writer.WriteBoolean(instance.Activated);
            writer.WriteFieldEnd();
            
            // Always written, so a reader receives an explicit value even when it is zero.
            writer.WriteFieldBegin(new ModelField("minimumPasswordLength", 11, ModelType.Int32));
            writer.WriteInt32(instance.MinimumPasswordLength);
            writer.WriteFieldEnd();

            // The stop marker ends the read loop in Deserialize and must come before the struct
            // end.
            writer.WriteFieldStop();
            writer.WriteStructEnd();
        }
    }
}
