namespace Storage.Server.Dal.Federation;

/// <summary>
/// Состояние партнёрского сервера федерации.
/// </summary>
public enum FederationServerState : short
{
    /// <summary>Активен</summary>
    Active = 0,
    /// <summary>Недоступен</summary>
    Unreachable = 1,
    /// <summary>Отключён</summary>
    Disabled = 2
}
