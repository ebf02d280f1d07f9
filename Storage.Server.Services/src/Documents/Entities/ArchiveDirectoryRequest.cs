/*
 * Plain mutable holder with no logic: a directory Id, acting User and Device, chosen document and
 * subdirectory ids, a Uid and a DestId.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Documents.Entities;

public sealed class ArchiveDirectoryRequest
{
    public long Id { get; set; }
    public User User { get; set; }
    public List<long> DocumentIds { get; set; }
    public List<long> SubDirectoryIds { get; set; }
    public string Uid { get; set; }
    public Device Device { get; set; }
    public long DestId { get; set; }
}
