using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Emails.Entities;

/// <summary>
/// Готовая к отправке строка письма про учётные данные импортированного пользователя
/// </summary>
public sealed class ImportedUserCredentials
{
    /// <summary>
    /// Пользователь — получатель
    /// </summary>
    public User User { get; init; }

    /// <summary>
    /// Логин (email)
    /// </summary>
    public string Login { get; init; }

    /// <summary>
    /// Сгенерированный пароль
    /// </summary>
    public string GeneratedPassword { get; init; }

    /// <summary>
    /// Имя портала для отображения в письме
    /// </summary>
    public string PortalName { get; init; }
}
