/*
 * Three modes for unmatched capacity, with WithTasks as the zero default.
 */
namespace Storage.Server.Contracts.Projects
{
	public enum ProjectCapacityUnmatchedMode
	{
		WithTasks = 0,
		Never = 1,
		Always = 2
	}
}
