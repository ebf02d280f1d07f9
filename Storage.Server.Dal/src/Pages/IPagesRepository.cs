namespace Storage.Server.Dal.Pages;

/// <summary>
/// User data kept in the Pages database.
/// </summary>
public interface IPagesRepository
{
    void UpdateEmail(string email, long userId);
}
