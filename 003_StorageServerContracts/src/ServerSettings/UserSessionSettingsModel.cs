namespace Storage.Server.Contracts.ServerSettings;

/// <summary>
/// Clone is a full copy because both members are value types.
/// </summary>
public sealed class UserSessionSettingsModel
{
    public int AbsoluteTimeout { get; set; }
    public int? MaxConcurrent { get; set; }

    public UserSessionSettingsModel Clone() =>
        new()
        {
            AbsoluteTimeout = AbsoluteTimeout,
            MaxConcurrent = MaxConcurrent
        };
}
