namespace Storage.Server.Contracts.ServerSettings;

/// <summary>
/// Clone is a full copy because all members are value types.
/// </summary>
public sealed class UserSessionSettingsModel
{
    /// <summary>Whether the session limits are switched on, as sent by the settings page (LocalCustomerService of 006 logs it).</summary>
    public bool IsEnabled { get; set; }
    public int AbsoluteTimeout { get; set; }
    public int? MaxConcurrent { get; set; }

    public UserSessionSettingsModel Clone() =>
        new()
        {
            IsEnabled = IsEnabled,
            AbsoluteTimeout = AbsoluteTimeout,
            MaxConcurrent = MaxConcurrent
        };
}
