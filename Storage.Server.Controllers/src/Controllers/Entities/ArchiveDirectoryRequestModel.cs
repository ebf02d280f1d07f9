/*
 * Holds a source directory id, lists of subdirectory and document ids, a destination id and a uid
 * string.
 */
namespace Storage.Server.Controllers.Controllers.Entities;

public sealed class ArchiveDirectoryRequestModel
{
    public long Id { get; set; }

    public List<long> SubDirectoryIds { get; set; }

    public List<long> DocumentIds { get; set; }

    public long DestId { get; set; }

    public string Uid { get; set; }
}
