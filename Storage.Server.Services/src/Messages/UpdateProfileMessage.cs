using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Messages;

/// <summary>
/// Published after a user's profile was saved: the new profile and the user it belongs to
/// (handled by UpdateProfileMessageHandler, which reindexes the user's contact).
/// </summary>
public sealed class UpdateProfileMessage
{
    public UpdateProfileRequest NewProfile { get; set; }

    public User User { get; set; }
}
