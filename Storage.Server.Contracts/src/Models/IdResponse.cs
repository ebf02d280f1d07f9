namespace Storage.Server.Contracts.Models;

/// <summary>
/// An answer carrying only the id of what a request created (006 ChatController.UploadAvatar
/// answers the room's id this way).
/// </summary>
public sealed class IdResponse<T>
{
    public IdResponse(T id)
    {
        Id = id;
    }

    public T Id { get; set; }
}
