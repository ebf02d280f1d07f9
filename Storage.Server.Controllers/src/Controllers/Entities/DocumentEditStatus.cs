namespace Storage.Server.Controllers.Controllers.Entities;

/// <summary>
/// Status of a document editor callback (<see cref="FileUploadCallbackRequest.Status"/>), with the
/// numbers the document server sends.
/// </summary>
public enum DocumentEditStatus
{
    /// <summary>The editing session closed with changes: the document is to be saved (status 2).</summary>
    ShouldSave = 2,

    /// <summary>Saving failed on the document server, which still sends the edited document to save (status 3).</summary>
    CorruptShouldSave = 3,

    /// <summary>The editing session closed without changes (status 4).</summary>
    NoChange = 4
}

/// <summary>
/// Type of a user action in a document editor callback (<see cref="FileUploadCallbackAction.Type"/>),
/// with the numbers the document server sends.
/// </summary>
public static class DocumentCallbackActionType
{
    /// <summary>The user left the editing session.</summary>
    public const int Disconnect = 0;
}
