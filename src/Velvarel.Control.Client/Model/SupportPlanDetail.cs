namespace Velvarel.Control.Client.Model
{
	/// <summary>
	/// As a struct it is copied on assignment, so setting a property on a copy leaves the original
	/// unchanged.
	/// </summary>
	public struct SupportPlanDetail
	{
		/// <summary>
		/// Gets the support plan.
		/// </summary>
		public SupportPlan SupportPlan { get; set; }
		/// <summary>
		/// Gets the cost in Velvarel's virtual currency.
		/// </summary>
		public float CostInBucks { get; set; }
		/// <summary>
		/// Gets the cost in bytes (the actual value charged).
		/// </summary>
		/// <value>
		/// The cost in bytes.
		/// </value>
		public long CostInBytes { get; set; }
	}
}
