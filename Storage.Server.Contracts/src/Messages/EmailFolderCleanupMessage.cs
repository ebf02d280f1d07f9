using Storage.Server.Contracts.BackgroundTasks;
using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Messages;

/// <summary>
/// Сообщение задачи обработки очистки 
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class EmailFolderCleanupMessage
{
    ///<summary> Код фоновой задачи </summary>
    public long BackgroundTaskId { get; set; }

    ///<summary> Параметры поиска писем для удаления </summary>
    public EmailFolderCleanupTaskInfo Info { get; set; } = null!;
}
