using Velvarel.Core.Configuration;
using System;
using System.Configuration;

namespace Velvarel.Node
{
    /// <summary>
    /// Provides programmatic access to the synchronization folder configuration data stored in the application configuration file.
    /// </summary>
    public class SyncFolderMappingCollection : ConfigurationElementCollection<String, SyncFolderMapping>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SyncFolderMappingCollection"/> class.
        /// </summary>
        public SyncFolderMappingCollection()
        {
        }

        /// <summary>
        /// BasicMap lets each mapping appear directly as its own element, with no add, remove or
        /// clear tags.
        /// </summary>
        public override ConfigurationElementCollectionType CollectionType
        {
            get { return ConfigurationElementCollectionType.BasicMap; }
        }

        /// <summary>
        /// This is the tag each mapping must use in the configuration file.
        /// </summary>
        protected override string ElementName
        {
            get { return "folder"; }
        }

        public void Clear()
        {
            BaseClear();
        }

        public int IndexOf(ConfigurationElement element)
        {
            return BaseIndexOf(element);
        }

        public void RemoveAt(int index)
        {
            BaseRemoveAt(index);
        }

        protected override string GetElementKey(SyncFolderMapping element)
        {
            // All three values form the key, so mappings that share a local path but differ in
            // remote folder stay separate entries.
            return element.LocalPath + element.RemoteFolderId.ToString() + element.RemoteFolderName;
        }
    }
}
