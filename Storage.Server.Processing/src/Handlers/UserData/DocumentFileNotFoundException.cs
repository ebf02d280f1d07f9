/*
 * Exception raised when a document has no stored file; the id constructor builds the message from
 * the document id and keeps the id for callers.
 */
using System;

namespace Storage.Server.Processing.Handlers.UserData;

[Serializable]
public sealed class DocumentFileNotFoundException : Exception
{
    public DocumentFileNotFoundException(long documentId)
        : base($"File not found for document {documentId}")
    {
        DocumentId = documentId;
    }

    public DocumentFileNotFoundException() { }
    public DocumentFileNotFoundException(string message) : base(message) { }
    public DocumentFileNotFoundException(string message, Exception innerException)
        : base(message, innerException) { }

    /// <summary>
    /// Only the id constructor sets this; the other constructors leave it at 0.
    /// </summary>
    public long DocumentId { get; }
}
