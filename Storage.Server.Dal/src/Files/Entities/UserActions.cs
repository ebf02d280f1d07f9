using Storage.Server.Contracts.Files;
using Storage.Server.Dal.UserActions.Entities;

namespace Storage.Server.Dal.Files.Entities;

/// <summary>
/// Действие пользователя
/// </summary>
public sealed class UserActions
{
    /// <summary>
    /// Идентификатор документа
    /// </summary>
    public long DocId { get; set; }

    /// <summary>
    /// Идентификатор файла
    /// </summary>
    public long FileId { get; set; }

    /// <summary>
    /// Идентификатор пользователя
    /// </summary>
    public long UserId { get; set; }

    /// <summary>
    /// Действие, выполненное пользователем
    /// </summary>
    public UserActionType Action { get; set; }
}
