using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.Models;

/// <summary> Токен авторизации пользователя </summary>
public sealed class AccessToken
{
    /// <summary> Идентификатор токена </summary>
    public long Id { get; set; }

    /// <summary> Источник создания токена </summary>
    public AccessTokenSource Source { get; set; }

    /// <summary> Идентификатор сеанса соединения </summary>
    public Guid? ConnectionId { get; set; }

    /// <summary> Возможные протоколы, для которых действителен токен </summary>
    public ConnectionProtocol Protocols { get; set; }

    /// <summary> Дата и время окончания фиксированного сеанса </summary>
    [IgnoreDataMember]
    [JsonIgnore]
    public DateTime? SessionAbsoluteExpiresAt { get; set; }

    /// <summary> Пользователь (в итоге класть в <see cref="User"/>!) </summary>
    public long UserId { get; set; }

    /// <summary> Идентификатор клиентского приложения </summary>
    public int ApplicationId { get; set; }

    /// <summary> Устройство </summary>
    public long? DeviceId { get; set; }

    /// <summary> Статус токена </summary>
    public AccessTokenStatus Status { get; set; }

    /// <summary> Токен </summary>
    public string? Token { get; set; }

    /// <summary> Токен обновления </summary>
    public string? RefreshToken { get; set; }

    /// <summary> Дата и время его окончания действия. </summary>
    public DateTime ExpiredAt { get; set; }

    /// <summary> Наименование клиентского приложения </summary>
    [IgnoreDataMember]
    [JsonIgnore]
    public string? ApplicationName { get; set; }

    /// <summary> Ключ клиентского приложения </summary>
    [IgnoreDataMember]
    [JsonIgnore]
    public string? ApplicationKey { get; set; }

    /// <summary> Признак, что сеанс соединения можно закрыть </summary>
    [IgnoreDataMember]
    [JsonIgnore]
    public bool CanCloseConnection => Source == AccessTokenSource.Standard;

    /// <summary> Признак, что токен можно показывать и обрабатывать в журнале сеансов соединения </summary>
    [IgnoreDataMember]
    [JsonIgnore]
    public bool CanManageAsSession
        => Source
            is AccessTokenSource.Standard
            or AccessTokenSource.TrustedDevice
            or AccessTokenSource.EnterpriseIdentityShortLived
        || Source is AccessTokenSource.Connections && Guid.TryParse(Token, out _) && Guid.TryParse(RefreshToken, out _); // Для совместимости со старыми узлами!

    /// <summary> Признак "новое устройство" </summary>
    public bool IsNewDevice { get; set; }

    /// <summary> IP-адрес сервера обработки авторизации токена </summary>
    public string? Ip { get; set; }

    /// <summary> Название операционной системы </summary>
    public string? SystemName { get; set; }

    /// <summary> Тип авторизации токена (ещё не типизирован) </summary>
    public string? Type { get; set; }

    /// <summary> Дата и время создания в формате UTC </summary>
    public DateTime Timestamp { get; set; }
}
