using System;

namespace Storage.Server.Contracts.Entities;

/// <summary>
/// Внешние ссылки
/// </summary>
public sealed class ExternalLinkDocuments
{
    /// <summary>
    /// Id документа
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Ссылка
    /// </summary>
    public string Url { get; set; }

    /// <summary>
    /// Время создания
    /// </summary>
    public DateTime CreatedAt { get; set; }
}
