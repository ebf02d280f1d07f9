using Storage.Server.Contracts.Chat.V2.Contacts;

namespace Storage.Server.Services.Messages;

/// <summary>
/// A batch of imported users of one customer, each added as if by an administrator
/// (handled by SaveImportedUsersMessageHandler).
/// </summary>
public sealed class SaveImportedUsersMessage
{
    public int CustomerId { get; set; }

    public List<AddAdminUserRequest> Requests { get; set; }
}
