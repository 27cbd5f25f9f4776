/*
 * Records one scheduled test: a target endpoint, a fragment and a time, all set once through the
 * constructor and read-only from outside afterwards.
 */
using System;
using Velvarel.Control.Client.Model;
using Velvarel.Core;

namespace Velvarel.Control.Repository
{
    public class BcheckTestInfo
    {
        /// <summary>
        /// The arguments are stored without checks.
        /// </summary>
        public BcheckTestInfo(OverlayEndPoint targetEndpoint, FragmentId testFragment, DateTime scheduledTime)
        {
            TargetEndpoint = targetEndpoint;
            TestFragment = testFragment;
            ScheduledTime = scheduledTime;
        }

        public OverlayEndPoint TargetEndpoint { get; private set; }
        public FragmentId TestFragment { get; private set; }
        public DateTime ScheduledTime { get; private set; }
    }
}
