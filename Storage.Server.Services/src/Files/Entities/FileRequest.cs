/*
 * Request for one file by id on behalf of a user, with an access-check flag and a cancellation
 * token carried as a property.
 */
using System.Threading;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Files.Entities;

public sealed class FileRequest
{
    public long Id { get; set; }

    public User User { get; set; }

    public bool CheckAccessRights { get; set; }

    public CancellationToken CancellationToken { get; set; }
}
