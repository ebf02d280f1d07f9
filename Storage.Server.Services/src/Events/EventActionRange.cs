namespace Storage.Server.Services.Events;

/// <summary>
///     Диапазон применения действия к повторяющимся событиям
/// </summary>
public enum EventActionRange
{
    /// <summary>
    ///     Действие применяется только к одному экземпляру события
    /// </summary>
    This, // only

    /// <summary>
    ///     Действие применяется к текущему экземпляру и всем последующими
    /// </summary>
    ThisAndFollowing, // following

    /// <summary>
    ///     Действие применяется ко всем экземплярам события
    /// </summary>
    Full // all
}
