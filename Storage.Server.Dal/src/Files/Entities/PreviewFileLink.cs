/*
 * Links a file to its preview file, optionally naming an entity by id and type.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Dal.Files.Entities;

public sealed class PreviewFileLink
{
    public long FileId { get; set; }

    public long PreviewFileId { get; set; }

    public long? EntityId { get; set; }

    public EntityTypes? EntityType { get; set; }
}
