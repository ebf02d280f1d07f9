using Storage.Server.Contracts.Chat.V2.Users;

namespace Storage.Server.Services.Entities;

/// <summary>
/// Type codes of ImageMetaInfo.Type (an int) for the images of an imported contact
/// (006 ChatUserContactsController of another version).
/// </summary>
public static class ImageTypes
{
    /// <summary>The contact's avatar: the AvatarType of a contact icon.</summary>
    public const int Avatar = (int)AvatarType.Contact;
}
