/*
 * Converts a string to a ReplicaId through ReplicaId.TryParse and throws NotSupportedException for
 * text that does not parse. Any other source type is handed to the base TypeConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Velvarel.Core.Synchronization
{
    /// <summary>
    /// Lets JSON carry a ReplicaId as its hex string (SyncSummary's replica map).
    /// </summary>
    public class ReplicaIdTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            // Only string is added here; every other source type is accepted exactly when the base
            // class accepts it.
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            ReplicaId id;
            if (value is string)
            {
                if (ReplicaId.TryParse((string)value, out id))
                {
                    return id;
                }

                throw new NotSupportedException();
            }

            return base.ConvertFrom(context, culture, value);
        }
    }
}
