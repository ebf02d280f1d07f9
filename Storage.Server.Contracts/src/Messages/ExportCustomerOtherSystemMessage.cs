using System.Diagnostics.CodeAnalysis;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Messages;

/// <summary>
/// Сообщение для экспорта заказчика из исходной системы
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class ExportCustomerOtherSystemMessage
{
    /// <summary>
    /// Родительский заказчик
    /// </summary>
    public Customer Customer { get; set; } = null!;

    /// <summary>
    /// Все заказчики
    /// </summary>
    public List<Customer> Customers { get; set; } = null!;
}
