using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.UserActions.Entities;

/// <inheritdoc />
public class DeleteDirectoryUserActionJson : UserActionJsonBase
{
    /// <summary>
    /// Папка
    /// </summary>
    public DocumentDirectory Directory { get; set; }
}
