using System;
using Velvarel.Core.Seda;
using Velvarel.Core.Synchronization;

namespace Velvarel.Node.Sync
{
    /// <summary>
    /// One change of a batch on its way through the local change applier's stage.
    /// </summary>
    public class ItemApplyJob : Event
    {
        public ItemVersion ItemMetadata { get; set; }

        public ItemChange SourceItem { get; set; }

        /// <summary>
        /// Hides the base Size so that an object initializer can set it; reads and writes go to
        /// base.Size.
        /// </summary>
        public new long Size
        {
            get { return base.Size; }
            set { base.Size = value; }
        }

        /// <summary>Why the change was not applied, if it failed.</summary>
        public Exception Failure { get; set; }
    }
}
