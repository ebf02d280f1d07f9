using MimeKit;
using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Services.Impl.Emails;

/// <summary>
/// A message of one IMAP fetch round waiting to be saved: the entity, the MIME it was read from
/// (null for a flags-only update) and what the concurrency check needs.
/// </summary>
internal sealed class PersistEmailMessage
{
    /// <summary>The MIME read from the server; null when only the flags of a stored message change.</summary>
    public MimeMessage? MimeMessage { get; set; }

    public EmailMessage EmailMessage { get; set; }

    /// <summary>A message new to the mailbox (not stored yet).</summary>
    public bool IsNew { get; set; }

    /// <summary>Drop the update when a user changed the stored flags or folder meanwhile.</summary>
    public bool CheckConcurrentFlags { get; set; }

    /// <summary>WasRead of the stored message when the round read it.</summary>
    public bool OriginalWasRead { get; set; }

    /// <summary>Important of the stored message when the round read it.</summary>
    public bool OriginalImportant { get; set; }
}
