using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Files.Entities;

/// <summary>
/// Параметры для запроса списка файлов
/// </summary>
public sealed class GetFileListOptions
{
    /// <summary>
    /// Запрос определяющий какие файлы выдавать
    /// </summary>
    public string Query { get; set; }

    /// <summary>
    /// Идентификаторы файлов
    /// </summary>
    public List<long> Ids { get; set; }

    /// <summary>
    /// Пользователь
    /// </summary>
    public User User { get; set; }

    /// <summary>
    /// Смещение в записях
    /// </summary>
    public long Offset { get; set; }

    /// <summary>
    /// Количество записей на странице
    /// </summary>
    public long Count { get; set; }

    /// <summary>
    /// Nullable sort direction, as in GetDocument.
    /// </summary>
    public int? SortOrder { get; set; }

    public string SortField { get; set; }
}
