using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Messages;

/// <summary>
/// Атвоматическое создание интеграции почты для заказчика
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class AutoCreateEmailIntegrationForCustomer
{
    /// <summary>
    /// Идентфикатор заказчика
    /// </summary>
    public int CustomerId { get; set; }
}
