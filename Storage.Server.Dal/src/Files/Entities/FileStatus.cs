namespace Storage.Server.Dal.Files.Entities;

public enum FileStatus
{
    /// <summary>
    /// Deleted is negative; Temporary = 0 is what an unset field defaults to.
    /// </summary>
    Deleted = -1,
    Temporary = 0,
    Stored = 1,
    /// <summary>Stored file that is not changed in place (004 DocumentService/DirectoryService of another version); a new value.</summary>
    Readonly = 2
}
