using System.Diagnostics.CodeAnalysis;
using Storage.Server.Contracts.Helpers;

namespace Storage.Server.Contracts.Models;

/// <summary>
/// Заказчик
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
[SuppressMessage("ReSharper", "InconsistentNaming", Justification = "Совместимость")]
public sealed class Customer
{
    /// <summary>
    /// Идентификатор
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Статус
    /// </summary>
    public CustomerStatus Status { get; set; }

    /// <summary>
    /// Наименование
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// Компания
    /// </summary>
    public string? Company { get; set; }

    /// <summary>
    /// Описание
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Дата создания
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Идентификатор родителя
    /// </summary>
    public int? ParentId { get; set; }

    /// <summary>
    /// Наименование родителя
    /// </summary>
    public string? ParentName { get; set; }



    /// <summary>
    /// Тип авторизации
    /// </summary>
    /// <remarks> Если родитель, то CustomerAuthType.NoSet</remarks>
    public CustomerAuthType? AuthType { get; set; }

    /// <summary>
    /// Если дочерний, и tru - то настройки из родительского
    /// Если родитель, то всегда false
    /// </summary>
    public bool IsParentSettings { get; set; }

    /// <summary>
    /// Владелец
    /// </summary>
    public long? OwnerId { get; set; }

    /// <summary>
    /// Идентификатор
    /// </summary>
    public string? Alias { get; set; }

    /// <summary>
    /// Поддомен
    /// </summary>
    public string? Domain { get; set; }

    /// <summary>
    /// Дочерние заказчики
    /// </summary>
    public List<Customer>? Children { get; set; }

    /// <summary> Root customer </summary>
    public bool IsRoot { get; set; }

    /// <summary> <see cref="SecuritySource.RealmId"/> </summary>
    public Guid? RealmId { get; set; }

    /// <summary> Локализация </summary>
    public string? Culture { get; set; }
}
