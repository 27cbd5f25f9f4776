namespace Velvarel.Node.Application
{
	public static class ResourceConstraintAnalysisThresholds
	{
		/// <summary>
		/// The smallest pledge cloud control accepts; none is known before sign in.
		/// </summary>
		public static long GetContributedBytesMinimum(IMachineConfigModel model)
		{
			// Before sign in the minimum is 0, which makes the pledge slider's minimum tick 0.
			return model.ThrottleConstants != null ? model.ThrottleConstants.MinimumPledge : 0;
		}
	}
}
