/*
 * Declares mail folder work for a user: settings, lookups with rights checks, the folder tree and
 * its order, and creating, renaming, moving, deleting and syncing folders with IMAP. Run and
 * Execute take a delegate that is handed an IMAP folder, or two for the overload with a source and
 * a target; Execute also returns the delegate's result. Several methods accept an optional session
 * context that defaults to null.
 */
using MailKit;
using MailKit.Net.Imap;
using System;
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Services.Emails;

public interface IEmailFolderService
{
    EmailSettingsItem GetSettings(User user, long userEmailId, ICollection<UserEmail> sharedEmails);
    List<EmailSettingsItem> GetSettings(User user);
    void UpdateStatus(long folderId, EmailFolderStatus status, User user);
    /// <summary>
    /// Access defaults to Read here, as in GetFolder and CheckRights, so a caller needing a wider
    /// access type must pass it.
    /// </summary>
    EmailFolder GetFolderWithRights(long folderId, User user, AccessType accessType = AccessType.Read);
    Dictionary<long, EmailFolder> GetEmailFolders(User user);
    /// <summary>
    /// The delegate receives only the IMAP folder; the other Run overload, which takes a folder
    /// entity, also passes the mailbox record.
    /// </summary>
    void Run(Action<IMailFolder> action, User user, long folderId);
    bool MoveFolder(long movingId, long toId, User user);
    /// <summary>
    /// Works over an IMAP client that the caller supplies.
    /// </summary>
    void RefreshImapFolders(User user, UserEmail mailBox, ImapClient client, ISessionContext session = null);
    void Delete(EmailFolder folder);
    bool Delete(long id, User user);
    EmailFolder Create(string name, long? parentId, long? userEmailId, User user);
    void Run(Action<IMailFolder, UserEmail> action, User user, EmailFolder folder);
    EmailFolder GetFolder(long id, User user, AccessType accessType = AccessType.Read);
    UserEmail GetUserEmail(User user, EmailFolder folder);
    List<EmailFolder> Rename(long folderId, string name, User user);
    EmailFolder CheckRights(long folderId, User user, AccessType accessType = AccessType.Read);
    List<EmailFolder> GetEmailFolders(EmailFolderType type, User user);
    List<EmailFolder> GetFoldersTree(User user);
    TValue Execute<TValue>(Func<IMailFolder, TValue> action, User user, long folderId);
    /// <summary>
    /// Gives the delegate both folders, so one call can act on a source and a target.
    /// </summary>
    TValue Execute<TValue>(Func<IMailFolder, IMailFolder, TValue> action, User user, EmailFolder folderFrom,
        EmailFolder folderTo);
    EmailFolder GetEmailFolder(long id, User user);
    EmailSettingsItem GetSettings(User user, long userEmailId);
    EmailFolder GetSpecialFolder(long userEmailId, EmailFolderType folderType, ISessionContext sessionContext = null);
    EmailFolder GetOrCreateTemplatesFolder(long userEmailId, User user, ISessionContext sessionContext);
    IMailFolder GetImapFolder(User user, EmailFolder folder, ImapClient client);
    bool IsSpamFolder(EmailFolder folder);
    bool IsSnoozedFolder(EmailFolder folder);
    void SetFoldersOrder(List<ItemOrder> folderOrderMapping, User user);
}
