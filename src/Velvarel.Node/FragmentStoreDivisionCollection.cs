/*
 * Holds FragmentStoreDivision entries as a basic map of child elements named division, keyed by
 * each element's start value. Clearing, index lookup and removal by position are passed straight
 * to the protected base collection methods.
 */
using System.Configuration;
using Velvarel.Core.Configuration;

namespace Velvarel.Node
{
    public class FragmentStoreDivisionCollection : ConfigurationElementCollection<string, FragmentStoreDivision>
    {
        public override ConfigurationElementCollectionType CollectionType
        {
            get
            {
                return ConfigurationElementCollectionType.BasicMap;
            }
        }

        protected override string ElementName
        {
            get
            {
                return "division";
            }
        }

        public void Clear()
        {
            base.BaseClear();
        }

        public int IndexOf(ConfigurationElement element)
        {
            return base.BaseIndexOf(element);
        }

        public void RemoveAt(int index)
        {
            base.BaseRemoveAt(index);
        }

        /// <summary>
        /// The key is the DivisionStart text, so lookups by key compare on the start attribute
        /// exactly as it was written.
        /// </summary>
        protected override string GetElementKey(FragmentStoreDivision element)
        {
            return element.DivisionStart;
        }
    }
}
