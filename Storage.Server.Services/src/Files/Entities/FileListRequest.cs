/*
 * Query for listing a user's files, with an access-check flag, a search query and an offset and
 * count that define the page window.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Files.Entities;

public sealed class FileListRequest
{
    public User User { get; set; }

    public bool CheckAccessRights { get; set; }

    public string Query { get; set; }

    public int Offset { get; set; }

    public int Count { get; set; }
}
