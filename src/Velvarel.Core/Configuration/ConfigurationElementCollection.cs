using System.Configuration;

namespace Velvarel.Core.Configuration
{
    /// <summary>
    /// A configuration element collection of one element type, keyed by one key type.
    /// </summary>
    public abstract class ConfigurationElementCollection<TKey, TElement> : ConfigurationElementCollection
        where TElement : ConfigurationElement, new()
    {
        public void Add(TElement element)
        {
            BaseAdd(element);
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new TElement();
        }

        /// <summary>
        /// The base class asks for keys as objects, and this forwards to the typed overload. An
        /// element of another type throws InvalidCastException.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return GetElementKey((TElement)element);
        }

        protected abstract TKey GetElementKey(TElement element);
    }
}
