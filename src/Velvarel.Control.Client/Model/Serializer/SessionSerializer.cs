/*
 * Converts a Session's Email, Password, Durable and Version to and from the tagged field stream.
 * Deserialize reads fields until a Stop marker and skips unknown ids or mismatched types;
 * Serialize always writes Durable, and writes the three strings only when they are non-null.
 */
using Velvarel.Core;
using Velvarel.Core.Serialization;
#pragma warning disable 168,169,219
namespace Velvarel.Control.Client.Model.Serializer
{
    public class SessionSerializer : IModelSerializer
    {
        /// <summary>
        /// Fills the supplied Session in place; strings missing from the stream keep their prior
        /// values.
        /// </summary>
        public void Deserialize( ModelReader reader, object x ) {
            var obj = x as Session;
            reader.ReadStructBegin(  );

            while ( true ) {
                var field = reader.ReadFieldBegin(  );

                if ( field.Type == ModelType.Stop ) {
                    break;
                }

                // Only ids 1 to 4 are recognised, each with a single expected type; anything else
                // is skipped.
                switch ( field.Id ) {
                    case 1:
                        if ( field.Type == ModelType.String ) {
                            obj.Email = reader.ReadString(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 2:
                        if ( field.Type == ModelType.String ) {
                            obj.Password = reader.ReadString(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    // Version is a string field here, not a number, so a value sent with any other
                    // wire type is skipped.
                    case 3:
                        if ( field.Type == ModelType.Boolean ) {
                            obj.Durable = reader.ReadBoolean(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    case 4:
                        if ( field.Type == ModelType.String ) {
                            obj.Version = reader.ReadString(  );
                        }
                        else {
                            reader.Skip( field.Type );
                        }

                        break;

                    default:
                        reader.Skip( field.Type );
                        break;
                }

                reader.ReadFieldEnd(  );
            }

            reader.ReadStructEnd(  );
        }

        /// <summary>
        /// Writes ids 1 to 4 in order and then a Stop marker.
        /// </summary>
        public void Serialize( ModelWriter writer, object x ) {
            var obj = x as Session;
            var struct38 = new ModelStruct();
            writer.WriteStructBegin( struct38 );

            // Email is written under the field name "username"; the reader dispatches only on id
            // 1, so the name does not affect Deserialize.
            if ( obj.Email != null ) {
                var field47 = new ModelField();
                field47.Name = "username";
                field47.Type = ModelType.String;
                field47.Id = 1;
                writer.WriteFieldBegin( field47 );
                writer.WriteString( obj.Email );
                writer.WriteFieldEnd(  );
            }

            if ( obj.Password != null ) {
                var field48 = new ModelField();
                field48.Name = "password";
                field48.Type = ModelType.String;
                field48.Id = 2;
                writer.WriteFieldBegin( field48 );
                writer.WriteString( obj.Password );
                writer.WriteFieldEnd(  );
            }

            // Durable is a plain bool with no null check, so it is always sent, even when false.
            var field49 = new ModelField();
            field49.Name = "durable";
            field49.Type = ModelType.Boolean;
            field49.Id = 3;
            writer.WriteFieldBegin( field49 );
            writer.WriteBoolean( obj.Durable );
            writer.WriteFieldEnd(  );

            if ( obj.Version != null ) {
                var field50 = new ModelField();
                field50.Name = "version";
                field50.Type = ModelType.String;
                field50.Id = 4;
                writer.WriteFieldBegin( field50 );
                writer.WriteString( obj.Version );
                writer.WriteFieldEnd(  );
            }

            // Stop, then struct end, mirror the reader's loop exit and ReadStructEnd.
            writer.WriteFieldStop(  );
            writer.WriteStructEnd();
        }
    }
}
