namespace Storage.Server.Dal.Files.Entities;

/// <summary>
/// Value 4 is not defined; keep the existing numbers stable rather than renumbering.
/// </summary>
public enum DocumentVersionSource
{
    Unknown = 0,
    Editor = 1,
    Upload = 2,
    WebDav = 3,
    Restore = 5,
    System = 6
}

/// <summary>
/// Outcomes of SetName. RepeatedRequest is the result when the same request id is replayed.
/// </summary>
public enum DocumentVersionNameStatus
{
    Updated = 0,
    NotFound = 1,
    RevisionConflict = 2,
    DuplicateName = 3,
    RepeatedRequest = 4,
    /// <summary>A write that broke a unique key (the repository's 23505), which the service answers with the version as
    /// a concurrent request left it; a value of its own, apart from RevisionConflict (a stale revision, answered 53005).</summary>
    Conflict = 5,
    /// <summary>Another writer changed the version first; the same as RevisionConflict.</summary>
    UpdatedExternally = RevisionConflict,
    /// <summary>The same request id replayed; the same as RepeatedRequest.</summary>
    DuplicateRequest = RepeatedRequest
}

public enum DocumentVersionOperation
{
    None = 0,
    SetName = 1,
    Restore = 2,
    Copy = 3,
    Delete = 4
}
