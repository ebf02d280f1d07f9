/*
 * Carries the inputs and outputs of document version operations. These are a per-user request
 * record with completion and expiry fields, a page request bounded by version, a name update with
 * an optional expected revision and replay values, and the result of that update.
 */
namespace Storage.Server.Dal.Files.Entities;

public sealed class DocumentVersionRequest
{
    /// <summary>
    /// RequestId together with UserId is the pair that IDocumentVersionRepository.GetRequest uses
    /// to look up a record.
    /// </summary>
    public string RequestId { get; set; }
    public long UserId { get; set; }
    public long DocumentId { get; set; }
    public long FileId { get; set; }
    public string Operation { get; set; }
    public bool Completed { get; set; }
    public long? ResultFileId { get; set; }
    public string ResultStatus { get; set; }
    public string RequestHash { get; set; }
    public long RevisionBefore { get; set; }
    public long? RevisionAfter { get; set; }
    public string ErrorCode { get; set; }
    public long CreatedAt { get; set; }
    public long? CompletedAt { get; set; }
    public long ExpiresAt { get; set; }
}

public sealed class DocumentVersionPageRequest
{
    public long DocumentId { get; set; }
    public int Take { get; set; }
    public long? BeforeVersion { get; set; }
    public long? AfterVersion { get; set; }
}

public sealed class DocumentVersionNameUpdate
{
    public long DocumentId { get; set; }
    public long FileId { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// HasRevision pairs with RevisionValue and tells whether an expected revision was supplied,
    /// because a plain long cannot be null.
    /// </summary>
    public bool HasRevision { get; set; }
    public long RevisionValue { get; set; }
    public long? ReplayFileId { get; set; }
    public string ReplayStatus { get; set; }
}

public sealed class DocumentVersionNameResult
{
    /// <summary>
    /// Because of the enum aliases, a Status of UpdatedExternally compares equal to
    /// RevisionConflict, and DuplicateRequest compares equal to RepeatedRequest.
    /// </summary>
    public DocumentVersionNameStatus Status { get; set; }
    public DocumentVersion Version { get; set; }
    public long? ConflictingFileId { get; set; }
}
