using System;
using log4net;
using Velvarel.Core;
using Velvarel.Storage.Node.Contribution;

namespace Velvarel.Node.Web.Utility
{
    /// <summary>
    /// Helps configure the port mapping using NAT.
    /// </summary>
    internal class PortMappingHelper
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(PortMappingHelper));

        private IPortMapper portMapper;

        /// <summary>
        /// Creates the single instance once, before Instance is first read.
        /// </summary>
        static PortMappingHelper()
        {
            Instance = new PortMappingHelper();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PortMappingHelper"/> class.
        /// </summary>
        private PortMappingHelper() 
        {
            // Assume we need to configure a port until the port mapping is successfully configured.
            // Keep in mind that after a failed UPnP call the next one takes a very long time (not sure why),
            // so it's best to disable calls in subsequent ports from the client side after the first failed attempt.
            PortConfigurationRequired = true;
        }

        /// <summary>
        /// Gets the singleton instance of <see cref="PortMappingHelper"/>.
        /// </summary>
        public static PortMappingHelper Instance
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating if the port configuration was a success.
        /// </summary>
        public bool PortConfigurationSuccess
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating if the external device (roued/NAT) was found.
        /// </summary>
        public bool ExternalDeviceFound
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating if the port configuration needs to be attempted.
        /// If a port mapping was enabled once, this is false to avoid attempting to set it multiple times
        /// (which as a side effect disables the UI, so it doesn't allow to test the port, clicking on apply, and calling the portmapper.)
        /// </summary>
        public bool PortConfigurationRequired 
        { 
            get; 
            set; 
        }

        /// <summary>
        /// Initializes the port mapper and starts the device discovery.
        /// </summary>
        public void InitializePortMapper()
        {
            try 
            {
                // The mapper is loaded only once. If loading throws, the next call tries again. If
                // only discovery throws, the mapper is kept and discovery is not restarted.
                if (portMapper == null) 
                {
                    portMapper = Api.ContributionService.LoadPortMapper();
                    portMapper.StartDeviceDiscovery(15);
                }
            }
            catch (Exception e) 
            {
                // Fatal exceptions propagate. Others are logged at info level and swallowed, so
                // the caller gets no failure signal.
                if (e.IsFatal())
                {
                    throw;
                }
                log.InfoFormat("Could not start network device discovery. {0}", e.Message); 
            }
        }

        /// <summary>
        /// Checks if the contribution port can be configured automatically using the port mapper.
        /// If a port can't be configured, no port mapper is running or no network device is found.
        /// </summary>
        /// <returns>True if the port can be configured automatically; otherwise false.</returns>
        public bool CanConfigureContributionPort()
        {
            // Makes up to three attempts, retrying only after an exception. A successful call
            // returns at once, true only when it reports at least one device. Three failures give
            // false.
            int retries = 0;
            do
            {
                bool result;

                retries++;
                
                try
                {
                    EnablePortResult portResult = portMapper.GetEnablePortStatus();
                    result = portResult.DeviceCount > 0;

                    return result;
                }
                catch (Exception e)
                {
                    if (e.IsFatal())
                    {
                        throw;
                    }
                    log.DebugFormat("Not able to determine if contribution can be automatically enabled. {0}", e.Message); 
                }
            }
            while (retries < 3);

            return false;
        }
        
        /// <summary>
        /// Returns false only when configuration is no longer required. True means an attempt was
        /// made, not that it worked; check PortConfigurationSuccess for that.
        /// </summary>
        internal bool TryEnablePortMapping(ref ushort port)
        {
            if (!PortConfigurationRequired)
            {
                return false;
            }
            
            try
            {
                EnablePortResult portResult = portMapper.EnablePortMapping(port, true, false);
                // The mapper may pick a different port, and the caller's port is updated to match.
                // On an exception it stays unchanged.
                port = portResult.Port;
                ExternalDeviceFound = portResult.ExternalDeviceFound;
                PortConfigurationSuccess = portResult.Status == EnablePortStatus.Enabled;
            }
            catch (Exception e)
            {
                if (e.IsFatal())
                {
                    throw;
                }                
                // Logs the full exception, not just the message, unlike the other handlers in this
                // class.
                log.ErrorFormat("Could not enable the contribution port. {0}", e);
                ExternalDeviceFound = false;
                PortConfigurationSuccess = false;
            }

            return true;
        }
    }
}
