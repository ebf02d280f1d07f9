/*
 * Moves a user's email messages into a per-mailbox "Snoozed" folder until a chosen time, lists
 * them, and moves one back to where it came from. Snooze looks up each message's folder, finds or
 * creates the Snoozed folder for that folder's mailbox, moves the messages and stores a snooze
 * record holding the original folder id and wake-up time. Unsnooze reads that record, moves the
 * message back to the recorded folder, marks it read and deletes the record. Snoozed folders are
 * cached per mailbox id in an instance dictionary that all three methods share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Emails;
using Storage.Server.Dal.Emails;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Users;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Impl.Emails;

public sealed class EmailMessageSnoozeService : IEmailMessageSnoozeService
{
    private readonly IEmailService _emailService;

    private readonly IEmailMessageSnoozeRepository _emailMessageSnoozeRepository;

    private readonly IEmailMessageRepository _emailMessageRepository;

    private readonly IEmailFolderService _emailFolderService;

    private readonly IUserService _userService;
    
    private readonly IEmailMessageService _emailMessageService;

    private const int SnoozeMinutesInterval = 30;

    /// <summary>
    /// Maps a mailbox (user email) id to its Snoozed folder; entries live as long as this service
    /// instance and are never evicted or refreshed.
    /// </summary>
    private readonly Dictionary<long, EmailFolder> _cacheSnoozedFolders;

    public EmailMessageSnoozeService(
        IEmailService emailService,
        IEmailMessageSnoozeRepository emailMessageSnoozeRepository, 
        IEmailMessageRepository emailMessageRepository, 
        IEmailFolderService emailFolderService,
        IUserService userService,
        IEmailMessageService emailMessageService)
    {
        _emailService = emailService;
        _emailMessageSnoozeRepository = emailMessageSnoozeRepository;
        _emailMessageRepository = emailMessageRepository;
        _emailFolderService = emailFolderService;
        _userService = userService;
        _emailMessageService = emailMessageService;

        _cacheSnoozedFolders = new Dictionary<long, EmailFolder>();
    }

    /// <summary>
    /// Returns snooze records only for messages that sit in the mailbox's Snoozed folder and that
    /// the request for contextUser can see.
    /// </summary>
    public List<EmailMessageSnooze> GetSnoozesByUser(long userEmailId, User contextUser)
    {
        if (contextUser == null)
            throw new ApiException(ApiStatusCode.ValidateError);
            
        
        // A missing folder is never cached, so a later call queries again and throws again until
        // the folder exists.
        if (!_cacheSnoozedFolders.TryGetValue(userEmailId, out var folder))
        {
            folder = _emailFolderService.GetSpecialFolder(userEmailId, EmailFolderType.Snoozed);
            if (folder == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Snoozed email folder not found for user email {userEmailId}");
            }
            _cacheSnoozedFolders[userEmailId] = folder;
        }
        
        var request = new GetEmailMessageRequest
        {
            User = contextUser,
            FolderIds = new List<long> { folder.Id },
        };

        // Message ids come from the folder contents rather than from the snooze table, so records
        // for messages no longer in the Snoozed folder are left out.
        var messageIds = _emailMessageRepository.GetIds(request);
        var snoozes = _emailMessageSnoozeRepository.GetSnoozes(messageIds);
        return snoozes;
    }

    public void Snooze(EmailMessageSnoozeRequest request, User contextUser)
    {
        var user = contextUser;
        if (request == null || user == null)
        {
            throw new ApiException(ApiStatusCode.ValidateError);
        }
        
        // Validate that snooze dateTime is in the future
        if (request.SnoozeDelaySeconds <= 0)
        {
            throw new ApiException(ApiStatusCode.ValidateError, "Snooze dateTime must be in the future");
        }

        // Only the relative delay comes from the caller; the absolute wake-up time is computed
        // from the server clock in UTC.
        var actualTime = DateTime.UtcNow.AddSeconds(request.SnoozeDelaySeconds);
        
        // Round to nearest 30-minute interval
        var interval = TimeSpan.FromMinutes(SnoozeMinutesInterval).Ticks;
        // Adding half an interval and then flooring to a multiple of 30 minutes rounds to the
        // nearest half hour, with exact midpoints going up: 10:14 becomes 10:29 and floors to
        // 10:00, while 10:16 becomes 10:31 and floors to 10:30.
        var offset = interval / 2; // 15 minutes in ticks
        actualTime = actualTime.AddTicks(offset);
        // DateTime ticks count from midnight and 30 minutes divides a day evenly, so the result
        // always falls on :00 or :30.
        actualTime = actualTime.AddTicks(-(actualTime.Ticks % interval));

        var requestedMessageIds = request.MessageIds;
        var messages = _emailMessageService.GetMessages(requestedMessageIds, user, false);
        // Any id the user cannot load makes the whole request fail before anything is moved.
        if (messages.Count != requestedMessageIds.Count)
        {
            var missing = requestedMessageIds.Except(messages.Select(x => x.Id));
            throw new ApiException(ApiStatusCode.ValidateError, "Messages not found: " + string.Join(",", missing));
        }
        
        // [folderId, messageIds]
        var byFolder = new Dictionary<long, List<long>>();
        // Groups message ids by their current folder, because moves and snooze records are done
        // one source folder at a time.
        foreach (var message in messages)
        {
            var folderId = message.FolderId;
            if (byFolder.TryGetValue(folderId, out var messagesIds))
            {
                messagesIds.Add(message.Id);
            }
            else
            {
                byFolder[folderId] = new List<long> { message.Id };
            }
        }
            
        foreach (var (folderId, messageIds) in byFolder)
        {
            var movedFromFolder = _emailFolderService.GetFolder(folderId, user, AccessType.None);
            if (movedFromFolder == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Email folder not found {folderId} for user {user.Id}");
            }
            // For a folder owned by someone else, later calls run as the folder owner, so the
            // Snoozed folder is created and the move is done in the owner's name.
            if (movedFromFolder.OwnerId != user.Id)
            {
                user = _userService.Get(movedFromFolder.OwnerId);
            }
            
            var userEmailId = movedFromFolder.UserEmailId;

            // Each source folder can belong to a different mailbox, so the Snoozed folder is
            // resolved per mailbox and not once per request.
            if (!_cacheSnoozedFolders.TryGetValue(userEmailId, out var snoozedFolder))
            {
                snoozedFolder =
                    _emailFolderService.GetSpecialFolder(userEmailId, EmailFolderType.Snoozed);

                if (snoozedFolder == null)
                {
                    // Создать отложенную папку
                    snoozedFolder = _emailFolderService.Create($"Snoozed", null, userEmailId, user);
                }

                _cacheSnoozedFolders[userEmailId] = snoozedFolder;
            }

            var messagesIds = messageIds;
            // Messages already in the Snoozed folder are not moved again; only their snooze record
            // is upserted, which lets a second snooze change the wake-up time.
            if (folderId != snoozedFolder.Id)
            {
                var isMoved = _emailService.MoveMessageNew(folderId, snoozedFolder.Id, messagesIds.ToArray(), user);
                if (!isMoved)
                {
                    throw new ApiException(ApiStatusCode.ServerError, "Failed to move messages");
                }
            }
            // The source folder id is stored as the folder to return to, and Unsnooze moves the
            // message back there.
            _emailMessageSnoozeRepository.UpsertSnooze(messagesIds, folderId, actualTime);
        }
    }

    /// <summary>
    /// contextUser may be null when no caller user is present; the message owner is then used, and
    /// a snooze whose message is gone is deleted without error.
    /// </summary>
    public void Unsnooze(long messageId, User contextUser)
    {
        var snooze = _emailMessageSnoozeRepository.GetSnooze(messageId);
        if (snooze == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"Email message {messageId} not found in snoozed folder");
        }

        var user = contextUser;
        EmailMessage message;
        if (user == null)
        {
            message = _emailMessageRepository.GetByIds(new List<long> { messageId }).FirstOrDefault();
            if (message == null)
            {
                // A snooze record whose message no longer exists is stale, so it is removed and
                // nothing is moved.
                _emailMessageSnoozeRepository.DeleteSnooze(messageId);
                return;
            }
            user = _userService.Get(message.OwnerId);
        }
        else
        {
            // With a caller present the message is loaded in that caller's name, and a null result
            // falls through to the NotFound below.
            message = _emailMessageService.GetMessage(messageId, contextUser);
        }

        if (message == null)
            throw new ApiException(ApiStatusCode.NotFound, $"Email message not found {messageId}");

        var snoozedFolder = _emailFolderService.GetFolder(message.FolderId, user, AccessType.None);
        if (snoozedFolder == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"Email folder not found {message.FolderId} for user {user?.Id}");
        }
            
        // Unsnooze refuses messages that have left the Snoozed folder, for example ones moved by
        // hand, and answers with Conflict.
        if (snoozedFolder.Type != EmailFolderType.Snoozed)
        {
            throw new ApiException(ApiStatusCode.Conflict, $"Message {messageId} is not in snoozed folder");
        }

        var originalFolder = _emailFolderService.GetFolder(snooze.OriginalFolderId, user, AccessType.None);
        if (originalFolder == null)
            throw new ApiException(ApiStatusCode.NotFound, $"Email folder not found {snooze.OriginalFolderId} for user {user?.Id}");

        var move = new[] { messageId };
        var isMoved = _emailService.MoveMessageNew(snoozedFolder.Id, originalFolder.Id, move, user);
        if (!isMoved)
        {
            throw new ApiException(ApiStatusCode.ServerError, "Failed to move messages");
        }

        // Called after a successful move, so the message is marked read in its original folder.
        _emailMessageService.MarkAsRead(move, originalFolder.Id, user, false);
        
        // The snooze record is deleted last, so if any earlier step throws the record stays and
        // Unsnooze can be retried.
        _emailMessageSnoozeRepository.DeleteSnooze(messageId);
    }
}
