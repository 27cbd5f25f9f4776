using System;
using System.Collections.Generic;
using Velvarel.Core;
using Velvarel.Core.Seda;

namespace Velvarel.Control.Client.Pipeline
{
    /// <summary>
    /// The stages of one direction (upload or download) of the pipelines. The network stage and the stages added from
    /// outside share one throttle, so that together they move no more than <see cref="MaxRate"/>.
    /// </summary>
    internal sealed class PipelineController : IDisposable
    {
        /// <summary>
        /// Guards the stage lists and ownThrottle.
        /// </summary>
        private readonly object guard = new object();
        private readonly List<IRateLimitedStage> stages;
        private readonly List<IRateLimitedStage> addedStages = new List<IRateLimitedStage>();
        /// <summary>
        /// The only throttle this controller creates and disposes. A throttle that was set on the
        /// network stage elsewhere is updated but never removed or disposed here.
        /// </summary>
        private FairTokenBucket ownThrottle;

        public PipelineController(IRateLimitedStage networkStage, params IRateLimitedStage[] stages)
        {
            NetworkStage = networkStage;
            this.stages = new List<IRateLimitedStage>(stages);
        }

        /// <summary>
        /// The stage that moves the bytes over the network.
        /// </summary>
        public IRateLimitedStage NetworkStage { get; private set; }

        /// <summary>
        /// The rate limit in bytes per second; 0 or less for none.
        /// </summary>
        public long MaxRate
        {
            get
            {
                return NetworkStage.MaxRate;
            }

            set
            {
                lock (guard)
                {
                    var throttle = NetworkStage.Throttle;
                    if (value > 0)
                    {
                        // An existing throttle is updated in place, so every stage keeps sharing
                        // the same bucket.
                        if (throttle != null)
                        {
                            throttle.UpdateRate(value);
                            return;
                        }

                        // a fair share for each concurrent network transfer
                        ownThrottle = new FairTokenBucket(value, 0, NetworkStage.MaxConcurrency);
                        SetThrottle(ownThrottle);
                    }
                    else if (throttle != null && throttle == ownThrottle)
                    {
                        // Stages are detached before the throttle is disposed, so no stage is left
                        // holding a disposed bucket.
                        SetThrottle(null);
                        Util.DisposeAndRelease(ref ownThrottle);
                    }
                }
            }
        }

        /// <summary>
        /// The stages of this direction in pipeline order, the added ones included.
        /// </summary>
        public IRateLimitedStage[] Stages
        {
            get
            {
                lock (guard)
                {
                    return stages.ToArray();
                }
            }
        }

        /// <summary>
        /// Adds a stage that shares the network stage's throttle.
        /// </summary>
        /// <param name="stage">The stage.</param>
        /// <param name="inFront">Whether the stage is listed before the pipeline's own stages.</param>
        public void AddStage(IRateLimitedStage stage, bool inFront)
        {
            lock (guard)
            {
                // The new stage takes the current throttle, which may be null. Later calls to
                // SetThrottle keep it in step.
                stage.Throttle = NetworkStage.Throttle;
                addedStages.Add(stage);
                stages.Insert(inFront ? 0 : stages.Count, stage);
            }
        }

        public void RemoveStage(IRateLimitedStage stage)
        {
            lock (guard)
            {
                // Only stages added through AddStage can be removed; the constructor's stages
                // stay. A removed stage loses its throttle.
                if (addedStages.Remove(stage))
                {
                    stages.Remove(stage);
                    stage.Throttle = null;
                }
            }
        }

        /// <summary>
        /// Releases the throttle this controller made, and whoever waits on it.
        /// </summary>
        public void Dispose()
        {
            lock (guard)
            {
                // Stages keep their reference to the throttle; only the bucket itself is released.
                Util.DisposeAndRelease(ref ownThrottle);
            }
        }

        private void SetThrottle(FairTokenBucket throttle)
        {
            NetworkStage.Throttle = throttle;
            foreach (var stage in addedStages)
            {
                stage.Throttle = throttle;
            }
        }
    }
}
