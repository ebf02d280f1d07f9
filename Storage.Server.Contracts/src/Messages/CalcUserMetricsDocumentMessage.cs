using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Messages;

/// <summary>
/// Пересчет индексов документов для категорий, меток, обсуждения и т.д.
/// для конкретного пользователя
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class CalcUserMetricsDocumentMessage : IndexingDocumentMessage
{
}
