namespace Storage.Server.Contracts.Emails;

/// <summary>
/// Search conditions for e-mail messages; text fields match as substrings, and every condition
/// left null is not applied.
/// </summary>
public sealed class SearchEmailContext
{
    /// <summary>
    /// Text looked for in the sender, recipients, subject and body.
    /// </summary>
    public string? Query { get; set; }
    public string? From { get; set; }
    public string? To { get; set; }
    public string? Subject { get; set; }
    public string? Body { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public bool? HasAttachments { get; set; }
    public bool? IsImportant { get; set; }
    public bool? WasRead { get; set; }

    /// <summary>
    /// Message size in bytes, compared with <see cref="CompareType"/>.
    /// </summary>
    public long? Size { get; set; }
    public CompareType CompareType { get; set; } = CompareType.Equal;

    public List<string>? Labels { get; set; }
    public List<long>? FolderIds { get; set; }

    /// <summary>
    /// Owners of the folders searched (004 EmailService adds the owner of each folder it checks).
    /// </summary>
    public List<long>? OwnerIds { get; set; }

    /// <summary>
    /// True while a text query is set; EmailService clears Query once the ids are found, so the
    /// text search runs once per context.
    /// </summary>
    public bool HasQuery => !string.IsNullOrWhiteSpace(Query);

    /// <summary>
    /// Whether the listing goes on when the text search finds no ids; false returns the empty answer at once.
    /// </summary>
    public bool NeedContinue { get; set; }
}
