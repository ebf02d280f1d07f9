/*
 * One file access entry: a FileId, a sender, a recipient, an int Type and an optional Timestamp.
 */
using System;

namespace Storage.Server.Dal.Files.Entities;

public sealed class FileAccessRights
{
    public long Id { get; set; }

    public long FileId { get; set; }

    /// <summary>Идентефикатор пользователя получателя</summary>
    public long RecipientId { get; set; }

    public long SenderId { get; set; }

    public int Type { get; set; }

    public DateTime? Timestamp { get; set; }
}
