using System;
using Velvarel.Core.FS;

namespace Velvarel.Control.Client
{
    /// <summary>
    /// Represents user-provided configuration of <see cref="VelvarelClient" />.
    /// </summary>
    public class VelvarelClientSettings
    {
        /// <summary>
        /// Runs once before the type is first used, so environment variables are read once per
        /// process and later changes are not seen.
        /// </summary>
        static VelvarelClientSettings()
        {
            Defaults = new VelvarelClientSettings
                {
                    CachePath = Path.CombineMultiple(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Velvarel", "ClientCache")
                };

            var envVar = Environment.GetEnvironmentVariable("MAX_UPLOAD_RATE");
            if (envVar != null)
            {
                // Convert throws on a non-numeric, empty or out-of-range value. An exception here
                // fails the type initializer and leaves the class unusable.
                Defaults.MaxUploadRate = Convert.ToInt64(envVar);
            }

            envVar = Environment.GetEnvironmentVariable("MAX_DOWNLOAD_RATE");
            if (envVar != null)
            {
                Defaults.MaxDownloadRate = Convert.ToInt64(envVar);
            }

            envVar = Environment.GetEnvironmentVariable("PROCESSOR_USAGE_LIMIT");
            if (envVar != null)
            {
                // ToUInt32 also rejects negative values with an overflow exception.
                Defaults.ProcessorUsageLimit = Convert.ToUInt32(envVar);
            }

            envVar = Environment.GetEnvironmentVariable("BUFFER_SIZE_MULTIPLIER");
            if (envVar != null)
            {
                Defaults.BufferSizeMultiplier = Convert.ToUInt32(envVar);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VelvarelClientSettings"/> class.
        /// </summary>
        /// <remarks>If the object declared in <see cref="VelvarelClientSettings.Defaults"/> exists, its values will be copied.</remarks>
        public VelvarelClientSettings()
        {
            // Defaults is still null while the static constructor builds the Defaults instance
            // itself, so that instance starts from property defaults instead of copying.
            if (Defaults != null)
            {
                // Values are copied, so later changes to Defaults affect only instances created
                // afterwards.
                CachePath = Defaults.CachePath;
                MaxUploadRate = Defaults.MaxUploadRate;
                MaxDownloadRate = Defaults.MaxDownloadRate;
                ProcessorUsageLimit = Defaults.ProcessorUsageLimit;
                BufferSizeMultiplier = Defaults.BufferSizeMultiplier;
            }
        }

        /// <summary>
        /// Gets or sets the client's cache path.
        /// </summary>
        public string CachePath { get; set; }

        /// <summary>
        /// Gets or sets the maximum upload rate.
        /// </summary>
        public long MaxUploadRate { get; set; }

        /// <summary>
        /// Gets or sets the maximum download rate.
        /// </summary>
        public long MaxDownloadRate { get; set; }

        /// <summary>
        /// Gets or sets the processor usage limit.
        /// </summary>
        public uint ProcessorUsageLimit { get; set; }

        /// <summary>
        /// Gets or sets the buffer size multiplier.
        /// </summary>
        public uint BufferSizeMultiplier { get; set; }

        /// <summary>
        /// Gets the global client defaults.
        /// </summary>
        public static VelvarelClientSettings Defaults { get; private set; }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return string.Format(
                @"CachePath=""{0}"" MaxUploadRate={1} MaxDownloadRate={2} ProcessorUsageLimit={3} BufferSizeMultiplier={4}",
                CachePath, MaxUploadRate, MaxDownloadRate, ProcessorUsageLimit, BufferSizeMultiplier);
        }
    }
}
