/*
 * Holds the ids to move, an optional target directory id and an optional CopyRules value.
 */
using Storage.Server.Common;

namespace Storage.Server.Controllers.Controllers.Entities;

public sealed class MoveDirectoryRequest
{
	public CopyRules? Rule { get; set; }

    public List<long> Ids { get; set; }

    public long? ToDirectoryId { get; set; }
}
