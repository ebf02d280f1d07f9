/*
 * Export formats for tasks: Word is zero and Pdf is one.
 */
namespace Storage.Server.Contracts.Projects
{
	public enum TaskExportFormat
	{
		Word = 0,
		Pdf = 1
	}
}
