using System.ComponentModel.DataAnnotations;

namespace Storage.Server.Services.Events.Entities;

/// <summary>
/// Sends a reminder about an event to the listed contacts.
/// </summary>
public sealed class SendEventReminderRequest
{
    public const int MaxCommentLength = 1024;

    public long EventId { get; set; }

    /// <summary>
    /// Required when the event is recurring.
    /// Format: yyyy_MM_dd_HH_mm_ss event-local time.
    /// </summary>
    public DateTime? OccurrenceStart { get; set; }

    public List<long> ContactIds { get; set; }

    /// <summary>
    /// Enforced only where DataAnnotations validation runs; the model does not check it on set.
    /// </summary>
    [StringLength(MaxCommentLength)]
    public string Comment { get; set; }
}
