/*
 * Maps a MailKit folder onto an EmailFolder entity for a user's mailbox and derives the folder
 * type from its special-use attributes.
 */
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Services.Impl.Emails;

public static class EmailFolderExt
{
    /// <summary>
    /// Name is the folder's short name. Description and Path both take FullName, the full hierarchy
    /// path on the server. Owner and mailbox ids come from userEmail.
    /// </summary>
    public static EmailFolder MapEmailFolder(this UserEmail userEmail, MailKit.IMailFolder folder)
    {
        ArgumentNullException.ThrowIfNull(folder);
        ArgumentNullException.ThrowIfNull(userEmail);

        var name = folder.Name;

        return new EmailFolder
        {
            Name = name,
            Description = folder.FullName,
            Path = folder.FullName,
            OwnerId = userEmail.UserId,
            UserEmailId = userEmail.Id,
            UidValidity = folder.UidValidity,
            Type = MapFolderType(folder.Attributes, name)
        };
    }

    /// <summary>
    /// Attributes are checked in a fixed order and the first match wins. A folder flagged both
    /// Trash and Junk becomes Trash, and Sent plus Drafts becomes Outgoing.
    /// </summary>
    public static EmailFolderType MapFolderType(this MailKit.FolderAttributes att, string folderName)
    {
        if (att.HasFlag(MailKit.FolderAttributes.Trash))
        {
            return EmailFolderType.Trash;
        }

        if (att.HasFlag(MailKit.FolderAttributes.Sent))
        {
            return EmailFolderType.Outgoing;
        }

        if (att.HasFlag(MailKit.FolderAttributes.Inbox))
        {
            return EmailFolderType.Inbox;
        }

        if (att.HasFlag(MailKit.FolderAttributes.Junk))
        {
            return EmailFolderType.Spam;
        }

        if (att.HasFlag(MailKit.FolderAttributes.Important))
        {
            return EmailFolderType.Important;
        }

        if (att.HasFlag(MailKit.FolderAttributes.Drafts))
        {
            return EmailFolderType.Drafts;
        }

        if (att.HasFlag(MailKit.FolderAttributes.Archive))
        {
            return EmailFolderType.Archive;
        }

        // Any folder without one of the listed attributes is Custom.
        return EmailFolderType.Custom;
    }
}
