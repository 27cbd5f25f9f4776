/*
 * Models one configuration element with two required attributes. The start attribute is also the
 * element's key within a collection. Both values are read and written through the base element's
 * attribute indexer.
 */
using System.Configuration;

namespace Velvarel.Node
{
    public class FragmentStoreDivision : ConfigurationElement
    {
        [ConfigurationProperty("start", IsRequired = true, IsKey = true)]
        public string DivisionStart
        {
            get
            {
                // The as cast returns null, rather than throwing, when the stored value is not a
                // string.
                return this["start"] as string;
            }
            set
            {
                this["start"] = value;
            }
        }

        [ConfigurationProperty("path", IsRequired = true)]
        public string DivisionPath
        {
            get
            {
                return this["path"] as string;
            }
            set
            {
                this["path"] = value;
            }
        }
    }
}
