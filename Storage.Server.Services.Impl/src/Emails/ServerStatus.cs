namespace Storage.Server.Services.Impl.Emails;

/// <summary>
/// Unknown is 0 and is the default.
/// </summary>
public enum ServerStatus
{
    Unknown = 0,

    Available = 1,

    Unavailable = 2,

    /// <summary> Names of another version (Tasks/EmailSendingVisitor, Sending/EmailSendingWorker): the same as Available </summary>
    OK = Available,

    /// <summary> The same as Available </summary>
    Opened = Available,

    /// <summary> The same as Unavailable </summary>
    ERROR = Unavailable,

    /// <summary> The same as Unavailable </summary>
    Ajar = Unavailable
}
