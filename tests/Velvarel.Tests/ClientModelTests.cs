/*
 * Checks that client model objects survive being written and read back through ModelSerializer
 * over a MemoryStream. RoundTrip registers the node, sync node, storage node and node task
 * serializers, writes the model, rewinds the stream and fills a fresh instance. Each test then
 * compares fields of the original and the copy: a node with an IPEndPoint and no sync node, an
 * adjust-settings task and a recovery task, a folder with a key, and a recovery response with one
 * block.
 */
using System.IO;
using System.Net;
using Velvarel.Control.Client.Model;
using Velvarel.Control.Client.Model.Serializer;
using Velvarel.Core;
using Velvarel.Core.Serialization;
using Xunit;

namespace Velvarel.Tests
{
    using Node = Velvarel.Control.Client.Model.Node;

    public class ClientModelTests
    {
        // The serializers registered the way CloudControlClient registers them.
        private static T RoundTrip<T>(T model) where T : new()
        {
            var serializer = new ModelSerializer();
            serializer.AddTypeSerializer(typeof(Node), new NodeSerializer());
            serializer.AddTypeSerializer(typeof(SyncNode), new SyncNodeSerializer());
            serializer.AddTypeSerializer(typeof(StorageNode), new StorageNodeSerializer());
            serializer.AddTypeSerializer(typeof(NodeTask), new NodeTaskSerializer());

            // Deserialize fills the instance it is given rather than creating one, hence the new()
            // constraint on T.
            var read = new T();
            using (var stream = new MemoryStream())
            {
                serializer.Serialize(stream, model);
                // Writing leaves the MemoryStream positioned at its end, so without rewinding, the
                // read would start past all the data.
                stream.Position = 0;
                serializer.Deserialize(stream, read);
            }

            return read;
        }

        [Fact]
        public void NodeRoundTrips()
        {
            var node = new Node
            {
                Id = OverlayId.Random(),
                SecretKey = OverlayId.Random(),
                Name = "node",
                CustomerId = OverlayId.Random(),
                SoftwareVersion = "3.10.6.0",
                LastSeenIPAddress = new IPEndPoint(IPAddress.Loopback, 59234),
                VolumeSize = 1L << 40,
                HasBattery = false,
            };

            var read = RoundTrip(node);

            Assert.Equal(node.Id, read.Id);
            Assert.Equal(node.SecretKey, read.SecretKey);
            Assert.Equal(node.Name, read.Name);
            Assert.Equal(node.CustomerId, read.CustomerId);
            Assert.Equal(node.SoftwareVersion, read.SoftwareVersion);
            Assert.Equal(node.LastSeenIPAddress, read.LastSeenIPAddress);
            Assert.Equal(node.VolumeSize, read.VolumeSize);
            Assert.Equal(node.HasBattery, read.HasBattery);
            // SyncNode was never set, so the copy must keep it null rather than gain an empty one.
            Assert.Null(read.SyncNode);
        }

        [Fact]
        public void NodeTaskRoundTrips()
        {
            // The nine arguments are all different, so a swapped or dropped setting would make the
            // copy differ from the original.
            var task = NodeTask.CreateAdjustSettingsTask(100, 200, 300, 400, 5, 6, 7, 8, 9);

            var read = RoundTrip(task);

            Assert.Equal(task, read);
            Assert.Equal(NodeTask.SubType.AdjustSettings, read.Subclass.Type);
            // A recovery task takes no settings; the only check is that the subclass read back is
            // of the recovery type.
            Assert.IsType<NodeTask.RecoveryTask>(RoundTrip(NodeTask.CreateRecoveryTask()).Subclass);
        }

        [Fact]
        public void FolderRoundTrips()
        {
            var folder = new Folder
            {
                Id = 42,
                Name = "Documents",
                OwnerNodeId = OverlayId.Random(),
                EncryptionKey = new byte[] { 1, 2, 3, 4 },
                MaximumFileVersions = 5,
            };

            var read = RoundTrip(folder);

            Assert.Equal(folder.Id, read.Id);
            Assert.Equal(folder.Name, read.Name);
            Assert.Equal(folder.OwnerNodeId, read.OwnerNodeId);
            // xUnit compares byte arrays element by element, so this checks the key's contents,
            // not its reference.
            Assert.Equal(folder.EncryptionKey, read.EncryptionKey);
            Assert.Equal(folder.MaximumFileVersions, read.MaximumFileVersions);
        }

        [Fact]
        public void FileRecoveryResponseKeepsItsBlocks()
        {
            var response = new FileRecoveryResponse
            {
                FolderId = 7,
                RelativePath = "a.txt",
                BlockRecoveryInfo = new[] { new FileRecoveryBlockInfo(5, 1, new byte[] { 1, 2 }) },
            };

            var read = RoundTrip(response);

            // Assert.Single fails unless exactly one block was read back, and returns that block
            // for the field checks.
            var block = Assert.Single(read.BlockRecoveryInfo);
            Assert.Equal(5ul, block.BlockId);
            Assert.Equal(1u, block.BlockNumber);
            Assert.Equal(new byte[] { 1, 2 }, block.BlockHash);
        }
    }
}
