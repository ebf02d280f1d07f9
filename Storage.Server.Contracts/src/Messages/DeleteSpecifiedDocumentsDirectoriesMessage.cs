using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Messages;

/// <summary>
/// Сообщение для отложенного удаления документов и папок 
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class DeleteSpecifiedDocumentsDirectoriesMessage
{
    /// <summary>
    /// Id папки
    /// </summary>
    public long DirectoryId { get; set; }

    /// <summary>
    /// Дата истечения срока хранения
    /// </summary>
    public DateTime ExpirationDate { get; set; }
}
