/*
 * Groups an access level with a user id, a link id and a date held as a long.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Services.Documents.Entities;

public sealed class EncryptAccessInfo
{
    public AccessType AccessType { get; set; }

    public long UserId { get; set; }

    public long LinkId { get; set; }

    public long Date { get; set; }
}
