/*
 * Converts strings into ItemId values through ItemId.TryParse, so ItemIds can be read back when
 * used as JSON object keys. Only string input is handled here. Every other source type, and the
 * conversion back out, is passed on to the base TypeConverter.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Globalization;
using System.Resources;

namespace Velvarel.Core.Synchronization
{
    /// <summary>
    /// ItemIdTypeConverter type converter, used to serialize/deserialize ItemIds as JSON object keys.
    /// </summary>
    public class ItemIdTypeConverter : TypeConverter
    {
        /// <summary>
        /// Reporting string support lets serializers hand key text to ConvertFrom.
        /// </summary>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(string))
            {
                return true;
            }

            return base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string)
            {
                ItemId id;
                // TryParse decides the string format, and a successful parse returns the boxed
                // ItemId.
                if (ItemId.TryParse((string)value, out id))
                {
                    return id;
                }

                // A string that does not parse raises NotSupportedException instead of falling
                // back to the base converter.
                throw new NotSupportedException();
            }

            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(
            ITypeDescriptorContext context,
            CultureInfo culture,
            object value,
            Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                ((ItemId)value).ToString();
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
