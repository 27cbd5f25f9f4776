using System;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;

namespace Velvarel.Core.Configuration
{
    /// <summary>
    /// Reads a configuration attribute with the given parser and writes it as the value's text.
    /// </summary>
    public abstract class TextConfigurationConverter : ConfigurationConverterBase
    {
        private readonly Func<string, object> parse;

        protected TextConfigurationConverter(Func<string, object> parse)
        {
            this.parse = parse;
        }

        /// <summary>
        /// The parser decides how bad text fails, and its exception reaches the configuration
        /// system.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            return parse((string)value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // Writes ToString, so each parser must accept the text that its type's ToString
            // produces.
            return value.ToString();
        }
    }
}
