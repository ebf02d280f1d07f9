namespace Storage.Server.Services.Impl.Profiles;

/// <summary>
/// Модель информации о должности
/// </summary>
public sealed class PositionInfoModel
{
    /// <summary>
    /// Идентификатор
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Должность
    /// </summary>
    public string Position { get; set; }

    /// <summary>
    /// Идентификатор родительского пользователя
    /// </summary>
    public long? ParentUserId { get; set; }

    /// <summary>
    /// Имя родительского пользователя
    /// </summary>
    public string ParentUserName { get; set; }
}
