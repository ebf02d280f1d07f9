namespace Storage.Server.Services.Impl.Profiles;

/// <summary>
/// Модель с информацией о должности
/// </summary>
public sealed class PositionInfoModel
{
    /// <summary>
    /// Идентификатор организационной структуры
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Должность
    /// </summary>
    public string? Position { get; set; }

    /// <summary>
    /// Идентификатор пользовательской модели руководителя
    /// </summary>
    public long? ParentUserId { get; set; }

    /// <summary>
    /// Имя пользовательской модели руководителя
    /// </summary>
    public string? ParentUserName { get; set; }
}
