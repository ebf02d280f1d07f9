namespace Storage.Server.Controllers.Services;

/// <summary>
/// Контекст операции управления SSO-настройками, используемый для построения имен секретов.
/// </summary>
public readonly struct SsoSettingsOperationContext
{
    /// <param name="userId">Идентификатор пользователя. Если <c>null</c>, секрет относится к настройке уровня клиента.</param>
    /// <param name="customerId">Идентификатор клиента. Для customer-level настроек задается явно, для user-level берется из <c>UserId</c> при помощи <c>GetByUserId</c>.</param>
    public SsoSettingsOperationContext(long? userId, int? customerId)
    {
        UserId = userId;
        CustomerId = customerId;
    }

    public long? UserId { get; }

    public int? CustomerId { get; }
}
