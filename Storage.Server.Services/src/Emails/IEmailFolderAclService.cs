/*
 * Gets or sets a folder's access control list for a user; Set returns a list too.
 */
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Emails;

public interface IEmailFolderAclService
{
    FolderAccessControlList Get(long folderId, User user);
    FolderAccessControlList Set(long folderId, string identifier, string rights, User user);
}
