namespace Storage.Server.Controllers;

/// <summary>
/// Контекст операции над настройками SSO.
/// </summary>
public readonly struct SsoSettingsOperationContext(long? userId, int? customerId)
{
    /// <summary>
    /// Null when the operation is not bound to a user.
    /// </summary>
    public long? UserId { get; } = userId;

    /// <summary>
    /// Null when no customer applies.
    /// </summary>
    public int? CustomerId { get; } = customerId;
}
