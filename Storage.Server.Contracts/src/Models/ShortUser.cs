using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Models;

/// <summary> Пользователь </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
[SuppressMessage("ReSharper", "InconsistentNaming", Justification = "Совместимость")]
[SuppressMessage("ReSharper", "UnusedMember.Global", Justification = "Используется в других сервисах")]
public sealed class ShortUser
{
    /// <summary> Идентификатор </summary>
    public long Id { get; set; }

    /// <summary> Идентификатор заказчика </summary>
    public int CustomerId { get; set; }

    /// <summary> Идентификатор контакта </summary>
    public long? ContactId { get; set; }
}
