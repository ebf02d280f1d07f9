using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Contracts.Emails;

/// <summary>
/// E-mail messages to be put into the search index (published when messages are saved or reindexed,
/// handled by IndexingEmailMessageHandler).
/// </summary>
public sealed class IndexingEmailMessage
{
    public List<EmailMessage> Items { get; set; }

    /// <summary>Who asked for the indexing (for the log), e.g. "SaveMessages".</summary>
    public string Source { get; set; }
}
