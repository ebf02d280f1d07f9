using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Models;

/// <summary> Клиентское приложение, использующее облачное хранилище </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class Application
{
    /// <summary> Код приложения </summary>
    public int Id { get; set; }

    /// <summary> Ключ приложения  </summary>
    public string? Key { get; set; }

    /// <summary> Наименование приложения </summary>
    public string? Name { get; set; }

    /// <summary> Идентификатор заказчика </summary>
    public long? CustomerId { get; set; }
}
