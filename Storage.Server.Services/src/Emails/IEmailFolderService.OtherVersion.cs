/*
 * Declares mail-folder operations over stored EmailFolder records and MailKit IMAP folders:
 * settings, status, rights checks, lookups, tree and special folders, create, rename, move,
 * delete, ordering and IMAP refresh. Run and Execute take delegates over IMailFolder, Run
 * returning nothing and Execute returning the delegate's TValue. Some members take an
 * ISessionContext from the caller.
 */
using System;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal;
using MailKit;
using MailKit.Net.Imap;
using System.Collections.Generic;

namespace Storage.Server.Services.Emails;

public interface IEmailFolderService
{
    List<EmailSettingsItem> GetSettings(User user);
    void UpdateStatus(long folderId, EmailFolderStatus status, User user);
    /// <summary>
    /// accessType defaults to AccessType.None here, in GetFolder and in CheckRights.
    /// </summary>
    EmailFolder GetFolderWithRights(long folderId, User user, AccessType accessType = AccessType.None);
    Dictionary<long, EmailFolder> GetEmailFolders(User user);
    void Run(Action<IMailFolder> action, User user, long folderId);
    bool MoveFolder(long movingId, long toId, User user);
    /// <summary>
    /// The caller supplies the ImapClient and UserEmail; session defaults to null.
    /// </summary>
    void RefreshImapFolders(User user, UserEmail mailBox, ImapClient client, ISessionContext session = null);
    void Delete(EmailFolder folder);
    bool Delete(long id, User user);
    EmailFolder Create(string name, long? parentId, long? userEmailId, User user);
    void Run(Action<IMailFolder, UserEmail> action, User user, EmailFolder folder);
    EmailFolder GetFolder(long id, User user, AccessType accessType = AccessType.None);
    UserEmail GetUserEmail(User user, EmailFolder folder);
    List<EmailFolder> Rename(long folderId, string name, User user);
    EmailFolder CheckRights(long folderId, User user, AccessType accessType = AccessType.None);
    List<EmailFolder> GetEmailFolders(EmailFolderType type, User user);
    List<EmailFolder> GetFoldersTree(User user);
    TValue Execute<TValue>(Func<IMailFolder, TValue> action, User user, long folderId);
    /// <summary>
    /// This Execute overload takes both folders as entities, not an id, and its delegate receives
    /// two IMailFolder values.
    /// </summary>
    TValue Execute<TValue>(Func<IMailFolder, IMailFolder, TValue> action, User user, EmailFolder folderFrom,
        EmailFolder folderTo);
    EmailFolder GetEmailFolder(long id, User user);
    EmailSettingsItem GetSettings(User user, long userEmailId);
    EmailFolder GetSpecialFolder(long userEmailId, EmailFolderType folderType, ISessionContext sessionContext);
    EmailFolder GetOrCreateTemplatesFolder(long userEmailId, User user, ISessionContext sessionContext);
    IMailFolder GetImapFolder(User user, EmailFolder folder, ImapClient client);
    bool IsSpamFolder(EmailFolder folder);
    bool IsSnoozedFolder(EmailFolder folder);
    void SetFoldersOrder(List<ItemOrder> folderOrderMapping, User user);
}
