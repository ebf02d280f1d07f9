namespace Storage.Server.Dal.Files.Entities;

/// <summary>
/// DAL-запись фильтров внешней ссылки.
/// </summary>
public sealed class ExternalLinkSearchFilterRecord
{
    /// <summary>
    /// Идентификатор внутренней фильтра.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Идентификатор пользователя.
    /// </summary>
    public long UserId { get; set; }

    /// <summary>
    /// Название фильтра.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Поле json.
    /// </summary>
    public string Json { get; set; }
}
