namespace Storage.Server.Services.Impl.Emails;

/// <summary>
/// Unknown is 0 and is the default.
/// </summary>
public enum ServerStatus
{
    Unknown = 0,

    Available = 1,

    Unavailable = 2
}
