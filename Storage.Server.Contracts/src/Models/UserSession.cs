namespace Storage.Server.Contracts.Models;

/// <summary> Авторизованный сеанс соединения </summary>
public sealed class UserSession
{
    /// <summary> Идентификатор сеанса соединения </summary>
    public long Id { get; set; }

    /// <summary> Идентификатор токена авторизации, создавшего сеанс </summary>
    public long TokenId { get; set; }

    /// <summary> Пользователь (в итоге класть в <see cref="User"/>!) </summary>
    public long UserId { get; set; }

    /// <summary> Идентификатор заказчика </summary>
    public int CustomerId { get; set; }

    /// <summary> Идентификатор клиентского приложения </summary>
    public int ApplicationId { get; set; }

    /// <summary> Устройство </summary>
    public long? DeviceId { get; set; }

    /// <summary> Дата и время начала </summary>
    public DateTime StartedAt { get; set; }

    /// <summary> Дата и время абсолютного конца сессии </summary>
    public DateTime AbsoluteExpiresAt { get; set; }

    /// <summary> Статус сеанса соединения </summary>
    public UserSessionStatus Status { get; set; }

    /// <summary> Дата и время отзыва сеанса </summary>
    public DateTime? RevokedAt { get; set; }

    /// <summary> IP-адрес при создании сессии соединения </summary>
    public string? CreatedIp { get; set; }

    /// <summary> Название операционной системы </summary>
    public string? SystemName { get; set; }
}
