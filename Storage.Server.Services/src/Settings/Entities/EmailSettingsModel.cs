using System;

namespace Storage.Server.Services.Settings.Entities;

/// <summary>
/// Модель почтовых настроек
/// </summary>
public class EmailSettingsModel
{
    /// <summary>
    /// Идентификатор элемента. Больше не используется
    /// </summary>
    [Obsolete("Не используется")]
    public long UserEmailId {get; set; }
    /// <summary>
    /// Идентификатор элемента пользовательсоких настроек
    /// </summary>
    public long? EmailId { get; set; }
    /// <summary>
    /// Сервер. Больше не используется
    /// </summary>
    [Obsolete("Не используется")]
    public string Host { get; set; }
    /// <summary>
    /// Порт. Больше не используется
    /// </summary>
    [Obsolete("Не используется")]
    public int Port { get; set; }
    /// <summary>
    /// Логин. Больше не используется
    /// </summary>
    [Obsolete("Не используется")]
    public string Login { get; set; }
    /// <summary>
    /// Пароль. Больше не используется
    /// </summary>
    [Obsolete("Не используется")]
    public string Password { get; set; }
    /// <summary>
    /// Имя пользователя для отображения. Больше не используется
    /// </summary>
    [Obsolete("Не используется")]
    public string ViewUserName { get; set; }
    /// <summary>
    /// Адрес отпровителя. Больше не используется
    /// </summary>
    [Obsolete("Не используется")]
    public string SenderAddress { get; set; }
}
