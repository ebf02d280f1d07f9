using Storage.Server.Contracts.UserTasks;
using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Messages;

/// <summary>
/// Модель для описания запроса для конвертации документа
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class ConvertDocumentMessage
{
    /// <summary>
    /// Тип конвертации
    /// </summary>
    public string Type { get; set; } = null!;

    /// <summary>
    /// Идентификатор документа
    /// </summary>
    public long DocumentId { get; set; }

    /// <summary>
    /// Задание на конвертацию
    /// </summary>
    public UserTask Task { get; set; } = null!;
}
