namespace Velvarel.Core.Configuration
{
    /// <summary>
    /// Reads and writes an OverlayId configuration attribute as its text.
    /// </summary>
    public class OverlayIdConfigurationConverter : TextConfigurationConverter
    {
        /// <summary>
        /// Parses the attribute text with the string constructor of OverlayId.
        /// </summary>
        public OverlayIdConfigurationConverter()
            : base(text => new OverlayId(text))
        {
        }
    }
}
