/*
 * Carries a message file's id, content id, content type and optional base and location URIs.
 */
using System;

namespace Storage.Server.Contracts.Entities.Email;

public sealed class EmailMessageFile
{
    public string Id { get; set; }
    public string ContentId { get; set; }
    public Uri ContentLocation { get; set; }
    public string ContentType { get; set; }
    public Uri ContentBase { get; set; }
}
