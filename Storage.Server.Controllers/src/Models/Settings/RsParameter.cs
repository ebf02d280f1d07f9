namespace Storage.Server.Controllers.Models.Settings;

/// <summary>
/// One setting value sent to a device wrapped in an object (DocumentServer, WebSite, ProfileUrl of
/// DeviceSettingsResponse), so the client reads it as { value }.
/// </summary>
public sealed class RsParameter<T>
{
    public RsParameter(T value)
    {
        Value = value;
    }

    public T Value { get; set; }
}
