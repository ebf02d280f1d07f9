/*
 * Manages chat room membership. It checks that JIDs belong to known users, adds invitees with
 * permission and block checks, and removes members, deleting rooms that end up empty or down to
 * one member. It also updates admin roles, per-member messaging flags and invitation states, and
 * emits notifications. Data lives behind the room, member, relation and user repositories, and
 * every notification leaves through _rabbitMqService: system group messages go via Send, while
 * push and add-member messages go via Publish. Invite and UpdateState both end in SendChatPush,
 * which first lets SendPushPrepareAndCheck fill in the missing room, users, members and title,
 * then dispatches on the push setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Storage.Server.Common;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Chats;
using Storage.Server.Services.Chats.Entities;
using Storage.Server.Services.Messages;
using Storage.Server.Dal.Auth;

namespace Storage.Server.Services.Impl.Managers;

/// <summary>
/// Holds no state beyond the injected collaborators, so concurrent calls, including the parallel
/// loop in UpdateRole, share only the repositories and the message service.
/// </summary>
public class ChatMemberManager : IChatMemberManager
{
    private readonly IChatRoomRepository _chatRoomRepository;
    private readonly IChatMemberRepository _chatMemberRepository;
    private readonly IRabbitMqService _rabbitMqService;
    /// <summary>
    /// Supplies the inviting user's contact relations; Invite skips any contact whose relation has
    /// a negative State.
    /// </summary>
    private readonly IChatUserRelationsRepository _chatUserRelationsRepository;
    private readonly IUserRepository _userRepository;
    /// <summary>
    /// Key-value lookup for the push sender Jid and push texts, keyed as "PushMessage|SenderJid"
    /// and "PushMessage|&lt;setting name&gt;".
    /// </summary>
    private readonly IMessageSettingsService _messageSettingsService;

    public ChatMemberManager(IChatRoomRepository chatRoomRepository,
        IChatMemberRepository chatMemberRepository,
        IRabbitMqService rabbitMqService,
        IChatUserRelationsRepository chatUserRelationsRepository,
        IUserRepository userRepository,
        IMessageSettingsService messageSettingsService)
    {
        _chatRoomRepository = chatRoomRepository;
        _chatMemberRepository = chatMemberRepository;
        _rabbitMqService = rabbitMqService;
        _chatUserRelationsRepository = chatUserRelationsRepository;
        _userRepository = userRepository;
        _messageSettingsService = messageSettingsService;
    }

    /// <summary>
    /// Получаем пользователей и проверяем, что это юзеры
    /// </summary>
    /// <param name="membersJid"></param>
    /// <returns></returns>
    /// <exception cref="InvalidOperationException"></exception>
    public List<User> GetUsersWithCheck(List<string> membersJid)
    {
        // The comparison with true rejects both a null list, where the null-conditional yields
        // null, and an empty one.
        if (membersJid?.FastAny() != true)
        {
            throw new InvalidOperationException("MembersJid not set");
        }

        // Keyed by Jid so each requested Jid is checked in constant time; ToDictionary throws if
        // the repository returns two users with the same Jid.
        var users = _userRepository.GetByJids(membersJid).ToDictionary(x => x.Jid);

        // One unknown Jid fails the whole call rather than returning a partial list; duplicate
        // Jids in the input pass and yield a single user each.
        if (users == null || membersJid.Any(x => !users.ContainsKey(x)))
        {
            throw new InvalidOperationException("Contact is not a TORTELIO user");
        }

        return users.Values.ToList();
    }

    /// <summary>
    /// Пригласить пользователей
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    /// <exception cref="InvalidOperationException"></exception>
    public ChatRoomInfo Invite(ChatMemberInvite request)
    {
        if (request.MemberUsers?.FastAny() != true)
        {
            throw new InvalidOperationException("MembersJid not set");
        }

        if (string.IsNullOrEmpty(request?.GroupUid))
        {
            throw new InvalidOperationException("GroupUid can not be empty");
        }

        var room = _chatRoomRepository.Get(request.GroupUid);

        if (room == null)
        {
            throw new InvalidOperationException("Room not bee found");
        }

        var userId = request.UserId;

        // Membership is loaded once and reused for both the membership check and the admin check
        // below.
        var roomMembers = _chatMemberRepository.Get(request.GroupUid).Data;

        // The owner may invite even without a member row; anyone else must already be in the room.
        if (!roomMembers.FastAny(x => x.UserId == userId) && room.OwnerId != userId)
        {
            throw new InvalidOperationException("Current user is not member room");
        }
        
        // IsCheckSettings lets internal callers bypass the invite rule. When it is set and the
        // room lacks AllowInviteAllMembers, only the owner or a member with IsAdmin may invite.
        // Example: flag off and caller a plain member, so it throws; caller is the owner, so it
        // passes without the admin lookup.
        if(request.IsCheckSettings)
        {
            var settings = room.ChatSetting;
            if (!settings.HasFlag(ChatSettings.AllowInviteAllMembers) && room.OwnerId != userId)
            {
                var isAdminRequest = roomMembers.FastAny(x => x.UserId == userId && x.IsAdmin);
                if (!isAdminRequest)
                    throw new InvalidOperationException("Invite from non-admins are not allowed");
            }
        }

        var saveList = new List<ChatMember>();

        // Relations are fetched for the inviter, not the invitees; a negative State on a relation
        // to an invitee's contact keeps that invitee out.
        var userRelations = _chatUserRelationsRepository.GetPosState(request.UserId);

        foreach (var user in request.MemberUsers)
        {
            if (!userRelations.FastAny(x => x.ContactId == user.ContactId && x.State < 0))
            {
                var entity = user.MapChatMember(room);

                // A re-added owner is stored as ApprovedByAdmin at once; every other invitee gets
                // the state the caller asked for.
                entity.State = room.OwnerId == user.Id
                    ? (int)ChatMemberStates.ApprovedByAdmin
                    : (int)request.State;

                saveList.Add(entity);
            }
        }

        // Saved as one batch; if every invitee is excluded, an empty list is passed.
        _chatMemberRepository.Save(saveList);

        // Repeats the exclusion predicate used in the loop so the published Jids and the push
        // recipients match exactly the users saved above.
        var addedUsers = request.MemberUsers
            .Where(user => !userRelations.FastAny(x => x.ContactId == user.ContactId && x.State < 0))
            .ToList();

        var users = addedUsers.Select(x => x.Jid).ToList();

        // Only group and channel rooms publish AddUserMemberMessage, carrying the room owner and
        // the added Jids.
        if (room.Type == ChatRoomInfoTypesEnum.Group || room.Type == ChatRoomInfoTypesEnum.Channel)
        {
            _rabbitMqService.Publish(new AddUserMemberMessage
            {
                OwnerId = room.OwnerId,
                MemberJds = users
            });
        }

        // Reloaded after the save so the returned room includes the new rows; the
        // null-conditionals leave Members null if the repository returns no page.
        room.Members = _chatMemberRepository.Get(room.GroupUid)?.Data?.ToList();

        // A push needs IsSendPush and a setting name, and the room must be neither a group nor a
        // channel, so those two types get only the published message above.
        if (request.IsSendPush)
        {
            if (request.PushMessageSettingName != null
                && room.Type != ChatRoomInfoTypesEnum.Group
                && room.Type != ChatRoomInfoTypesEnum.Channel)
            {
                SendChatPush(new SendChatPushRequest
                {
                    Setting = request.PushMessageSettingName.Value,
                    Room = room,
                    Sender = request.CurrentUser,
                    Users = addedUsers
                });
            }
        }

        return room;
    }

    /// <summary>
    /// Проверка роома на группе и пользователей для пуша
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    private bool SendPushPrepareAndCheck(SendChatPushRequest request)
    {

        // Lets callers pass identifiers instead of objects: the room is loaded from GroupUid and
        // the recipients from UserJids only when the objects are absent.
        if (request.Room == null && !string.IsNullOrEmpty(request.GroupUid))
        {
            request.Room = _chatRoomRepository.Get(request.GroupUid);
        }

        if (!request.Users.FastAny() && request.UserJids.FastAny())
        {
            request.Users = _userRepository.GetByJids(request.UserJids).ToList();
        }

        // True means skip sending: room, sender or recipients are missing, or a non-Invite setting
        // targets a group or channel. Example: Delete on a Channel returns true, so nothing is
        // sent; Invite on a Channel continues.
        if (request.Room == null || request.Sender == null || !request.Users.FastAny()
            || (request.Setting != PushMessageSettings.Invite
                && (request.Room.Type == ChatRoomInfoTypesEnum.Group
                    || request.Room.Type == ChatRoomInfoTypesEnum.Channel)))
        {
            return true;
        }

        // Members are loaded only when the room carries none, so a room Invite has just refreshed
        // is not queried again.
        if (!request.Room.Members.FastAny() && !string.IsNullOrEmpty(request.Room.GroupUid))
        {
            request.Room.Members = _chatMemberRepository.Get(request.Room.GroupUid)?.Data?.ToList();
        }

        // Untitled rooms get a title from up to five member names, so members A to F give "A, B,
        // C, D, E". This changes the shared room object, which Invite also returns.
        if (string.IsNullOrEmpty(request.Room.Title) && request.Room.Members.FastAny())
        {
            request.Room.Title = string.Join(", ", request.Room.Members.Take(5).Select(x => x.Name));
        }

        return false;
    }

    /// <summary>
    /// Отправка пуша об изменении названия группы
    /// </summary>
    /// <param name="performedActionUser"></param>
    /// <param name="roomUid"></param>
    /// <param name="oldTitle"></param>
    public void SendGroupNameChangedPush(long performedActionUser, string roomUid, string oldTitle)
    {
        // Goes through Send like the other system group messages; no affected users are listed,
        // and the previous title travels in roomOldTitle.
        _rabbitMqService.Send(new SystemGroupNotificationMessage
        {
            PerformedActionUserId = performedActionUser,
            RoomUid = roomUid,
            roomOldTitle = oldTitle,
            NotificationType = SystemGroupNotificationType.UserChangedGroupName
        });
    }

    /// <summary>
    /// Отправка пушей и системных уведомлений в чат
    /// </summary>
    /// <param name="request"></param>
    public void SendChatPush(SendChatPushRequest request)
    {
        // The preparation call mutates request (room, users, members, title) before the switch
        // reads them.
        if (SendPushPrepareAndCheck(request))
        {
            return;
        }

        // Invite produces one push per recipient; every other handled setting produces a single
        // system group notification for the room, and unlisted settings send nothing.
        switch (request.Setting)
        {
            case PushMessageSettings.Invite:
                {
                    SendInvitePush(request);
                }
                break;

            // UserAdded, Join and MemberApproved all map to UserAddedUserToGroup and list the
            // recipients' ids as affected users.
            case PushMessageSettings.UserAdded:
                {
                    _rabbitMqService.Send(new SystemGroupNotificationMessage
                    {
                        PerformedActionUserId = request.Sender.Id,
                        AffectedUserIds = request.Users.Select(a => a.Id).ToList(),
                        RoomUid = request.Room.GroupUid,
                        NotificationType = SystemGroupNotificationType.UserAddedUserToGroup
                    });
                }
                break;

            case PushMessageSettings.Join:
                {
                    _rabbitMqService.Send(new SystemGroupNotificationMessage
                    {
                        PerformedActionUserId = request.Sender.Id,
                        AffectedUserIds = request.Users.Select(a => a.Id).ToList(),
                        RoomUid = request.Room.GroupUid,
                        NotificationType = SystemGroupNotificationType.UserAddedUserToGroup
                    });
                }
                break;

            case PushMessageSettings.Delete:
                {
                    _rabbitMqService.Send(new SystemGroupNotificationMessage
                    {
                        PerformedActionUserId = request.Sender.Id,
                        AffectedUserIds = request.Users.Select(a => a.Id).ToList(),
                        RoomUid = request.Room.GroupUid,
                        NotificationType = SystemGroupNotificationType.UserDeletedUserFromGroup
                    });
                }
                break;

            case PushMessageSettings.MemberApproved:
                {
                    _rabbitMqService.Send(new SystemGroupNotificationMessage
                    {
                        PerformedActionUserId = request.Sender.Id,
                        AffectedUserIds = request.Users.Select(a => a.Id).ToList(),
                        RoomUid = request.Room.GroupUid,
                        NotificationType = SystemGroupNotificationType.UserAddedUserToGroup
                    });
                }
                break;

            // From here on the messages carry only the sender and the room, not the affected
            // users.
            case PushMessageSettings.UserLeft:
                {
                    _rabbitMqService.Send(new SystemGroupNotificationMessage
                    {
                        PerformedActionUserId = request.Sender.Id,
                        RoomUid = request.Room.GroupUid,
                        NotificationType = SystemGroupNotificationType.MembersExited
                    });
                }
                break;

            case PushMessageSettings.UserUnlock:
                {
                    _rabbitMqService.Send(new SystemGroupNotificationMessage
                    {
                        PerformedActionUserId = request.Sender.Id,
                        RoomUid = request.Room.GroupUid,
                        NotificationType = SystemGroupNotificationType.MembersUnlocked
                    });
                }
                break;

            case PushMessageSettings.NameChange:
                {
                    _rabbitMqService.Send(new SystemGroupNotificationMessage
                    {
                        PerformedActionUserId = request.Sender.Id,
                        RoomUid = request.Room.GroupUid,
                        NotificationType = SystemGroupNotificationType.UserChangedGroupName
                    });
                }
                break;

            // RoomApproved maps to GroupCreated, while RoomCreated below maps to ChannelCreated.
            case PushMessageSettings.RoomApproved:
                {
                    _rabbitMqService.Send(new SystemGroupNotificationMessage
                    {
                        PerformedActionUserId = request.Sender.Id,
                        RoomUid = request.Room.GroupUid,
                        NotificationType = SystemGroupNotificationType.GroupCreated
                    });
                }
                break;

            case PushMessageSettings.RoomCreated:
                {
                    _rabbitMqService.Send(new SystemGroupNotificationMessage
                    {
                        PerformedActionUserId = request.Sender.Id,
                        RoomUid = request.Room.GroupUid,
                        NotificationType = SystemGroupNotificationType.ChannelCreated
                    });
                }
                break;

            default:
                break;
        }
    }

    private void SendInvitePush(SendChatPushRequest request)
    {
        if (request.Sender == null)
        {
            return;
        }

        // The sender Jid comes from settings, with a fixed fallback when the key returns null.
        var senderJid = _messageSettingsService.Get("PushMessage|SenderJid") ?? "1234";

        // The setting name is interpolated through the enum's ToString, so Invite reads
        // "PushMessage|Invite"; an empty or missing value falls back to the built-in template with
        // a single {0} placeholder.
        var pushText = _messageSettingsService.Get($"PushMessage|{request.Setting}");

        if(string.IsNullOrEmpty(pushText))
        {
            pushText = "{0} отправил(-а) запрос на добавление в Ваш список контактов";
        }

        // Each recipient gets its own push with a fresh Guid message id, and the room's GroupUid
        // serves as the chat id.
        foreach (var user in request.Users)
        {
            _rabbitMqService.Publish(new PushNotificationMessage
            {
                SenderJid = senderJid,
                RecipientJid = user.Jid,
                Message = string.Format(pushText, string.IsNullOrEmpty(request.Sender.Name)
                    ? request.Sender?.Contact?.PhoneNumber
                    : request.Sender.Name),
                MessageId = Guid.NewGuid().ToString(),
                ChatId = request.Room.GroupUid,
                NotificationHeader = null
            });
        }
    }

    /// <summary>
    /// Returns the user's Name; the relation list and recipient id do not change the result.
    /// </summary>
    private static string GetUserName(User user, List<ChatUserRelation> userRelations, long recipientId)
    {
        return user.Name;
    }

    /// <summary>
    /// Удалить пользователей
    /// </summary>
    /// <param name="request"></param>
    public void Delete(DeleteChatMembers request)
    {
        // Only a null list is rejected; an empty list deletes nobody, yet the cleanup and
        // notification steps below still run.
        if (request?.MembersJid == null)
        {
            throw new InvalidOperationException("MembersJid not set");
        }

        if (string.IsNullOrEmpty(request?.GroupUid))
        {
            throw new InvalidOperationException("GroupUid can not be empty");
        }

        // CurrentUser must be set: its Id is the actor, and its Jid marks self-removal.
        var userId = request.CurrentUser.Id;
        var usersId = request.MembersJid;

        var room = _chatRoomRepository.Get(request.GroupUid);

        // A missing room makes the call a silent no-op, whereas Invite throws.
        if (room == null)
        {
            return;
        }

        // A snapshot taken before deletion; it later supplies the ids of removed users for the
        // notification.
        room.Members = _chatMemberRepository.Get(request.GroupUid).Data?.ToList();

        // Removing only yourself needs no rights, but removing anyone else requires the owner or
        // an admin. Example: [own Jid] passes for a plain member, while [own Jid, other Jid]
        // throws AccessViolationException.
        if (usersId.Any(x => !string.Equals(x, request.CurrentUser.Jid))
            && room.OwnerId != userId
            && !room.Members.FastAny(x => x.UserId == userId && x.IsAdmin))
        {
            throw new AccessViolationException("No access rights to delete users from chat");
        }

        // Deletion comes before the reload so the counts below reflect the remaining members.
        _chatMemberRepository.DeleteMember(request.GroupUid, usersId);

        var result = _chatMemberRepository.Get(request.GroupUid);

        // A room left with no members is deleted, with the acting user recorded as the deleter.
        if (result?.Data == null || !result.Data.Any())
        {
            _chatRoomRepository.Delete(request.GroupUid, userId);
        }

        // Applies when the room type's name also parses, case-insensitively, as a CallChatTypes
        // value. If such a room keeps exactly one member, it is dissolved: that last member is
        // removed and the room deleted. Example: a two-member room of such a type loses one
        // member, TotalCount becomes 1, and both are gone.
        if (Enum.TryParse<CallChatTypes>(room.Type.ToString(), true, out var type)
            && result?.TotalCount == 1)
        {
            var member = result.Data?.FirstOrDefault();

            if (member != null)
            {
                _chatMemberRepository.DeleteMember(request.GroupUid, member.Jid);
                _chatRoomRepository.Delete(request.GroupUid, userId);
            }
        }

        // Ids come from the pre-deletion snapshot matched by Jid, so requested Jids that were
        // never members contribute nothing.
        var deletedMemberIds = room.Members
            .Where(a => request.MembersJid.Contains(a.Jid))
            .Select(a => a.UserId).ToList();

        // Sent even when the room itself was deleted above.
        SendUserDeletedAnotherUserPush(
            request.CurrentUser,
            deletedMemberIds,
            room);
    }

    // Пуш для участников группы: Имя Фамилия, Имя Фамилия и ещё N.. удалены из группы
    private void SendUserDeletedAnotherUserPush(User subject,
        List<long> deletedMemberIds, ChatRoomInfo roomInfo)
    {
        // A single system notification naming the actor and the removed ids; no per-user push is
        // built here.
        _rabbitMqService.Send(new SystemGroupNotificationMessage
        {
            PerformedActionUserId = subject.Id,
            RoomUid = roomInfo.GroupUid,
            NotificationType = SystemGroupNotificationType.UserDeletedUserFromGroup,
            AffectedUserIds = deletedMemberIds
        });
    }

    /// <summary>
    /// Builds one push naming the actor, up to three removed members and the room title, and
    /// publishes it to the single recipient _object.
    /// </summary>
    private void SendUserDeletedFromGroupPush(User subject, ChatMember _object,
        ChatRoomInfo roomInfo, List<ChatMember> deletedMembers)
    {

        var subjectName = subject.Name;


        const int shortNameLength = 3;

        var deletedNames =
            deletedMembers
            .Select(a => a.Name)
            .ToList();

        // Counts names beyond the first three. Example: five removed members give the first three
        // names joined by ", " and deletedCount 2, so "и ещё 2" is appended directly after the
        // last name.
        var deletedCount = deletedMembers.Count - shortNameLength;

        var deletedNamesString = String.Join(", ", deletedNames.Take(shortNameLength));

        if (deletedCount > 0)
        {
            deletedNamesString += $"и ещё {deletedCount}";
        }

        // The final wording comes from SystemGroupMessageHelper, built from the actor name, the
        // names string and the room title.
        var pushText = SystemGroupMessageHelper
            .DeletedFromGroup(subjectName, deletedNamesString, roomInfo.Title);

        _rabbitMqService.Publish(new PushNotificationMessage
        {
            NotificationHeader = null,
            SenderJid = subject.Jid,
            RecipientJid = _object.Jid,
            Message = pushText,
            MessageId = Guid.NewGuid().ToString(),
            ChatId = roomInfo.GroupUid
        });
    }

    /// <summary>
    /// Notifies the removed member directly, with the actor's Jid as sender and a body that depends
    /// only on the room title.
    /// </summary>
    private void SendYouHaveBeenDeletedPush(User subject, ChatMember _object,
        ChatRoomInfo roomInfo)
    {
        var pushTitle = SystemGroupMessageHelper.PushTitle(roomInfo.Title);

        var pushMessage = SystemGroupMessageHelper
            .UserDeletedFromGroup(roomInfo.Title);

        _rabbitMqService.Publish(new PushNotificationMessage()
        {
            NotificationHeader = null,
            SenderJid = subject.Jid,
            RecipientJid = _object.Jid,
            Message = pushMessage,
            MessageId = Guid.NewGuid().ToString(),
            ChatId = roomInfo.GroupUid
        });
    }

    /// <summary>
    /// Обновить права пользователя
    /// </summary>
    /// <param name="request"></param>
    /// <exception cref="InvalidOperationException"></exception>
    public void UpdateRole(List<ChatMemberRole> request)
    {
        // Every item must carry a GroupUid and a member Jid; all items are validated before any
        // group is touched, so one bad item blocks the whole batch.
        if (request == null || !request.Any())
        {
            throw new InvalidOperationException("request can not be empty");
        }

        if (request == null || request.Any(x => string.IsNullOrEmpty(x.GroupUid)))
        {
            throw new InvalidOperationException("GroupUid can not be empty");
        }

        if (request.Any(x => string.IsNullOrEmpty(x.MembersJid)))
        {
            throw new InvalidOperationException("MembersJid can not be empty");
        }

        // One parallel task per GroupUid, so different rooms may be updated concurrently while a
        // room's items go to the repository together. A failure in one group surfaces as an
        // AggregateException after the loop, and other groups may already be saved.
        Parallel.ForEach(request.GroupBy(x => x.GroupUid), itm =>
        {
            var data = itm.ToList();

            // Items for a room that no longer exists are skipped without error.
            var group = _chatRoomRepository.Get(itm.Key);

            if (group != null)
            {
                // If the request would make the room owner non-admin, the first such item is
                // flipped back to IsAdmin = true before saving, so the owner keeps admin rights.
                // The Jid match is ordinal and case-sensitive.
                var owner = data.FirstOrDefault(x => string.Equals(group.OwnerJid, x.MembersJid) && x.IsAdmin == false);

                if (owner != null)
                {
                    owner.IsAdmin = true;
                }

                _chatMemberRepository.UpdateRole(data);
            }
        });
    }

    /// <summary>
    /// Обновить настройки отправки сообщений
    /// </summary>
    /// <param name="request"></param>
    public void UpdateProfile(ChatMemberUpdateProfile request)
    {
        // A request that sets neither CanSendMessages nor CanSendNotification is rejected as
        // empty.
        if (request == null || (request.CanSendMessages == null && request.CanSendNotification == null))
        {
            throw new InvalidOperationException("request can not be empty");
        }

        if (string.IsNullOrEmpty(request.GroupUid))
        {
            throw new InvalidOperationException("GroupUid can not be empty");
        }

        _chatMemberRepository.UpdateProfile(request);
    }

    /// <summary>
    /// Обновление стейта (Invite, Approve, Reject)
    /// </summary>
    /// <param name="request"></param>
    /// <param name="user"></param>
    /// <exception cref="Exception"></exception>
    /// <exception cref="AccessDeniedException"></exception>
    public void UpdateState(ChatMemberUpdateStateRequest request, User user)
    {
        // Validation failures throw a plain Exception whose message names the offending field.
        if (string.IsNullOrEmpty(request?.GroupUid))
        {
            throw new Exception("GroupUid");
        }

        if (string.IsNullOrEmpty(request.UserJid))
        {
            throw new Exception("UserJid");
        }

        // Rejects integers that are not ChatMemberStates members, so the cast below always yields
        // a named state.
        if (!Enum.IsDefined(typeof(ChatMemberStates), request.State))
        {
            throw new Exception("State");
        }

        var state = (ChatMemberStates)request.State;

        var members = _chatMemberRepository.Get(request.GroupUid).Data;

        if (members.FastAny() != true)
        {
            throw new Exception("Member not found");
        }

        // The caller is matched by user id and the target by Jid, ignoring case. A caller without
        // a member row is refused even if they own the room, because the room itself is not loaded
        // here.
        var current = members.FirstOrDefault(x => x.UserId == user.Id);
        var member = members.FirstOrDefault(x => string.Equals(x.Jid, request.UserJid, StringComparison.InvariantCultureIgnoreCase));

        if (current == null)
        {
            throw new AccessDeniedException("Forbidden");
        }

        if (member == null)
        {
            throw new Exception("Member not found");
        }

        // Bundles the caller's id and admin flag with the target's row for the transition helpers.
        var data = new InternalUpdateState
        {
            CurrentUserId = user.Id,
            CurrentUserIsAdmin = current.IsAdmin,
            UserMember = member
        };

        // The requested state only picks a helper; each helper derives the stored state from the
        // target's current state and does nothing for pairs it does not list.
        switch (state)
        {
            case ChatMemberStates.Invited:
            case ChatMemberStates.RequestToAdd:
                InternalSetInvited(data);
                break;

            case ChatMemberStates.RejectedByAdmin:
            case ChatMemberStates.RejectedByUser:
                InternalSetRejected(data);
                break;

            case ChatMemberStates.ApprovedByAdmin:
            case ChatMemberStates.ApprovedByUser:
                // The MemberApproved push request follows every approval call whatever the helper
                // did; it is given only Jids, so the preparation step loads the room and users and
                // drops it for group and channel rooms.
                InternalSetApprove(data);
                {
                    SendChatPush(new SendChatPushRequest
                    {
                        Setting = PushMessageSettings.MemberApproved,
                        GroupUid = request.GroupUid,
                        Sender = user,
                        UserJids = new List<string>() { request.UserJid }
                    });
                }
                break;
            default:

                break;
        }
    }

    /// <summary>
    /// A user who rejected an invitation may only re-request it themselves, which becomes
    /// RequestToAdd. A refusal by an admin can only be reversed by an admin, which becomes Invited
    /// again. Other current states are left as they are.
    /// </summary>
    private void InternalSetInvited(InternalUpdateState data)
    {
        switch ((ChatMemberStates)data.UserMember.State)
        {
            case ChatMemberStates.RejectedByUser:
                if (data.CurrentUserId != data.UserMember.UserId)
                {
                    throw new AccessDeniedException("Forbidden");
                }
                _chatMemberRepository.UpdateState(data.UserMember, ChatMemberStates.RequestToAdd);
                break;

            case ChatMemberStates.RejectedByAdmin:
                if (!data.CurrentUserIsAdmin)
                {
                    throw new AccessDeniedException("Forbidden");
                }
                _chatMemberRepository.UpdateState(data.UserMember, ChatMemberStates.Invited);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// The caller must be an admin or the target. A pending invitation rejected by the invitee is
    /// recorded as RejectedByUser, while an admin withdrawing it deletes the row. A join request
    /// works the other way round: the requester withdrawing deletes the row, and an admin refusing
    /// stores RejectedByAdmin.
    /// </summary>
    private void InternalSetRejected(InternalUpdateState data)
    {
        switch ((ChatMemberStates)data.UserMember.State)
        {
            case ChatMemberStates.Invited:
                if (!data.CurrentUserIsAdmin && data.CurrentUserId != data.UserMember.UserId)
                {
                    throw new AccessDeniedException("Forbidden");
                }

                if (data.CurrentUserId == data.UserMember.UserId)
                {
                    _chatMemberRepository.UpdateState(data.UserMember, ChatMemberStates.RejectedByUser);
                }
                else
                {
                    _chatMemberRepository.DeleteMember(data.UserMember.GroupUid, data.UserMember.Jid);
                }
                break;

            case ChatMemberStates.RequestToAdd:
                if (!data.CurrentUserIsAdmin && data.CurrentUserId != data.UserMember.UserId)
                {
                    throw new AccessDeniedException("Forbidden");
                }

                if (data.CurrentUserId == data.UserMember.UserId)
                {
                    _chatMemberRepository.DeleteMember(data.UserMember.GroupUid, data.UserMember.Jid);
                }
                else
                {
                    _chatMemberRepository.UpdateState(data.UserMember, ChatMemberStates.RejectedByAdmin);
                }
                break;

            default:

                break;
        }
    }

    /// <summary>
    /// Approval belongs to the side that did not initiate. Invitations (Invited or RejectedByUser)
    /// are accepted only by the target user, giving ApprovedByUser. Join requests (RequestToAdd or
    /// RejectedByAdmin) are accepted only by an admin, giving ApprovedByAdmin. Admin means the
    /// IsAdmin flag on the member row; ownership is not consulted.
    /// </summary>
    private void InternalSetApprove(InternalUpdateState data)
    {
        switch ((ChatMemberStates)data.UserMember.State)
        {
            case ChatMemberStates.Invited:
            case ChatMemberStates.RejectedByUser:
                if (data.CurrentUserId != data.UserMember.UserId)
                {
                    throw new AccessDeniedException("Forbidden");
                }

                _chatMemberRepository.UpdateState(data.UserMember, ChatMemberStates.ApprovedByUser);
                break;
            case ChatMemberStates.RequestToAdd:
            case ChatMemberStates.RejectedByAdmin:
                if (!data.CurrentUserIsAdmin)
                {
                    throw new AccessDeniedException("Forbidden");
                }
                _chatMemberRepository.UpdateState(data.UserMember, ChatMemberStates.ApprovedByAdmin);

                break;

            default:

                break;
        }
    }

    /// <summary>
    /// Per-call carrier built by UpdateState for the transition helpers and never shared between
    /// calls.
    /// </summary>
    private class InternalUpdateState
    {
        public long CurrentUserId { get; set; }

        public bool CurrentUserIsAdmin { get; set; }

        public ChatMember UserMember { get; set; }
    }
}
