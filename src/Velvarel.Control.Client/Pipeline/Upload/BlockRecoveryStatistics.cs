/*
 * Block recovery outcome flags and recovered fragment count, settable only inside this assembly.
 */
namespace Velvarel.Control.Client.Pipeline.Upload
{
	public class BlockRecoveryStatistics
	{
		public bool RecoverySucceeded { get; internal set; }
		public bool RecoveryCancelled { get; internal set; }
		public bool RecoveryNotNeeded { get; internal set; }

		public int FragmentsRecovered { get; internal set; }
	}
}
