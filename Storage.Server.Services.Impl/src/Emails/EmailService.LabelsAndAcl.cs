/*
 * Implements the label, favorite, ACL, permission and deletion operations of the email service.
 * Label updates grow the chosen messages to their whole threads, drop those in folders the user
 * cannot write to, and save only records whose label set changed. Favorite marking and deletions
 * first change the IMAP folder through _emailFolderService.Run and then change the local records.
 * ACL calls open a new IMAP client for the account and act on its Inbox. Deletion either expunges
 * the messages for good (trash folder, spam folder or remove) or moves them to the account's trash
 * folder.
 */
#pragma warning disable 1591 // missing XML comments warning
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using MailKit;
using MailKit.Net.Imap;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Users;
using Storage.Server.Contracts.Helpers;

namespace Storage.Server.Services.Impl.Emails
{
  public sealed partial class EmailService : IEmailService
  {
        /// <summary>
        /// Adds (enable true) or removes (enable false) the label codes in ids on the given
        /// messages, or on every message in folderId when none are given; returns true whatever
        /// happens.
        /// </summary>
        public bool UpdateLabels(long[] ids, long[] messageIds, long folderId, User user, bool enable)
        {
            ArgumentNullException.ThrowIfNull(user);
            // Zero codes are dropped and duplicates removed, so ids [0, 5, 5] becomes [5]; a null
            // ids makes Where throw.
            ids = ids.Where(x => x != 0).Distinct().ToArray();
            // With no message ids the whole folder is the target, so write rights on that folder
            // are checked first and its message ids are loaded for the user.
            if (messageIds.FastAny() == false)
            {
                if (HasRightsToFolder(user, folderId, AccessType.Write) == false)
                    throw new ApiException(ApiStatusCode.LowPermission, $@"Does not have access to email Folder {folderId}");
                messageIds = _emailMessageRepository.GetIds(new GetEmailMessageRequest
                {
                    FolderIds = new List<long> { folderId },
                    User = user
                }).ToArray();
            }
            // If no usable label codes remain, nothing is loaded or saved and the method still
            // returns true.
            if (ids.Length > 0)
            {
                var messages = _emailMessageRepository.GetData(new GetEmailMessageDataRequest
                {
                    Ids = messageIds.ToList()
                }, Dal.Emails.Entities.EmailMessageDataItems.Labels);
                var threadIds = messages.Where(x => !string.IsNullOrEmpty(x.ThreadId)).Select(s => s.ThreadId).Distinct().ToList();
                var messageFolderIds = messages.Select(s => s.FolderId).Distinct().ToList();
                // Messages with no thread id are collected here, but the Except below removes them
                // again because they are already among messageIds.
                var extraMessagesIds = messages.Where(x => string.IsNullOrEmpty(x.ThreadId)).Select(s => s.Id).Distinct().ToList();
                if (threadIds.FastAny())
                {
                    var folders = new List<long>();
                    // Despite the name, the folders list holds the UserEmailId of each distinct
                    // folder the user can get, and these account ids scope the thread lookup.
                    foreach (var messageFolderId in messageFolderIds)
                    {
                        var folder = _emailFolderService.GetEmailFolder(messageFolderId, user);
                        if (folder != null)
                        {
                            folders.Add(folder.UserEmailId);
                        }
                    }

                    //get other messages in thread
                    var threadMessages = _emailMessageRepository.GetThread(folders, threadIds);
                    extraMessagesIds.AddRange(threadMessages.Select(x => x.Id));
                }

                //load extra threads data
                var extraData = extraMessagesIds.Except(messageIds).ToArray();
                if (extraData.FastAny())
                {
                    var extra = _emailMessageRepository.GetData(new GetEmailMessageDataRequest
                    {
                        Ids = extraData.ToList()
                    }, Dal.Emails.Entities.EmailMessageDataItems.Labels);
                    messages.AddRange(extra);
                }
                //update
                var saveData = new List<EmailMessageData>();
                // Rights are checked per message against its folder, so thread members in folders
                // without write rights are skipped silently and not saved.
                var orgFolders = messages.ToList().GroupBy(x => x.FolderId).ToList();
                foreach (var folder in orgFolders)
                {
                    foreach (var msg in folder)
                    {
                        if (HasRightsToFolder(user, folder.Key, AccessType.Write) == false)
                            continue;
                        var msgLabels = msg.LabelCodes;
                        if (enable)
                        {
                            if (msgLabels == null)
                            {
                                // A message with no labels takes the filtered ids array as it is.
                                msg.LabelCodes = ids;
                                saveData.Add(msg);
                            }
                            else
                            {
                                // The union grows only when a new code is added: existing [3, 4]
                                // with ids [4, 7] gives {3, 4, 7}, 3 > 2, so the message is saved;
                                // ids [4] gives 2, and it is not.
                                var groupLabels = msgLabels.Concat(ids).ToHashSet();
                                if (groupLabels.Count > msgLabels.Length)
                                {
                                    msg.LabelCodes = groupLabels.ToArray();
                                    saveData.Add(msg);
                                }
                            }
                        }
                        else
                        {
                            if (msgLabels != null)
                            {
                                // Removal is saved only when the set shrinks: existing [3, 4]
                                // minus ids [4, 9] gives {3}, 1 < 2; removing codes the message
                                // lacks saves nothing.
                                var groupLabels = msgLabels.ToHashSet();
                                groupLabels.ExceptWith(ids);
                                if (groupLabels.Count < msgLabels.Length)
                                {
                                    msg.LabelCodes = groupLabels.ToArray();
                                    saveData.Add(msg);
                                }
                            }
                        }
                    }
                }
                // Only changed messages are written, in one call, and the cache is cleared only
                // when something was written.
                if (saveData.Count > 0)
                {
                    _emailMessageRepository.SaveData(saveData, Dal.Emails.Entities.EmailMessageDataItems.Labels);
                    ClearCache();
                }
            }
            return true;
        }

        /// <summary>
        /// Sets or clears the IMAP Flagged flag and the local Important field for each id, then
        /// saves all the messages.
        /// </summary>
        public bool MarkAsFavorite(long[] ids, long folderId, User user, bool isFavorite)
        {
            ArgumentNullException.ThrowIfNull(ids);

            var uniqueIds = new List<UniqueId>();
            var emailMessages = new List<EmailMessage>();
            foreach (var id in ids)
            {
                var msg = _emailMessageService.GetMessage(id, user, false);
                // Messages without a positive Uid still get Important changed locally but send
                // nothing to the IMAP server.
                if (msg.Uid > 0)
                {
                    uniqueIds.Add(new UniqueId((uint)msg.Uid));
                }
                msg.Important = isFavorite;
                emailMessages.Add(msg);
            }
            _emailFolderService.Run(imapFolder =>
            {
                imapFolder.Open(FolderAccess.ReadWrite);
                if (isFavorite)
                {
                    imapFolder.AddFlags(uniqueIds, MessageFlags.Flagged, silent: true);
                }
                else
                {
                    imapFolder.RemoveFlags(uniqueIds, MessageFlags.Flagged, silent: false);
                }
                // The local save runs inside the folder callback after the flag change, so an
                // exception from the flag call skips it.
                _emailMessageService.SaveMessages(new PersistEmailMessageRequest()
                {
                    Items = emailMessages,
                    Source = @"MarkAsFavorite",
                    NeedIndexing = false
                });
                imapFolder.Close();
            }, user, folderId);
            ClearCache();
            return true;
        }

        /// <summary>
        /// Grants the mapped rights to aclItem.Email on the account's Inbox; it needs Full rights
        /// on the account, and the account must exist.
        /// </summary>
        public void AddImapAcl(long userEmailId, EmailAclItem aclItem, User user)
        {
            if (HasRights(userEmailId, user, AccessType.Full) == false)
                throw new ApiException(ApiStatusCode.LowPermission, $@"Does not have access to email Folder {userEmailId}");
            var account = _userEmailRepository.GetById(userEmailId);
            if (account == null)
                throw new ApiException(ApiStatusCode.NotFound, $"Not found user email {userEmailId}");
            var imapClient = _imapServiceProvider.GetNewImapClient(new OpenImapRequest
            {
                Email = account,
            });
            // Each AccessType maps to one IMAP right, for example [Read, Write] gives OpenFolder
            // and SetMessageFlags.
            var accessRights = MapAccessRights(aclItem.AccessTypes);
            imapClient.Inbox.AddAccessRights(aclItem.Email, new MailKit.AccessRights(accessRights));
        }

        /// <summary>
        /// Removes the mapped rights of aclItem.Email from the account's Inbox, with the same
        /// rights and existence checks as AddImapAcl.
        /// </summary>
        public void DeleteImapAcl(long userEmailId, EmailAclItem aclItem, User user)
        {
            if (HasRights(userEmailId, user, AccessType.Full) == false)
                throw new ApiException(ApiStatusCode.LowPermission, $@"Does not have access to email Folder {userEmailId}");
            var account = _userEmailRepository.GetById(userEmailId);
            if (account == null)
                throw new ApiException(ApiStatusCode.NotFound, $"Not found user email {userEmailId}");
            var imapClient = _imapServiceProvider.GetNewImapClient(new OpenImapRequest
            {
                Email = account
            });
            var inbox = imapClient.Inbox;
            inbox.RemoveAccessRights(aclItem.Email, new MailKit.AccessRights(MapAccessRights(aclItem.AccessTypes)));
        }

        /// <summary>
        /// Reads the Inbox ACL and turns each entry into an EmailAclItem, with the entry's
        /// identifier as Email.
        /// </summary>
        public List<EmailAclItem> GetImapAcl(long userEmailId, User user)
        {
            if (HasRights(userEmailId, user, AccessType.Full) == false)
                throw new ApiException(ApiStatusCode.LowPermission, $@"Does not have access to email Folder {userEmailId}");
            var account = _userEmailRepository.GetById(userEmailId);
            if (account == null)
                throw new ApiException(ApiStatusCode.NotFound, $"Not found user email {userEmailId}");
            var imapClient = _imapServiceProvider.GetNewImapClient(new OpenImapRequest
            {
                Email = account
            });
            var inbox = imapClient.Inbox;
            var acl = inbox.GetAccessControlList();
            var modelAcl = new List<EmailAclItem>();
            foreach (var a in acl)
            {
                modelAcl.Add(new EmailAclItem
                {
                    Email = a.Name,
                    AccessTypes = MapAccessRights(a.Rights)
                });
            }
            return modelAcl;
        }

        /// <summary>
        /// Maps the RFC 4314 right letters r, w, x and a to AccessType values; any other letter is
        /// ignored, so an entry with only other rights gives an empty list.
        /// </summary>
        private static List<AccessType> MapAccessRights(MailKit.AccessRights accessTypes)
        {
            var result = new List<AccessType>();
            foreach (var right in accessTypes)
            {
                switch (right.Right)
                {
                    case 'x':
                        result.Add(AccessType.Delete);
                        break;
                    case 'w':
                        result.Add(AccessType.Write);
                        break;
                    case 'a':
                        result.Add(AccessType.Full);
                        break;
                    case 'r':
                        result.Add(AccessType.Read);
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Reverse of the letter mapping; AccessType values outside the four cases add nothing.
        /// </summary>
        private static List<AccessRight> MapAccessRights(IEnumerable<AccessType> accessRights)
        {
            var result = new List<AccessRight>();
            foreach (var right in accessRights)
            {
                switch (right)
                {
                    case AccessType.Delete:
                        result.Add(AccessRight.DeleteFolder);
                        break;
                    case AccessType.Write:
                        result.Add(AccessRight.SetMessageFlags);
                        break;
                    case AccessType.Full:
                        result.Add(AccessRight.Administer);
                        break;
                    case AccessType.Read:
                        result.Add(AccessRight.OpenFolder);
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns false when the message does not exist; otherwise ownership or folder rights
        /// decide.
        /// </summary>
        public bool HasRightsToMessage(User user, long messageId, AccessType accessType = AccessType.Read)
        {
            var message = _emailMessageRepository
                .GetByIds(new List<long> { messageId })
                .FirstOrDefault();
            if (message == null)
                return false;
            return HasRights(user, message, accessType);
        }

        private bool HasRights(User user, EmailMessage emailMessage, AccessType accessType = AccessType.Read)
        {
            // The message owner always passes; for anyone else, a non-null folder from CheckRights
            // grants the access.
            if (emailMessage.OwnerId == user.Id) return true;

            var folder = _emailFolderService.CheckRights(emailMessage.FolderId, user, accessType);
            return folder != null;
        }

        private bool HasRightsToFolder(User user, long folderId, AccessType accessType = AccessType.Read)
        {
            // A missing folder denies access before any ownership or rights check.
            var folder = _emailFolderRepository.GetById(folderId);
            if (folder == null)
                return false;
            if (folder.OwnerId == user.Id)
                return true;
            var folders = _emailFolderService.CheckRights(folderId, user, accessType);
            return folders != null;
        }

        /// <summary>
        /// With ignoreUser the attachment is returned with no checks at all; otherwise a null user
        /// throws, and a missing attachment or one without rights both give null.
        /// </summary>
        public EmailMessageAttachment GetMessageAttachment(long id, User user, bool ignoreUser = false)
        {
            if (ignoreUser)
                return _emailMessageRepository.GetEmailMessageAttachment(id);
            if (user == null)
                throw new ApiException(ApiStatusCode.LowPermission);
            var attachment = _emailMessageRepository.GetEmailMessageAttachment(id);
            if (attachment != null)
                if (attachment.OwnerId == user.Id || HasRightsToMessage(user, attachment.MessageId))
                    return attachment;
            return null;
        }

        public bool Delete(long[] ids, long folderId, User user)
        {
            // Explicit ids take priority over folderId; messages are grouped by their own folder
            // so each group gets its own rights check and trash folder.
            if (ids.FastAny())
            {
                var messages = _emailMessageRepository.GetByIds(ids.ToList()).GroupBy(x => x.FolderId);
                foreach (var msgList in messages)
                {
                    DeleteLocalUids(msgList.Select(x => x.Uid).ToList(), msgList.Key, user);
                }
                // Returns true once the groups are processed, whatever each DeleteLocalUids call
                // returned.
                return true;
            }

            if (folderId != 0)
            {
                // The keys of the external id map are the folder's IMAP uids, so the whole folder
                // is deleted.
                var uids = _emailMessageRepository.GetExternalIds(folderId).Keys.ToList();
                DeleteLocalUids(uids, folderId, user);
                return true;
            }
            // Neither ids nor a folder were given, so nothing is deleted.
            return false;
        }

        /// <summary>
        /// Removes one draft from a Drafts folder both on the IMAP server and locally; the user
        /// needs Delete rights on the folder.
        /// </summary>
        public void DeleteDraftAfterTemplateCreated(long messageId, long folderId, User user)
        {
            ArgumentNullException.ThrowIfNull(user);

            var folder = _emailFolderService.CheckRights(folderId, user, AccessType.Delete);
            if (folder.Type != EmailFolderType.Drafts)
                throw new ApiException(ApiStatusCode.LowPermission, $"Folder {folderId} is not a draft folder");

            var message = _emailMessageRepository
                .GetByIds(new List<long> { messageId })
                .SingleOrDefault();
            if (message == null || message.FolderId != folderId)
                throw new ApiException(ApiStatusCode.NotFound, $"Draft {messageId} was not found in folder {folderId}");

            // The IMAP session and local deletion run as the folder owner, who is loaded when the
            // user is not the owner.
            var folderOwner = folder.OwnerId == user.Id ? user : _userService.Get(folder.OwnerId);
            if (folderOwner == null)
                throw new ApiException(ApiStatusCode.NotFound, $"Owner {folder.OwnerId} of draft {messageId} was not found");

            if (message.Uid > 0)
            {
                _emailFolderService.Run(imapFolder =>
                {
                    imapFolder.Open(FolderAccess.ReadWrite);
                    var uids = new List<UniqueId> { new UniqueId((uint)message.Uid) };
                    imapFolder.AddFlags(uids, MessageFlags.Deleted, silent: true);
                    // Expunging with the uid list limits the expunge to this draft rather than
                    // every message flagged Deleted.
                    imapFolder.Expunge(uids);
                }, folderOwner, folderId);
            }

            // The local record is deleted and evicted from the message cache even when it had no
            // IMAP uid.
            DeleteMessages(new List<EmailMessage> { message }, folderOwner);
            _emailMessageService.RemoveFromCache(messageId);
        }

        public bool DeleteUids(List<long> uids, long folderId, User user)
        {
              ArgumentNullException.ThrowIfNull(user);

            return DeleteLocalUids(uids, folderId, user);
        }

        /// <summary>
        /// Core deletion for one folder: needs Delete rights, acts as the folder owner, and needs a
        /// trash folder on the folder's account.
        /// </summary>
        private bool DeleteLocalUids(List<long> uids, long folderId, User contextUser, bool remove = false)
        {
            var folder = _emailFolderService.CheckRights(folderId, contextUser, AccessType.Delete);
            var folderOwner = contextUser;
            if (folder.OwnerId != contextUser.Id)
                folderOwner = _userService.Get(folder.OwnerId);
            var deletedFolder = _emailFolderService.GetSpecialFolder(folder.UserEmailId, EmailFolderType.Deleted);
            if (deletedFolder == null)
                throw new ApiException(ApiStatusCode.NotFound, $"Not found trash folder");

            var messages = new List<EmailMessage>(0);
            var deleteByFolder = false;
            // An empty uid list means delete the whole folder, so its uids are loaded and the
            // folder-wide cleanup runs at the end.
            if (!uids.FastAny())
            {
                deleteByFolder = true;
                uids = _emailMessageRepository.GetExternalIds(folderId).Keys.ToList();
            }

            // If the folder holds no messages, only the folder-wide cleanup can report success.
            if (!uids.FastAny())
            {
                if (deleteByFolder && DeleteByFolder(folderId, folderOwner))
                    return true;
                return false;
            }

            messages = _emailMessageRepository.GetByExternalId(folderId, uids);
            var messageIds = messages.Select(x => x.Id).ToList();

            //get extra messages
            var childMessages = _emailMessageRepository.GetChildren(messageIds, folderOwner.Id);

            // Only positive uids go to the IMAP server; local-only messages are still deleted or
            // moved through the messages list.
            var emailMessageIds = uids.Where(x => x > 0).Select(u => new UniqueId((uint)u)).ToList();
            bool allDeleted;
            var isSpamFolder = _emailFolderService.IsSpamFolder(folder);
            // Messages already in trash or spam, or with remove set, are deleted for good instead
            // of being moved to trash.
            if (deletedFolder.Id == folderId || isSpamFolder || remove)
            {
                // Child messages are added only on the permanent path; the move path moves just
                // the directly selected messages.
                if (childMessages.FastAny())
                {
                    messages.AddRange(childMessages);
                }

                // Thread members are searched only within this folder and then merged,
                // deduplicated by id and by uid, so no message is handled twice.
                var threadIds = messages.Where(m => m.ThreadId != null).Select(m => m.ThreadId).ToList();
                //get threads
                if (threadIds.FastAny())
                {
                    //get extra threads
                    var threadMessages = _emailMessageRepository.GetThreads(new List<long> { folderId }, threadIds);
                    //get external ids
                    var uidThreadList = threadMessages.Select(m => m.Uid).Where(x => x > 0).Select(u => new UniqueId((uint)u)).ToList();
                    messages.AddRange(threadMessages);
                    messages = messages.DistinctBy(m => m.Id).ToList();
                    emailMessageIds.AddRange(uidThreadList);
                    emailMessageIds = emailMessageIds.DistinctBy(u => u.Id).ToList();
                }

                _emailFolderService.Run(imapFolder =>
                {
                    imapFolder.Open(FolderAccess.ReadWrite); //delete
                    imapFolder.AddFlags(emailMessageIds, MessageFlags.Deleted, true);
                    // Expunge without a uid list removes every message flagged Deleted in the
                    // folder, not only those flagged here.
                    imapFolder.Expunge(); //delete
                }, folderOwner, folderId);
                // Local records are deleted after the IMAP expunge has run.
                DeleteMessages(messages, folderOwner);
                allDeleted = true;
            }
            else
            {
                // Moving to trash returns MoveMessages' result, and the unread and total counters
                // of both folders are recalculated afterwards.
                allDeleted = MoveMessages(folder.Id, deletedFolder.Id, folderOwner, messages);
                SafeRecalcCounters(new[] { folder.Id, deletedFolder.Id });
            }
            // For a folder-wide delete, a successful DeleteByFolder makes the result true even if
            // the move reported failure.
            if (deleteByFolder && DeleteByFolder(folderId, folderOwner))
                allDeleted = true;
            return allDeleted;
        }
    }
}
