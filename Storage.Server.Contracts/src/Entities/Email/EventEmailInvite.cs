/*
 * Links an owner, a message and an attachment to an event detail. It records the invite Uid, a
 * Sequence and a Method (both start at 0), an InviteItemStatus, an optional recurrence time and
 * CalDAV body text.
 */
using System;
using Storage.Server.Contracts.Events;

namespace Storage.Server.Contracts.Entities.Email;

public class EventEmailInvite
{
    public long OwnerId { get; set; }

    public long MessageId { get; set; }

    public long AttachmentId { get; set; }
    public string Uid { get; set; }
    public int Sequence { get; set; } = 0;
    public int Method { get; set; } = 0;
    public long EventDetailId { get; set; }

    public InviteItemStatus Status { get; set; }

    public DateTime? RecurrenceDt { get; set; }

    /// <summary>
    /// Данные для CalDAV
    /// </summary>
    public string CalDavBody { get; set; }
}
