/*
 * Declares three enums: test presentation kind, test outcome, and a three-level alert colour.
 */
namespace Intel.ConformanceApps.PVT
{
	#region Enums
	public enum TestType
	{
		Form,
		Wizard
	}

	public enum TestStatus
	{
		NotRun,
		Passed,
		Failed,
		Completed,
		NotCompleted
	}

	public enum AlertColors
	{
		Red = 0,
		Yellow = 1,
		Green = 2
	}
	#endregion

}
