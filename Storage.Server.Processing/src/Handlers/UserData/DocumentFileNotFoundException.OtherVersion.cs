/*
 * Exception that carries the id of the document whose file was not found. Only the constructor
 * taking a document id sets DocumentId; the other constructors leave it at 0.
 */
namespace Storage.Server.Processing.Handlers.UserData;

[Serializable]
public sealed class DocumentFileNotFoundException : Exception
{
    public DocumentFileNotFoundException(long documentId)
        : base($"File not found for document {documentId}")
    {
        DocumentId = documentId;
    }

    public DocumentFileNotFoundException()
    {
    }

    public DocumentFileNotFoundException(string message)
        : base(message)
    {
    }

    public DocumentFileNotFoundException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    public long DocumentId { get; }
}
