using Storage.Server.Contracts.UserImport;
using System;

namespace Storage.Server.Dal.UserImport;

/// <summary>
/// Операция импорта пользователей
/// </summary>
public sealed class UserImportOperation
{
    /// <summary>
    /// Id импорта
    /// </summary>
    public string ImportId { get; set; }

    /// <summary>
    /// Id пользователя, запустившего импорт
    /// </summary>
    public long OwnerUserId { get; set; }

    /// <summary>
    /// Id арендатора
    /// </summary>
    public int CustomerId { get; set; }

    /// <summary>
    /// Режим импорта
    /// </summary>
    public UserImportMode Mode { get; set; }

    /// <summary>
    /// Отпечаток данных импорта
    /// </summary>
    public string Fingerprint { get; set; }

    /// <summary>
    /// Отпечаток запроса
    /// </summary>
    public string RequestFingerprint { get; set; }

    /// <summary>
    /// Ответ подтверждения
    /// </summary>
    public string ConfirmResponse { get; set; }

    /// <summary>
    /// Отпечатки паролей
    /// </summary>
    public string PasswordFingerprints { get; set; }

    /// <summary>
    /// Дата создания (UTC)
    /// </summary>
    public DateTime CreatedAtUtc { get; set; }

    /// <summary>
    /// Дата истечения (UTC)
    /// </summary>
    public DateTime ExpiresAtUtc { get; set; }
}
