/*
 * Mutable settings holder of TimeSpan intervals and float availability thresholds, with no
 * validation of the values or of how they relate to each other.
 */
using System;

namespace Velvarel.Control.Client.Model
{
    public class BcheckConfigSettings
    {
        public TimeSpan AvailabilityExpulsionInterval { get; set; }
        public TimeSpan AvailabilityMaxLastRegistrationAge { get; set; }
        public TimeSpan AvailabilityStateMachineTickInterval { get; set; }

        public TimeSpan CycleTime { get; set; }

        public TimeSpan WindowWidth { get; set; }

        /// <summary>
        /// No range is enforced on these floats.
        /// </summary>
        public float MinimumAcceptableAvailability { get; set; }
        public float MinimumTesterAvailability { get; set; }
    }
}
