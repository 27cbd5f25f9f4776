/*
 * Adds the contribution folder, port and sync folder list to the shared view model. Loading also
 * writes defaults into the node when values are missing: it stores the default contribution folder
 * and replaces an invalid port with a random one. SaveToNode writes the path, the port and the
 * free-space amount (converted back to bytes) to the contribution service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velvarel.Node.Api;
using Velvarel.Storage.Node.Contribution;

namespace Velvarel.Node.Web.Models
{
    public class ContributionViewModel : MasterViewModel
    {
        public String ContributionPath { get; set; }

        public IEnumerable<String> SyncFolderPaths { get; private set; }

        public int Port { get; set; }

        public bool PortConfigurationSuccess { get; private set; }

        public bool PortConfigurationExternal { get; private set; }

        public String PortForwardUrlLink
        {
            get
            {
                return "<a target=\"_blank\" href=\"http://www.portforward.com\">portforward.com</a>";
            }
        }

        public void LoadFromNode(Node.Api.Node node, int completedStep, bool isOobe)
        {
            base.LoadFromNode(node, "contribution", completedStep, isOobe);

            // The contribution step number depends on whether sync is enabled, because sync adds
            // an earlier step.
            String contribStepLabel = IsSyncEnabled ? Resources._.Step5 : Resources._.Step4;
            ButtonLabel = IsOobe ? String.Format("{0}: {1}", contribStepLabel, Resources._.Bandwidth) : Resources._.Apply;

            ContributionPath = node.ContributionService.FragmentStorePath;
            if (string.IsNullOrEmpty(ContributionPath))
            {
                ContributionPath = ContributionSettings.GetDefaultContributionFolder();
                if (!string.IsNullOrEmpty(ContributionPath))
                {
                    node.ContributionService.FragmentStorePath = ContributionPath; // to ensure that at least something is saved
                    // ExcessStorageAmount is recomputed here only when the default folder was
                    // substituted. Otherwise the value from the base load is kept. Whole units are
                    // truncated, so 50.7 GB becomes 50.
                    ExcessStorageAmount = MasterViewModel.GetExcessStorage(ContributionPath) / 1024 / 1024 / 1024;  // set in 1 GB units
                }                    
            }

            Port = node.ContributionService.Port;
            // An invalid stored port is replaced with a random valid one and saved to the node
            // immediately.
            if (!PortMapper.IsValidPort(Port))
            {
                Port = PortMapper.GetRandomPort();
                node.ContributionService.Port = Port;
            }

            if (IsSyncEnabled)
            {
                // SyncFolderPaths stays null when sync is disabled.
                SyncFolderPaths = (node.SyncService.FolderMappings.Select(m => m.LocalPath));
            }
        }

        public override void SaveToNode(Velvarel.Node.Api.Node device)
        {
            base.SaveToNode(device);

            device.ContributionService.FragmentStorePath = ContributionPath;
            device.ContributionService.Port = Port;
            // Because the amount is held in whole units, any fraction dropped at load time is lost
            // on save. For example, 50 becomes 53687091200 bytes.
            device.ContributionService.VolumeFreeSpace = ExcessStorageAmount * 1024 * 1024 * 1024;  // convert set amount back into bytes to save into settings
        }
    }
}
