/*
 * Exercises the node setup wizard's models and services against real files. The tests treat
 * node.config beside the assembly of MachineConfigModel as the model's file, so the constructor
 * and Dispose delete it around every test, and each test gets its own temporary folder. The tests
 * cover saving and reloading the config and building the bandwidth and cloud-folder pages before
 * sign-in. They also cover the password meter, the resource analyzer's seeding estimate, folder
 * overlap and file-count rules, and measuring a folder's size and daily change, including
 * cancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Velvarel.Node;
using Velvarel.Control.Client.Model;
using Velvarel.Node.Application;
using Velvarel.Node.Configuration;
using Xunit;

namespace Velvarel.Tests
{
    public class ConfigurationWizardTests : IDisposable
    {
        private const string CloudUrl = "http://127.0.0.1:1/";
        private const long GiB = 1024L * 1024 * 1024;

        private readonly string configPath = Path.Combine(Path.GetDirectoryName(typeof(MachineConfigModel).Assembly.Location), "node.config");
        private readonly string tempDir = Path.Combine(Path.GetTempPath(), "wizard-" + Guid.NewGuid().ToString("N"));

        public ConfigurationWizardTests()
        {
            // Deleting first means a config left behind by an earlier failed run cannot make
            // IsExistingConfig true.
            File.Delete(configPath);
            Directory.CreateDirectory(tempDir);
        }

        public void Dispose()
        {
            File.Delete(configPath);
            Directory.Delete(tempDir, true);
        }

        [Fact]
        public void MachineConfigModelSavesAndReloadsNodeConfig()
        {
            var model = new MachineConfigModel(CloudUrl);
            Assert.False(model.IsExistingConfig);
            model.NodeSettings.UploadBandwidthCapacity = 2000;
            model.NodeSettings.Contribution.FragmentStorePath = tempDir;
            model.DatasetTotalSize = 12.5;
            model.ForceSave();

            // Reloading with a different cloud address shows that the saved address wins:
            // CloudAddress comes from the file, not from the constructor argument.
            var reloaded = new MachineConfigModel("http://127.0.0.1:2/");
            Assert.True(reloaded.IsExistingConfig);
            Assert.Equal(new Uri(CloudUrl), reloaded.CloudAddress);
            Assert.Equal(2000, reloaded.NodeSettings.UploadBandwidthCapacity);
            Assert.Equal(tempDir, reloaded.NodeSettings.Contribution.FragmentStorePath);
            Assert.Equal(12.5, reloaded.DatasetTotalSize);
        }

        [Fact]
        public void NodeConfigSavesWithClearedCredentials()
        {
            var model = new MachineConfigModel(CloudUrl);
            // With credentials cleared, the config must still save and load; the reloaded model
            // has a credentials object, just not a valid one.
            model.NodeSettings.Contribution.Credentials = null;
            model.ForceSave();

            var reloaded = new MachineConfigModel(CloudUrl);
            Assert.False(reloaded.NodeSettings.Contribution.Credentials.IsValid);
        }

        [Fact]
        public void WizardPagesBuildBeforeSignIn()
        {
            var model = new MachineConfigModel(CloudUrl);
            var bandwidth = new BandwidthPageViewModel(model, new ResourceConstraintAnalyzerService());
            // Before any sign-in, the page builds and its pledge reads 0.
            Assert.Equal(0, bandwidth.PledgeValue);

            // The folders page is given null as its second argument, and on activation it sets up
            // exactly one mapping whose remote name is the local folder's own name.
            new CloudFoldersPageViewModel(model, null).OnActivated();
            var mapping = model.NodeSettings.Sync.FolderMappings.Cast<SyncFolderMapping>().Single();
            Assert.Equal(Path.GetFileName(mapping.LocalPath), mapping.RemoteFolderName);
        }

        [Fact]
        public void PasswordMeterRatesWeakAndStrongPasswords()
        {
            // A null password gives a null rating rather than the weakest one.
            Assert.Null(PasswordMeter.TestPasswordStrengh(null));
            Assert.Equal(PasswordStrength.Weakest, PasswordMeter.TestPasswordStrengh("abc"));
            Assert.Equal(PasswordStrength.Strongest, PasswordMeter.TestPasswordStrengh("Xk9#mP2$vL7!qR4z"));
        }

        [Fact]
        public void ResourceConstraintAnalyzerFlagsOversizedDataset()
        {
            var model = new MachineConfigModel(CloudUrl);
            model.NodeSettings.UploadBandwidthCapacity = 1000;
            model.NodeSettings.DownloadBandwidthCapacity = 5000;
            model.NodeTypesDesired = NodeTypes.All;
            // At 1e-4 bit/s per contributed byte, one GiB of contribution is worth about 107
            // kbit/s, against a floor of 1000 bit/s.
            model.ThrottleConstants = new ThrottleConstants { MinimumPledge = GiB, BpsPerContributionByte = 1e-4, MinimumBitRate = 1000 };
            var analyzer = new ResourceConstraintAnalyzerService();

            // AnalyzeConstraints returns true for both sizes; what changes is the seeding
            // estimate, under 10 days for a dataset of 1 and over 30 days for 500.
            model.DatasetTotalSize = 1;
            Assert.True(analyzer.AnalyzeConstraints(model));
            Assert.True(analyzer.SeedingTimeMax.TotalDays < 10);
            // The contribution never falls below the minimum pledge of one GiB set above.
            Assert.True(analyzer.ContributionMaxBytes >= GiB);

            model.DatasetTotalSize = 500;
            Assert.True(analyzer.AnalyzeConstraints(model));
            Assert.True(analyzer.SeedingTimeMax.TotalDays > 30);
        }

        [Fact]
        public void BestPracticesFlagOverlappingAndOversizedFolders()
        {
            IBestPracticesService service = new BestPracticesService();
            var a = Path.Combine(tempDir, "a");
            var inner = Path.Combine(a, "inner");
            var b = Path.Combine(tempDir, "b");
            Directory.CreateDirectory(inner);
            Directory.CreateDirectory(b);
            // Five files sit in a/inner, while b stays empty.
            for (int i = 0; i < 5; i++)
            {
                File.WriteAllText(Path.Combine(inner, i + ".txt"), "small");
            }

            // Sibling folders pass, but a folder together with one inside it counts as an overlap.
            Assert.True(service.IsSyncFolderOverlapCompliant(new[] { a, b }));
            Assert.False(service.IsSyncFolderOverlapCompliant(new[] { a, inner }));
            // The contribution folder may not lie inside a sync folder.
            Assert.False(service.IsSyncAndContributionOverlapCompliant(new[] { a }, inner));
            Assert.True(service.IsSyncAndContributionOverlapCompliant(new[] { a }, b));
            // Folder a holds its five small files only in a subfolder and still fails against the
            // limits 3 and 1024, so files in subfolders count; the empty b passes.
            Assert.False(service.IsFileThresholdCompliant(new[] { a }, 3, 1024));
            Assert.True(service.IsFileThresholdCompliant(new[] { b }, 3, 1024));
        }

        [Fact]
        public void DatasetAnalyzerMeasuresFolder()
        {
            var sub = Path.Combine(tempDir, "sub");
            Directory.CreateDirectory(sub);
            // 7000 bytes written now plus 3000 bytes last written 60 days ago give the expected
            // total of 10000.
            File.WriteAllBytes(Path.Combine(tempDir, "new.bin"), new byte[7000]);
            var old = Path.Combine(sub, "old.bin");
            File.WriteAllBytes(old, new byte[3000]);
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-60));

            var analyzer = new DatasetAnalyzerService();
            long totalSize, dailyChange;
            analyzer.AnalyzeDataset(new List<string> { tempDir }, out totalSize, out dailyChange);
            Assert.True(analyzer.IsCompleted);
            Assert.Equal(10000, totalSize);
            Assert.Equal(1000, dailyChange);

            // After Reset, a Cancel issued before the run makes the next AnalyzeDataset throw
            // OperationCanceledException and leaves IsCanceled set, so starting a run does not
            // clear a pending cancel.
            analyzer.Reset();
            analyzer.Cancel();
            Assert.Throws<OperationCanceledException>(() => analyzer.AnalyzeDataset(new List<string> { tempDir }, out totalSize, out dailyChange));
            Assert.True(analyzer.IsCanceled);
        }
    }
}
