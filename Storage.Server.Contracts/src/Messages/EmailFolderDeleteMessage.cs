using Storage.Server.Contracts.BackgroundTasks;
using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Messages;

/// <summary>
/// Сообщение задачи обработки почтового ящика 
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class EmailFolderDeleteMessage
{
    ///<summary> Код фоновой задачи </summary>
    public long BackgroundTaskId { get; set; }

    ///<summary> Параметры удаления почтового ящика </summary>
    public EmailFolderDeleteTaskInfo Info { get; set; } = null!;
}
