namespace Storage.Server.Dal.Files;

/// <summary>
/// Access rights to files. No caller asks it for anything yet, so it has no members.
/// </summary>
public interface IFileAccessRightRepository
{
}
