/*
 * The same three ids as EntityShare, with DocumentId in place of EntityId.
 */
namespace Storage.Server.Dal.Files.Entities;

public sealed class TDocumentShare
{
    public long ToUserId { get; set; }

    public long DocumentId { get; set; }

    public long OwnerId { get; set; }
}
