using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Messages;

/// <summary>
/// Сообщение добавления писем к отправке
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public class AppendEmailMessagesToSendMessage
{
    /// <summary>
    /// Идентификаторы писем
    /// </summary>
    public List<long>? Ids { get; set; }
}
