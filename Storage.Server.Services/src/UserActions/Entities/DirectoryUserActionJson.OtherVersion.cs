/*
 * Adds flat directory fields to the inherited Directory entity: id, name, parent, new name, target
 * directory and archive. Every field is optional except DirectoryId, which reads 0 when unset.
 */
namespace Storage.Server.Services.UserActions.Entities;

public sealed class DirectoryUserActionJson : DeleteDirectoryUserActionJson
{
	public long DirectoryId { get; set; }
	public string Name { get; set; }
	public long? ParentId { get; set; }
	public string ParentName { get; set; }
	public string NewName { get; set; }
	public long? ToDirectoryId { get; set; }
	public string ToDirectoryName { get; set; }
	public string ArchiveName { get; set; }
	public long? ArchiveId { get; set; }
}
