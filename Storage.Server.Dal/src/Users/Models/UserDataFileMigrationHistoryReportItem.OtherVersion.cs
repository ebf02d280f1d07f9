/*
 * Reports the outcome for one document in a user data migration: its name, optional size in bytes,
 * success and rollback flags, and the error text and code.
 */
namespace Storage.Server.Dal.Users.Models;

public sealed class UserDataFileMigrationHistoryReportItem
{
	public long DocumentId { get; set; }

	public string Name { get; set; }

	public long? SizeBytes { get; set; }

	public bool IsSuccess { get; set; }

	public bool IsRolledBack { get; set; }

	public string ErrorMessage { get; set; }

	public int ErrorCode { get; set; }			
}
