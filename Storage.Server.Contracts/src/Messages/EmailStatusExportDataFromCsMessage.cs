using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Messages;

/// <summary>
/// Сообщение статуса выгрузки данных из ЦС
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class EmailStatusExportDataFromCsMessage
{
    /// <summary>
    /// Признак календаря
    /// </summary>
    public bool CalendarOnly { get; set; }
}
