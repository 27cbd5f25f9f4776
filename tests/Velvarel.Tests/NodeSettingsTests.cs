/*
 * Checks how NodeSettings reads its config file. Each test gives the process a new temporary
 * current directory and writes the file there under NodeConstants.ConfigFileName. It then loads
 * the file with LoadConfiguration followed by LoadSettings. Dispose puts the previous directory
 * back before it deletes the temporary one. The written file declares a node section handled by
 * NodeSettings, so the section's attributes and child elements become the settings' properties.
 */
using System;
using System.Configuration;
using System.IO;
using Velvarel.Core;
using Velvarel.Core.Configuration;
using Velvarel.Node;
using Xunit;

namespace Velvarel.Tests
{
    // node.config is read from the current directory, which these tests change for the whole process.
    [CollectionDefinition("CurrentDirectory", DisableParallelization = true)]
    public class CurrentDirectoryCollection
    {
    }

    [Collection("CurrentDirectory")]
    public class NodeSettingsTests : IDisposable
    {
        private readonly string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// Captured when the field is initialized, before the constructor changes the directory, so
        /// Dispose can put it back.
        /// </summary>
        private readonly string previousDirectory = Environment.CurrentDirectory;

        public NodeSettingsTests()
        {
            Directory.CreateDirectory(directory);
            Environment.CurrentDirectory = directory;
        }

        public void Dispose()
        {
            // Restored first, so the directory being deleted is no longer the process's current
            // directory.
            Environment.CurrentDirectory = previousDirectory;
            Directory.Delete(directory, true);
        }

        /// <summary>
        /// nodeAttributes goes inside the opening node tag and inner between the tags. For example,
        /// WriteNodeConfig("version=\"1.2\"") gives &lt;node version="1.2"&gt;&lt;/node&gt; inside
        /// the configuration element.
        /// </summary>
        private void WriteNodeConfig(string nodeAttributes, string inner = "")
        {
            File.WriteAllText(Path.Combine(directory, NodeConstants.ConfigFileName),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n" +
                "  <configSections>\n    <section name=\"node\" type=\"Velvarel.Node.NodeSettings, Velvarel.Node\" />\n  </configSections>\n" +
                "  <node " + nodeAttributes + ">" + inner + "</node>\n</configuration>\n");
        }

        /// <summary>
        /// Turns an id into the string form the secretKey attribute holds. The test expects
        /// SecretKey to read back equal to the original id.
        /// </summary>
        private static string Protect(OverlayId id)
        {
            return (string)new OverlayIdProtectedConfigurationConverter().ConvertTo(null, null, id, typeof(string));
        }

        /// <summary>
        /// Covers the top-level attributes and the nested contribution and sync elements, including
        /// a port number and a flag set to false.
        /// </summary>
        [Fact]
        public void NodeConfigLoadsFromCurrentDirectory()
        {
            var nodeId = OverlayId.Random();
            var secretKey = OverlayId.Random();
            WriteNodeConfig(
                "version=\"1.2\" nodeId=\"" + nodeId + "\" secretKey=\"" + Protect(secretKey) + "\" serverAddress=\"http://127.0.0.1:8090/\"",
                "<contribution enabled=\"true\" fragmentStorePath=\"/srv/fragments\" port=\"18080\" /><sync enabled=\"false\" />");

            var configuration = NodeSettings.LoadConfiguration();
            var settings = NodeSettings.LoadSettings(configuration);

            // FilePath is the full path of the file in the temporary current directory.
            Assert.Equal(Path.Combine(directory, NodeConstants.ConfigFileName), settings.FilePath);
            Assert.Equal(new Version(1, 2), settings.Version);
            Assert.Equal(nodeId, settings.NodeId);
            Assert.Equal(secretKey, settings.SecretKey);
            Assert.Equal(new Uri("http://127.0.0.1:8090/"), settings.GetServerAddress());
            Assert.True(settings.Contribution.Enabled);
            Assert.Equal("/srv/fragments", settings.Contribution.FragmentStorePath);
            Assert.Equal(18080, settings.Contribution.Port);
            Assert.False(settings.Sync.Enabled);
        }

        /// <summary>
        /// A file with no node section still loads, and LoadSettings returns null rather than
        /// throwing.
        /// </summary>
        [Fact]
        public void MissingSectionGivesNoSettings()
        {
            File.WriteAllText(Path.Combine(directory, NodeConstants.ConfigFileName),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n</configuration>\n");

            Assert.Null(NodeSettings.LoadSettings(NodeSettings.LoadConfiguration()));
        }

        [Fact]
        public void BadNodeIdIsAConfigurationError()
        {
            WriteNodeConfig("version=\"1.2\" nodeId=\"not-an-id\" secretKey=\"" + Protect(OverlayId.Random()) + "\"");

            // The lambda covers both loading the settings and reading NodeId, so the exception may
            // come from either step.
            Assert.Throws<ConfigurationErrorsException>(() => NodeSettings.LoadSettings(NodeSettings.LoadConfiguration()).NodeId);
        }
    }
}
