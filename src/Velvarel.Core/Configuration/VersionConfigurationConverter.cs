using System;

namespace Velvarel.Core.Configuration
{
    /// <summary>
    /// Reads and writes a Version configuration attribute as its text.
    /// </summary>
    public class VersionConfigurationConverter : TextConfigurationConverter
    {
        /// <summary>
        /// Accepts two to four dot-separated numbers, as the Version constructor does.
        /// </summary>
        public VersionConfigurationConverter()
            : base(text => new Version(text))
        {
        }
    }
}
