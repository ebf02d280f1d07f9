/*
 * Carries the input for creating a document: target directory, name, MIME type, link access
 * settings and Uid, all optional.
 */
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Controllers.Services.Impl;

public sealed class CreateDocumentRequest
{
    public long? DirectoryId { get; set; }
    public string? Name { get; set; }
    public string? MimeType { get; set; }
    public LinkItem? AccessByLink { get; set; }
    public string? Uid { get; set; }
}
