/*
 * One row of the legacy Folder table read by LocalMigrator; missing timestamps become the current
 * UTC time on migration.
 */
using System;
using Velvarel.Core;
using Velvarel.Core.Synchronization;

namespace Velvarel.Node.Sync.Schema.Migration
    {
    internal class LegacyFolder
        {
        public OverlayId Id { get; set; }
        public ulong Tick { get; set; }
        public DateTime? CreationTime { get; set; }
        public DateTime? LastUpdateTime { get; set; }
        }
    }
