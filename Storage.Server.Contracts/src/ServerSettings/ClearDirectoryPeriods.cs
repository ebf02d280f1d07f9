/*
 * Clearing periods coded 0 to 5 as ordinals, not durations: TwoMonths is 4.
 */
namespace Storage.Server.Contracts.ServerSettings
{
	public enum ClearDirectoryPeriods
	{
		None = 0,
		Week = 1,
		TwoWeeks = 2,
		Month = 3,
		TwoMonths = 4,
		ThreeMonths = 5
	}
}
