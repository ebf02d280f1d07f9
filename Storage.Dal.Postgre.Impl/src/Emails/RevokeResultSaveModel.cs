namespace Storage.Dal.Postgre.Impl.Emails;

/// <summary>
/// Модель для сохранения статуса доставки email (отзыв/bounce)
/// </summary>
internal sealed class RevokeResultSaveModel
{
    /// <summary>
    /// MessageId письма от Exchange
    /// </summary>
#pragma warning disable IDE0055
    public string MessageId { get; set; }
#pragma warning restore IDE0055

#pragma warning disable IDE0055
    /// <summary>
    /// Адрес получателя
    /// </summary>
    public string Email { get; set; }
#pragma warning restore IDE0055

    /// <summary>
    /// Идентификатор пользователя
    /// </summary>
    public long? UserEmailId { get; init; }

    /// <summary>
    /// Результат проверки (NDRCheckResult)
    /// </summary>
    public int Result { get; set; }

    /// <summary>
    /// Причина ошибки (BounceFailureReason)
    /// </summary>
    public int FailureReason { get; set; }
}
