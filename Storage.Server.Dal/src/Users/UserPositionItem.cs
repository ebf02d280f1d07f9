namespace Storage.Server.Dal.Users;

/// <summary>
/// Должность пользователя
/// </summary>
public sealed class UserPositionItem
{
    /// <summary>
    /// Id записи
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Id пользователя
    /// </summary>
    public long UserId { get; set; }

    /// <summary>
    /// Должность
    /// </summary>
    public string Position { get; set; }

    /// <summary>
    /// Id руководителя
    /// </summary>
    public long? ParentUserId { get; set; }

    /// <summary>
    /// Имя руководителя
    /// </summary>
    public string ParentUserIdName { get; set; }

    /// <summary>
    /// Id арендатора
    /// </summary>
    public int? CustomerId { get; set; }
}
