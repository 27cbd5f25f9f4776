/*
 * Carries a batch size and a summary object, with a new SyncSummary created for each new instance.
 */
namespace Velvarel.Core.Synchronization
{
    public class SyncParameters
    {
        public SyncParameters()
        {
            Summary = new SyncSummary();
        }

        public int BatchSize { get; set; }
        public SyncSummary Summary { get; set; }
    }
}
