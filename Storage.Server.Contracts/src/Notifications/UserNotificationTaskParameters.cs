using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Notifications;

/// <summary>
/// Параметры уведомления о задаче (пользователь):
/// - добавлена 
/// - добавлен комментарий
/// - передана  
/// - сменила задачу 
/// - удалена 
/// - поменяли поля.
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public class UserNotificationTaskParameters : UserNotificationParametersBase
{
    /// <summary> Наименование старого проекта
    /// </summary>
    public string? OldProject { get; set; }

    /// <summary> Наименование проекта
    /// </summary>
    public string? Project { get; set; }

    /// <summary> Уникальный номер задачи
    /// </summary>
    public long ProjectId { get; set; }

    /// <summary> Список полей
    /// </summary>
    public List<string>? Fields { get; set; }

    /// <summary> Статус задачи
    /// </summary>
    public string? Status { get; set; }

    /// <summary> Старый статус задачи
    /// </summary>
    public string? OldStatus { get; set; }

    /// <summary> Идентификатор спринта
    /// </summary>
    public long? SprintId { get; set; }

    /// <summary> Наименование спринта старого
    /// </summary>
    public string? MoveFrom { get; set; }

    /// <summary> Наименование спринта нового
    /// </summary>
    public string? MoveTo { get; set; }

    /// <summary> Описание
    /// </summary>
    public string? Description { get; set; }

    /// <summary> Ключ проекта
    /// </summary>
    public string? Key { get; set; }
}
