using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Emails;

/// <summary>
/// Filter and page for reading e-mail messages. Explicit Ids win over the folder filters; every
/// filter left null or empty is not applied.
/// </summary>
public class GetEmailMessageRequest
{
    /// <summary>
    /// User the messages are read for; with no folder given, the user's folders are read.
    /// </summary>
    public User? User { get; set; }

    public List<long>? Ids { get; set; }
    public long? FolderId { get; set; }
    public List<long> FolderIds { get; set; } = new();

    /// <summary>
    /// Server uids of the messages.
    /// </summary>
    public List<string>? ExternalIds { get; set; }

    /// <summary>
    /// Message-Id header of the message looked for.
    /// </summary>
    public string? MessageId { get; set; }

    public SearchEmailContext? SearchContext { get; set; }

    /// <summary>
    /// Page size; 0 or less reads all.
    /// </summary>
    public int Size { get; set; }
    public int Offset { get; set; }

    /// <summary>
    /// Field to sort by (for example "date", "from", "subject", "size").
    /// </summary>
    public string? SortOrderField { get; set; }
    public SortMode SortOrder { get; set; }

    /// <summary>
    /// Only root messages of threads are read, unless children are included too.
    /// </summary>
    public bool CollapseThreads { get; set; }
    public bool IncludeChildren { get; set; }

    /// <summary>
    /// Leave the HTML body out of the result.
    /// </summary>
    public bool WithoutHtmlBody { get; set; }

    /// <summary>
    /// Read messages waiting in the outbox.
    /// </summary>
    public bool FromOutbox { get; set; }

    /// <summary>
    /// The request comes through the public API.
    /// </summary>
    public bool IsApi { get; set; }

    /// <summary>
    /// A copy of the request with its own id lists, so changing the copy leaves this one as it is.
    /// </summary>
    public GetEmailMessageRequest Clone()
    {
        var copy = (GetEmailMessageRequest)MemberwiseClone();
        copy.Ids = Ids == null ? null : new List<long>(Ids);
        copy.FolderIds = FolderIds == null ? new List<long>() : new List<long>(FolderIds);
        copy.ExternalIds = ExternalIds == null ? null : new List<string>(ExternalIds);
        return copy;
    }
}
