/*
 * Checks an IMachineConfigModel against resource limits through AnalyzeConstraints, and exposes
 * byte maxima for contribution and rate of change, a seeding time range and a settable free-space
 * constraint flag.
 */
using System;
using Velvarel.Node.Application;

namespace Velvarel.Node.Configuration
{
    public interface IResourceConstraintAnalyzerService
    {
        bool FreeSpaceShouldBeConstraint
        {
            get;
            set;
        }

        long ContributionMaxBytes
        {
            get;
        }

        TimeSpan SeedingTimeMax
        {
            get;
        }

        TimeSpan SeedingTimeMin
        {
            get;
        }

        long RateOfChangeMaxBytes
        {
            get;
        }

        bool AnalyzeConstraints(IMachineConfigModel model);
    }
}
