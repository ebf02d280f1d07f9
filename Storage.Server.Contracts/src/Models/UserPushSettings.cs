namespace Storage.Server.Contracts.Models;

/// <summary> Настройки push для пользователя </summary>
public sealed class UserPushSettings
{
    /// <summary> Отключить push-уведомления о действиях с документами </summary>
    public bool DisablePushDocuments { get; set; }

    /// <summary> Отключить push-уведомления о событиях в календаре </summary>
    public bool DisablePushCalendar { get; set; }

    /// <summary> Disable push notifications of the reception (011 UserPushSettingsRepository stores it) </summary>
    public bool DisablePushReception { get; set; }

    /// <summary> Disable push notifications of the chat (011 UserPushSettingsRepository stores it) </summary>
    public bool DisablePushChat { get; set; }

    /// <summary> Настройки пушей по умолчанию </summary>
    public static UserPushSettings Default
        => new UserPushSettings
        {
            DisablePushCalendar = false,
            DisablePushDocuments = false
        };
}
