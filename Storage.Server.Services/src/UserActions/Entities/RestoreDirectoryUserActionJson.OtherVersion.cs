/*
 * Holds a directory and its ToDirectory as data-layer entities, plus the task id.
 */
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.UserActions.Entities;

public sealed class RestoreDirectoryUserActionJson : UserActionJsonBase
{
	public DocumentDirectory ToDirectory { get; set; }
	public DocumentDirectory Directory { get; set; }
	public long TaskId { get; set; }
}
