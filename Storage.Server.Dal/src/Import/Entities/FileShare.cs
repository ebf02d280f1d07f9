namespace Storage.Server.Dal.Import.Entities;

/// <summary>
/// Share mode of a right on the source server ("security" of its file rights table). None to
/// Restrict follow the source server's codes; the export maps each mode to a local access type.
/// </summary>
public enum FileShare
{
    None = 0,
    ReadWrite = 1,
    Read = 2,
    Restrict = 3,
    ReviewVersion = 5,
    Deny = 6
}
