/*
 * Notify periods coded 0 to 4 as ordinals, not day counts: Week is 4.
 */
namespace Storage.Server.Contracts.ServerSettings
{
	public enum ClearDirectoryNotifyPeriods
	{
		None = 0,
		Day = 1,
		ThreeDays = 2,
		FiveDays = 3,
		Week = 4
	}
}
