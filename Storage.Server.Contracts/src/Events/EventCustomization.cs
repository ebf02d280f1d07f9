namespace Storage.Server.Contracts.Events;

/// <summary>
/// Пользовательские настройки собрания
/// </summary>
public sealed class EventCustomization
{
    /// <summary>
    /// Идентификатор
    /// </summary>
    public long EventId { get; set; }
    
    /// <summary>
    /// Пользователь
    /// </summary>
    public long UserId { get; set; }
    
    /// <summary>
    /// Категория события
    /// </summary>
    public int? CategoryId { get; set; }

    /// <summary>
    /// Поменять напоминание для всех событий 
    /// </summary>
    public bool UpdateDefaultNotifications { get; set; } = true;
}
