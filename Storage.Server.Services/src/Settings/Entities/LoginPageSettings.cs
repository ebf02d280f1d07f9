namespace Storage.Server.Services.Settings.Entities;

/// <summary>
/// Настройки страницы входа в систему
/// </summary>
public sealed class LoginPageSettings
{
    /// <summary>
    /// Автоматическое перенаправление на страницу входа
    /// </summary>
    public bool IsAutoRedirectEnabled { get; set; }

    /// <summary>
    /// Скрывать форму логина/пароля
    /// </summary>
    public bool IsLoginAndPasswordHidden { get; set; }
}
