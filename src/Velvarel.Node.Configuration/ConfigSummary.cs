/*
 * A label and value pair with a flag named Header, as plain settable properties.
 */
namespace Velvarel.Node.Configuration
{
    public class ConfigSummary
    {
        public bool Header { get; set; }

        public string Label { get; set; }

        public string Value { get; set; }
    }
}
