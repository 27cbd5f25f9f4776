namespace Velvarel.Node.Application
{
	public static class ResourceConstraintAnalysisThresholds
	{
		/// <summary>
		/// The smallest pledge cloud control accepts.
		/// </summary>
		public static long GetContributedBytesMinimum(IMachineConfigModel model)
		{
			return model.ThrottleConstants.MinimumPledge;
		}
	}
}
