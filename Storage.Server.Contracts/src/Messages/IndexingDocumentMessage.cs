/*
 * Carries a user id and a document id; unlike most messages here, this class is not sealed.
 */
namespace Storage.Server.Contracts.Messages;

public class IndexingDocumentMessage
{
    public long UserId { get; set; }

    public long DocumentId { get; set; }
}
