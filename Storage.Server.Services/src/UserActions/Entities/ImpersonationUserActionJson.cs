namespace Storage.Server.Services.UserActions.Entities;

/// <summary>
/// JSON-параметры аудита операции вхождения в режим имперсонации.
/// Запись создаётся при старте сессии.
/// </summary>
public sealed class ImpersonationUserActionJson : UserActionJsonBase
{
    /// <summary>
    /// Идентификатор пользователя, который создал сессию и выполняет действия.
    /// </summary>
    public long ActorUserId { get; set; }

    /// <summary>
    /// Отображаемое имя пользователя-создателя сессии.
    /// </summary>
    public string ActorName { get; set; }

    /// <summary>
    /// Логин пользователя-создателя сессии.
    /// </summary>
    public string ActorLogin { get; set; }

    /// <summary>
    /// Идентификатор пользователя, от имени которого выполняются действия.
    /// </summary>
    public long TargetUserId { get; set; }

    /// <summary>
    /// Отображаемое имя целевого пользователя.
    /// </summary>
    public string TargetName { get; set; }

    /// <summary>
    /// Логин целевого пользователя.
    /// </summary>
    public string TargetLogin { get; set; }

    /// <summary>
    /// Идентификатор созданной сессии.
    /// </summary>
    public long SessionId { get; set; }
}
