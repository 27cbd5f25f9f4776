using System.Configuration;

namespace Velvarel.Core.Configuration
{
    /// <summary>
    /// A configuration section declared by its type and assembly name alone, so the file
    /// still loads after the assembly's version changes.
    /// </summary>
    public abstract class ConfigurationSectionWithoutVersion : ConfigurationSection
    {
        protected ConfigurationSectionWithoutVersion()
        {
            // The type name plus the simple assembly name, with no version, culture or public key
            // token.
            SectionInformation.Type = GetType().FullName + ", " + GetType().Assembly.GetName().Name;
        }
    }
}
