/*
 * Round-trips a custom configuration section through a real .config file. TestSettings holds its
 * values through the ConfigurationSection indexer, with type converters for a Version and two
 * OverlayId values, a nested credentials element and a keyed collection of paths. The test saves
 * the section to a temporary file and checks the written text. It then reopens the file and
 * compares every property before deleting it.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using Velvarel.Core;
using Velvarel.Core.Configuration;
using Xunit;

namespace Velvarel.Tests
{
    public class TestSettings : ConfigurationSectionWithoutVersion
    {
        [ConfigurationProperty("version", IsRequired = true)]
        [TypeConverter(typeof(VersionConfigurationConverter))]
        public Version Version
        {
            get { return this["version"] as Version; }
            set { this["version"] = value; }
        }

        [ConfigurationProperty("nodeId", IsRequired = true)]
        [TypeConverter(typeof(OverlayIdConfigurationConverter))]
        public OverlayId NodeId
        {
            get { return (OverlayId)this["nodeId"]; }
            set { this["nodeId"] = value; }
        }

        /// <summary>
        /// This converter is expected to keep the key out of the saved file in readable form; the
        /// test checks that secretKey.ToString() does not appear in the text.
        /// </summary>
        [ConfigurationProperty("secretKey", IsRequired = true)]
        [TypeConverter(typeof(OverlayIdProtectedConfigurationConverter))]
        public OverlayId SecretKey
        {
            get { return (OverlayId)this["secretKey"]; }
            set { this["secretKey"] = value; }
        }

        [ConfigurationProperty("credentials", DefaultValue = null)]
        public CredentialsSettings Credentials
        {
            get { return this["credentials"] as CredentialsSettings; }
            set { this["credentials"] = value; }
        }

        [ConfigurationProperty("paths")]
        public TestPathCollection Paths
        {
            get { return this["paths"] as TestPathCollection; }
            set { this["paths"] = value; }
        }
    }

    public class TestPath : ConfigurationElement
    {
        [ConfigurationProperty("path", IsKey = true)]
        public string Path
        {
            get { return (string)this["path"]; }
            set { this["path"] = value; }
        }
    }

    /// <summary>
    /// BasicMap writes each entry as a plain element named by ElementName, "item", with no add,
    /// remove or clear tags, keyed by its path.
    /// </summary>
    public class TestPathCollection : ConfigurationElementCollection<string, TestPath>
    {
        public override ConfigurationElementCollectionType CollectionType
        {
            get { return ConfigurationElementCollectionType.BasicMap; }
        }

        protected override string ElementName
        {
            get { return "item"; }
        }

        protected override string GetElementKey(TestPath element)
        {
            return element.Path;
        }
    }

    public class ConfigurationTests
    {
        private static System.Configuration.Configuration Open(string path)
        {
            // Maps the exe configuration onto the given file, so reads and writes go to the
            // temporary file instead of the test host's own config.
            return ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = path }, ConfigurationUserLevel.None);
        }

        [Fact]
        public void SectionWithConvertersLoadsFromFile()
        {
            // A fresh GUID name keeps runs apart, and the finally block deletes the file even when
            // an assertion fails.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
            try
            {
                var nodeId = OverlayId.Random();
                var secretKey = OverlayId.Random();
                var settings = new TestSettings
                {
                    Version = new Version(1, 2, 3),
                    NodeId = nodeId,
                    SecretKey = secretKey,
                    Credentials = new CredentialsSettings { UserName = "user", Password = "secret" },
                    Paths = new TestPathCollection()
                };
                settings.Paths.Add(new TestPath { Path = "/a" });
                settings.Paths.Add(new TestPath { Path = "/b" });

                var configuration = Open(path);
                configuration.Sections.Add("test", settings);
                configuration.Save();

                string text = File.ReadAllText(path);
                // The saved declaration records the section's assembly-qualified type, which lets
                // GetSection create a TestSettings again when reading.
                Assert.Contains("type=\"Velvarel.Tests.TestSettings, Velvarel.Tests\"", text);
                Assert.DoesNotContain(secretKey.ToString(), text);

                // A second Open reads the file afresh, so the values below come from disk, not
                // from the settings object still in memory.
                var loaded = (TestSettings)Open(path).GetSection("test");
                Assert.Equal(new Version(1, 2, 3), loaded.Version);
                Assert.Equal(nodeId, loaded.NodeId);
                Assert.Equal(secretKey, loaded.SecretKey);
                // The nested credentials element must come back usable, with its password as set.
                Assert.True(loaded.Credentials.IsValid);
                Assert.Equal("secret", loaded.Credentials.Password);
                // The paths come back in the order they were added.
                Assert.Equal(new[] { "/a", "/b" }, loaded.Paths.Cast<TestPath>().Select(p => p.Path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
