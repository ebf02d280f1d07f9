using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Messages;

/// <summary>
/// Модель для описания запроса на создание ссылок на файл, архив или папку
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class CreateLinkMessage
{
    /// <summary>
    /// Данные, необходимые для создания ссылки
    /// </summary>
    public LinkItem? Link { get; set; }

    /// <summary>
    /// Пользователь
    /// </summary>
    public User User { get; set; } = null!;

    /// <summary>
    /// Данные, необходимые для доступа к папке, в которую нужно сложить архив на создание
    /// </summary>
    public LinkItem? ContextLink { get; set; }

    /// <summary>
    /// Дополнительные данные, необходимые для создание
    /// Для всех кроме архивации null 
    /// </summary>
    public LinkDataModel? LinkDataModel { get; set; }

    /// <summary>
    /// Наименование задачи
    /// </summary>
    public string Name { get; set; } = null!;

    /// <summary>
    /// Контекст запроса
    /// </summary>
    public ApiContext Context { get; set; } = null!;
}
