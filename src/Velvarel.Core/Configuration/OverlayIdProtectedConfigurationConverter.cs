/*
 * Converts an OverlayId to and from configuration text. Its string form is taken as UTF-8,
 * encrypted with DPAPI under machine scope and base64-encoded, so the value reads back only on the
 * same machine.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Velvarel.Core.Configuration
{
    /// <summary>
    /// Reads and writes an OverlayId configuration attribute encrypted for this machine (base64).
    /// </summary>
    public class OverlayIdProtectedConfigurationConverter : ConfigurationConverterBase
    {
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            // Undoes ConvertTo in reverse order: base64, then DPAPI with no extra entropy, then
            // UTF-8. A value protected on another machine throws CryptographicException.
            byte[] text = ProtectedData.Unprotect(Convert.FromBase64String((string)value), null, DataProtectionScope.LocalMachine);
            return new OverlayId(Encoding.UTF8.GetString(text));
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            byte[] text = Encoding.UTF8.GetBytes(value.ToString());
            return Convert.ToBase64String(ProtectedData.Protect(text, null, DataProtectionScope.LocalMachine));
        }
    }
}
