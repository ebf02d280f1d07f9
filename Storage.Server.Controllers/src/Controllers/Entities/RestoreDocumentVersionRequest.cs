/*
 * Holds a document id, the version id to restore, and the file id expected to be current.
 */
using Storage.Server.Common.Validation;

namespace Storage.Server.Controllers.Controllers.Entities;

public sealed class RestoreDocumentVersionRequest
{
    public long DocumentId { get; set; }

    public long VersionId { get; set; }

    public long ExpectedCurrentFileId { get; set; }
}
