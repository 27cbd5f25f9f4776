/*
 * Plain settings holder for a congestion policy: additive increase, multiplicative decrease and
 * minimum concurrency values.
 */
namespace Velvarel.Control.Client.Pipeline
{
    public class CongestionPolicySettings
    {
        public uint AdditiveIncrease { get; set; }
        public float MultiplicativeDecrease { get; set; }
        public uint MinimumConcurrency { get; set; }
    }
}
