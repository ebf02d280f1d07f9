/*
 * ASP.NET Core controller under api/v2/Chat for chat rooms: it creates and updates rooms, pages
 * through members, lists the caller's rooms, serves and uploads room avatars, and manages invites,
 * removals, roles, profiles, states and invite links. Each action takes the caller from
 * CurrentUser and checks ownership or admin or member rights through the room and member
 * repositories. It then hands the work to the chat manager, the member manager or the avatar,
 * file-storage and RabbitMQ services. The only state kept across actions is the room-type list
 * built once in the constructor. The request and response types declared after the controller are
 * the bodies those actions read and return.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.V2.Users;
using Storage.Server.Controllers.Controllers.V2;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Messages;
using Storage.Server.Services.Chats;
using Storage.Server.Services.Chats.Entities;
using Storage.Server.Services.FileStorages;
using Storage.Server.Services.Impl;

namespace Storage.Server.Controllers.Controllers.DoesNotUsed
{
    /// <summary>
    /// The Obsolete attribute has its error flag set to true, so any compiled reference to this
    /// type is a compile error rather than a warning; routing still reaches it by reflection.
    /// </summary>
    [Authorize]
    [Obsolete("Delete", true)]
    [Route("api/v2/[controller]")]
    public class ChatController : BaseControllerV2Disabled
    {
        private readonly IChatManager _chatManager;
        private readonly IAvatarManager _avatarManager;
        private readonly IPersistFileStorageService _persistFileStorageService;
        private readonly IRabbitMqService _rabbitMqService;
        private readonly ICustomerRepository _customerRepository;
        private readonly IChatMemberRepository _chatMemberRepository;
        private readonly IChatRoomRepository _chatRoomRepository;
        private readonly IChatMemberManager _chatMemberManager;
        private readonly IConfirmRequestsRepository _confirmRequestsRepository;
        private readonly IMessageSettingsRepository _settingsRepository;
        private readonly IUserRepository _userRepository;
        /// <summary>
        /// Names of ChatRoomInfoTypesEnum members that share no name with a CallChatTypes member,
        /// passed to the chat manager by Rooms.
        /// </summary>
        private readonly List<string> _roomTypeWithoutCall;
        
        public ChatController(IChatManager chatManager,
            IAvatarManager avatarManager,
            IPersistFileStorageService persistFileStorageService,
            IRabbitMqService rabbitMqService,
            ICustomerRepository customerRepository,
            IChatMemberRepository chatMemberRepository,
            IChatRoomRepository chatRoomRepository,
            IChatMemberManager chatMemberManager,
            IConfirmRequestsRepository confirmRequestsRepository,
            IMessageSettingsRepository settingsRepository,
            IUserRepository userRepository)
        {
            _chatManager = chatManager;
            _avatarManager = avatarManager;
            _persistFileStorageService = persistFileStorageService;
            _rabbitMqService = rabbitMqService;
            _customerRepository = customerRepository;
            _chatMemberRepository = chatMemberRepository;
            _chatRoomRepository = chatRoomRepository;
            _chatMemberManager = chatMemberManager;
            _confirmRequestsRepository = confirmRequestsRepository;
            _settingsRepository = settingsRepository;
            _userRepository = userRepository;
            // Names are compared with string.Equals, which is ordinal and case-sensitive, so a
            // room type is left out only when its name matches a call type exactly.
            var callTypeNames = typeof(CallChatTypes).GetEnumNames().ToList();
            _roomTypeWithoutCall = typeof(ChatRoomInfoTypesEnum)
                .GetEnumNames().Where(x => !callTypeNames.Any(y => string.Equals(x, y))).ToList();
        }

        [HttpPost]
        [Route("Create")]
        public IActionResult Create([FromBody] ChatRoomRequest request)
        {
            if (request == null)
            {
                throw new InvalidOperationException("Empty data request");
            }

            // The creator's Jid always comes from the signed-in user, never from the body.
            request.Jid = CurrentUser.Jid;
            var members = request.Members;
            if (string.IsNullOrWhiteSpace(request.GroupUid))
            {
                throw new InvalidOperationException("GroupUid can not be empty");                
            }

            // ChatRoomInfoTypes.Get returns a nullable enum; an unknown type string gives no value
            // and is rejected below, and a known one is written back as the enum name.
            var type = ChatRoomInfoTypes.Get(request.Type);
            if (!type.HasValue)
            {
                throw new InvalidOperationException("Type is undefined");
            }

            request.Type = type.ToString();
            
            var response = new ChatRoomInviteResponse
            {
                GroupUid = request.GroupUid,
                Type = request.Type,
                State = ChatRoomInviteStateEnum.New
            };
            
            // Person and Notifications rooms are one-to-one: they must hold exactly the caller and
            // one other user, and an existing room between the same two users is returned instead
            // of creating a new one.
            if (type is ChatRoomInfoTypesEnum.Person or ChatRoomInfoTypesEnum.Notifications)
            {
                if (members == null)
                {
                    throw new InvalidOperationException("Cannot create group with empty members");
                }

                // members is the same list object as request.Members here, so the caller's Jid is
                // added to request.Members too; the room lookup below depends on that.
                members.Add(CurrentUser.Jid);
                // Both flags are cleared before GetChatSetting runs, so one-to-one rooms are saved
                // with ChatSettings.None.
                request.IsAllowInviteAllMembers = false;
                request.IsEnableLink = false;
                
                var membersCount = _userRepository.GetByJids(members).Count();
                
                members = members.Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
                if (members.Count != 2 || membersCount != 2)
                {
                    throw new InvalidOperationException("Group with type  must contain 2 members");
                }

                // Finds rooms of this type that belong to the two users, loads their member rows,
                // keeps only rows for these two Jids and groups them by room. The first room that
                // has two such rows is the existing chat.
                var memberRooms = _chatRoomRepository.GetByUserJid(request.Members, type.Value);
                var rooms = _chatMemberRepository.Get(memberRooms.Select(x => x.GroupUid)).Data;
                var commonRoom = rooms?.Where(x => request.Members.Any(t => t == x.Jid)).GroupBy(x => x.GroupUid)
                    .FirstOrDefault(x => x.Count() == 2);

                if (commonRoom != null)
                {
                    // No room is saved and no invite is sent; the client is pointed at the
                    // existing GroupUid with state Exists.
                    response.GroupUid = commonRoom.Key;
                    response.State = ChatRoomInviteStateEnum.Exists;
                    
                    return Ok(response);
                }
            }
            
            var roomEntity = new ChatRoomInfo
            {
                GroupUid = request.GroupUid,
                Type = type.Value,
                Description = request.Description,
                Photo = request.Photo,
                IsEnabled = true,
                OwnerId = CurrentUser.Id,
                Title = request.Title,
                Created = DateTime.UtcNow,
                ChatSetting = GetChatSetting(request)
            };

            // The room is saved before members are invited, so the invite call works against a
            // room that already exists.
            _chatRoomRepository.Save(roomEntity);

            // Group rooms may arrive with no member list; the creator is added when absent, so
            // every new room has at least its creator as a member.
            members ??= new List<string>();
            if (!members.Contains(request.Jid))
            {
                members.Add(request.Jid);
            }

            _chatMemberManager.Invite(new ChatMemberInvite
            {
                UserId = roomEntity.OwnerId,
                MemberUsers = _chatMemberManager.GetUsersWithCheck(members),
                GroupUid = request.GroupUid,
                // new room
                IsCheckSettings = false,
                State = ChatMemberStates.Active,
                // push params
                CurrentUser = CurrentUser,
                PushMessageSettingName = PushMessageSettings.Invite
            });

            // The response carries the GroupUid the client supplied and state New.
            return Ok(response);
        }

        /// <summary>
        /// Turns the two request booleans into a flags value. For example, IsAllowInviteAllMembers
        /// true and IsEnableLink false gives AllowInviteAllMembers | None, which is
        /// AllowInviteAllMembers.
        /// </summary>
        private static ChatSettings GetChatSetting(IRoomSettings request)
        {
            return (request.IsAllowInviteAllMembers ? ChatSettings.AllowInviteAllMembers : ChatSettings.None)
                   | (request.IsEnableLink ? ChatSettings.EnableLink : ChatSettings.None);
        }

        [HttpPost]
        [Route("UpdateRoom")]
        public void UpdateRoom([FromBody] UpdateRoomRequest request)
        {
            // A missing body or a blank GroupUid throws; a body with neither Title nor Description
            // returns without saving anything.
            if (string.IsNullOrWhiteSpace(request?.GroupUid))
            {
                throw new InvalidOperationException("UpdateRoom_GroupUid");
            }
            if (string.IsNullOrEmpty(request?.Title) && string.IsNullOrEmpty(request.Description))
            {
                return;
            }
            
            var room = _chatRoomRepository.Get(request.GroupUid);
            var userId = CurrentUser.Id;

            if (room == null)
            {
                throw new EntityNotFoundException("UpdateRoom_Room");
            }
            // Only the room owner or a room admin may edit it.
            if (room.OwnerId != userId && !_chatMemberRepository.IsAdmin(request.GroupUid, userId))
            {
                throw new AccessDeniedException("Forbidden");
            }

            // A new entity is built from the stored room, with blank Title or Description falling
            // back to the stored values. ChatSetting is always rebuilt from the request flags, so
            // a flag left false in the body clears that setting. Members is an empty list here.
            var roomEntity = new ChatRoomInfo
            {
                Title = string.IsNullOrEmpty(request.Title)? room.Title : request.Title,
                GroupUid = room.GroupUid,
                Id = room.Id,
                Members = new List<ChatMember>(),
                Type = room.Type,
                OwnerId = room.OwnerId,
                Description = string.IsNullOrEmpty(request.Description) ? room.Description : request.Description,
                ChatSetting = GetChatSetting(request),
                Created = room.Created,
                InviteLink = room.InviteLink,
                IsCanInvite = room.IsCanInvite,
                IsEnableLink = room.IsEnableLink,
                IsEnabled = room.IsEnabled,
                Json = room.Json,
                LastActivityDate = room.LastActivityDate,
                OwnerJid = room.OwnerJid,
                Password = room.Password,
                Photo = room.Photo,
                PinnedMessage = room.PinnedMessage
            };
            _chatRoomRepository.Save(roomEntity);

            // A push goes out only when the title actually changed. room is the entity read before
            // the save, so an empty stored title goes through SendChatPush with NameAdd, and
            // otherwise SendGroupNameChangedPush receives room.Title.
            if (!string.Equals(room.Title, roomEntity.Title))
            { 
                var pushRequest = new SendChatPushRequest
                {
                    Setting =  string.IsNullOrEmpty(room.Title) ? PushMessageSettings.NameAdd : PushMessageSettings.NameChange,
                    Room = room,
                    Sender = CurrentUser,
                    Users = new List<User> {CurrentUser}
                };
                
                if (!string.IsNullOrEmpty(room.Title))
                    _chatMemberManager.SendGroupNameChangedPush(CurrentUser.Id, room.GroupUid, room.Title);
                else
                    _chatMemberManager.SendChatPush(pushRequest);
            }
        }

        /// <summary>
        /// Returns one page of members plus room details, for the owner or a member only.
        /// </summary>
        [HttpGet]
        [Route("Members")]
        public IActionResult Members(string room, int offset = 0, int count = 100)
        {
            if (string.IsNullOrEmpty(room))
            {
                throw new InvalidOperationException("Room can not be empty");
            }

            var userId = CurrentUser.Id;

            var roomEntity = _chatRoomRepository.Get(room);
            if (roomEntity == null)
            {
                throw new InvalidOperationException("Room not found");
            }
            if (roomEntity.OwnerId != userId && !_chatMemberRepository.IsMember(room, userId))
            {
                throw new AccessDeniedException("Forbidden");
            }
           
            // The page size cap comes from the ChatRoomMemberMaxCount setting and defaults to
            // "100". int.Parse throws if the stored value is not an integer. For example,
            // count=500 with a setting of "200" asks the repository for 200 rows. Offset and
            // smaller counts are passed through as given.
            var countSetting = _settingsRepository.Get("ChatRoomMemberMaxCount")?.FirstOrDefault()?.Value ?? "100";
            var maxChatRoom = int.Parse(countSetting);
            
            if (count > maxChatRoom)
            {
                count = maxChatRoom;
            }
            
            var members = _chatMemberRepository.Get(room, new QueryPaging
            {
                Offset = offset,
                PageSize = count,
            });

            var response = new ChatRoomMemberResponse
            {
                Items = members.Data,
                TotalCount = (int)members.TotalCount,
                Offset = offset,
                Type = roomEntity.Type,
                Title = roomEntity.Title,
                Description = roomEntity.Description,
                PinnedMessage = roomEntity.PinnedMessage,
                IsEnabled = roomEntity.IsEnabled,
                OwnerId = roomEntity.OwnerId,
                OwnerJid = roomEntity.OwnerJid,
                Password = roomEntity.Password,
            };

            return Ok(response);
        }

        [HttpGet]
        [Route("Rooms")]
        public IActionResult Rooms()
        {
            // Call-type rooms are excluded through the list built in the constructor.
            var rooms = _chatManager.Get(CurrentUser.Id, _roomTypeWithoutCall);

            return Ok(rooms);
        }

        [HttpGet]
        [Route("UserInfo")]
        public IActionResult UserInfo()
        {
            var notApproves = _confirmRequestsRepository.GetByUserId(CurrentUser.Id);
            var customer = _customerRepository.GetById(CurrentUser.CustomerId);
            // Combines the signed-in user, their pending confirm requests and their customer
            // record into the short user view.
            var user = UserExtensions.MapShort(CurrentUser, notApproves, customer);
            
            return Ok(user);
        }
        
        [HttpGet]
        [Authorize]
        [Route("GetAvatar")]
        public IActionResult GetAvatar(long id, int numPhoto, int type)
        {
            // The int type is cast to AvatarType unchecked, and any int value casts. A result
            // missing either the stream or the avatar metadata yields 404.
            var data = _avatarManager.GetAvatar(id, (AvatarType)type, numPhoto);
            if (data?.Stream == null || data?.Avatar == null)
            {
                return NotFound();
            }
            return File(data.Stream, data.Avatar.MimeType, data.Avatar.FileName);
        }

        [HttpPost]
        [Route("UploadAvatar")]
        public IActionResult UploadAvatar(string room, IFormFileCollection files)
        {
            if (string.IsNullOrWhiteSpace(room))
            {
                throw new InvalidOperationException("room can not be empty");
            }
            // Exactly one file is required. The loop below returns on its first pass, so it
            // handles that single file.
            if (files.Count != 1)
            {
                return BadRequest("No image file");
            }
            var chatRoom = _chatRoomRepository.Get(room);
            if (chatRoom == null)
            {
                throw new InvalidOperationException("room not found");
            }
            // As with UpdateRoom, only the owner or a room admin may change the avatar.
            if (chatRoom.OwnerId != CurrentUser.Id && !_chatMemberRepository.IsAdmin(room, CurrentUser.Id))
            {
                throw new AccessDeniedException("Forbidden");
            }
            foreach (var file in files)
            {
                var avatars = new List<PersistAvatarEntity>();
                // The avatar is keyed by the room's numeric Id with type Room; the storage key is
                // taken from its ExtId.
                var avatar = new PersistAvatarEntity
                {
                    Id = chatRoom.Id,
                    Type = AvatarType.Room
                };
                avatars.Add(avatar);
                var message = new PersistAvatarImageMessage
                {
                    Entities = avatars,
                    FileName = WebUtility.HtmlDecode(file.FileName),
                    MimeType = file.ContentType,
                    CurrentUserId = CurrentUser.Id,
                    ContentLength = file.Length
                };
                var ms = new MemoryStream();
                // CopyTo leaves the stream at its end, so Position is reset before decoding and
                // again before saving.
                file.CopyTo(ms);
                try
                {
                    ms.Position = 0;
                    // Building a System.Drawing Bitmap checks that the bytes decode as an image;
                    // the bitmap itself is discarded, and a decode failure returns 400.
                    var image = new Bitmap(ms);
                    image.Dispose();
                }
                catch (Exception)
                {
                    return BadRequest("Unknown image format");
                }
                ms.Position = 0;
                // The file is stored first so that the published message carries its
                // FileStorageId; the avatar processing is then handed to RabbitMQ, and the
                // response returns the room Id.
                message.FileStorageId = _persistFileStorageService.Save(new PersistStorageRequest { ExternalId = avatar.ExtId, Stream = ms });
                _rabbitMqService.Publish(message);
                return Ok(new IdResponse<long>(avatar.Id));
            }

            return Ok(-1);
        }

        [HttpPost]
        [Route("Invite")]
        public void Invite([FromBody] ChatRoomInviteRequest request)
        {
            if (request == null)
            {
                throw new InvalidOperationException("request not set");
            }

            // Unlike Create, IsCheckSettings is true here, so invites to an existing room go
            // through the member manager's settings checks.
            _chatMemberManager.Invite(new ChatMemberInvite
            {
                GroupUid = request.GroupUid,
                MemberUsers = _chatMemberManager.GetUsersWithCheck(request.MembersJid),
                UserId = CurrentUser.Id,
                IsCheckSettings = true,
                State = ChatMemberStates.Active,
                // push params
                CurrentUser = CurrentUser,
                PushMessageSettingName = PushMessageSettings.Invite,
            });
        }

        [HttpPost]
        [Route("DeleteMembers")]
        public void DeleteMembers([FromBody] DeleteChatMembersRequest request)
        {
            if (request == null)
            {
                throw new InvalidOperationException("request not set");
            }

            // Removal rules are left to the member manager; LeaveRoom below uses the same call
            // with only the caller's Jid.
            _chatMemberManager.Delete(new DeleteChatMembers
                {GroupUid = request.GroupUid, MembersJid = request.MembersJid, CurrentUser = CurrentUser});
        }

        [HttpPost]
        [Route("LeaveRoom")]
        public void LeaveRoom([FromBody] LeaveRoomRequest request)
        {
            if (request == null)
            {
                throw new InvalidOperationException("request not set");
            }

            _chatMemberManager.Delete(new DeleteChatMembers
                {GroupUid = request.GroupUid, MembersJid = new List<string> {CurrentUser.Jid}, CurrentUser = CurrentUser});
        }

        [HttpPost]
        [Route("UpdateRole")]
        public IActionResult UpdateRole([FromBody] ChatMemberRole[] request)
        {
            // A missing body returns 400 instead of throwing like the other actions.
            if (request == null)
            {
                return BadRequest();
            }

            // Only an admin of each room named may change its members' roles.
            if (request.Any(x => !string.IsNullOrEmpty(x?.GroupUid) && !_chatMemberRepository.IsAdmin(x.GroupUid, CurrentUser.Id)))
            {
                throw new AccessDeniedException("Forbidden");
            }

            // Null entries and entries with a null or empty GroupUid skip the admin check above
            // and are still passed on.
            _chatMemberManager.UpdateRole(request.ToList());

            return Ok();
        }

        [HttpPost]
        [Route("UpdateProfile")]
        public void UpdateProfile([FromBody] ChatMemberUpdateProfile request)
        {
            if (request != null)
            {
                // UserJid is overwritten with the caller's Jid, so only the caller's own profile
                // is targeted; a null body is passed through as null.
                request.UserJid = CurrentUser.Jid;
            }

            _chatMemberManager.UpdateProfile(request);
        }

        [HttpPost]
        [Route("UpdateState")]
        public void UpdateState([FromBody] ChatMemberUpdateStateRequest request)
        {
            // The request goes unchecked to the member manager together with the caller.
            _chatMemberManager.UpdateState(request, CurrentUser);
        }

        [HttpGet]
        [Route("Link")]
        public IActionResult GetByLink(string link)
        {
            // The link is passed as is, with the caller's Id, for the chat manager to resolve.
            var room = _chatManager.GetByLink(link, CurrentUser.Id);

            return Ok(room);
        }

        [HttpGet]
        [Route("GenerateLink")]
        public IActionResult GenerateLink(string room)
        {
            // Only a room admin passes this check; the owner is not checked separately here.
            if (string.IsNullOrEmpty(room) || !_chatMemberRepository.IsAdmin(room, CurrentUser.Id))
            {
                throw new AccessDeniedException("Forbidden");
            }
            var roomModel = _chatRoomRepository.Get(room);
            // A missing room gives null, which is not true, so it is refused the same way as a
            // room whose EnableLink flag is off.
            if (roomModel?.ChatSetting.HasFlag(ChatSettings.EnableLink) != true)
            {
                throw new AccessDeniedException("Forbidden");
            }

            // A new link is generated on each call, and the full member list is attached to the
            // returned room.
            roomModel.InviteLink = _chatRoomRepository.GenerateLink(room);
            roomModel.Members = _chatMemberRepository.Get(room).Data.ToList();

            return Ok(roomModel);
        }

        [HttpGet]
        [Route("RegisterLink")]
        public void RegisterLink(string link)
        {
            if (string.IsNullOrEmpty(link))
            {
                // An empty link throws a plain Exception, not the InvalidOperationException used
                // elsewhere.
                throw new Exception("Empty Link");
            }

            _chatManager.Registry(link, CurrentUser);
        }
    }

    /// <summary>
    /// Result of Create: State is New for a freshly created room, or Exists when a one-to-one room
    /// between the same two users was found, in which case GroupUid is that room's.
    /// </summary>
    public sealed class ChatRoomInviteResponse
    {
        public string GroupUid { get; set; }
        public string Type { get; set; }
        public ChatRoomInviteStateEnum State { get; set; }
    }

    /// <summary>
    /// One page of members from the Members action together with the room's own fields; TotalCount
    /// counts all members, not the page.
    /// </summary>
    public sealed class ChatRoomMemberResponse
    {
        public IEnumerable<ChatMember> Items { get; set; }
        public int TotalCount { get; set; }
        public int Offset { get; set; }
        public ChatRoomInfoTypesEnum Type { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string PinnedMessage { get; set; }
        public long OwnerId { get; set; }
        public string OwnerJid { get; set; }
        public string Password { get; set; }
        public bool IsEnabled { get; set; }
    }

    /// <summary>
    /// Body of Create. Jid is replaced by the caller's Jid, Type is a name parsed by
    /// ChatRoomInfoTypes.Get, and the two flags become ChatSetting.
    /// </summary>
    public sealed class ChatRoomRequest : IRoomSettings
    {
        public string Jid { get; set; }
        public string GroupUid { get; set; }
        public string Type { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Photo { get; set; }
        public string InviteLink { get; set; }
        public string PinnedMessage { get; set; }
        public List<string> Members { get; set; }
        public string Password { get; set; }
        public bool IsAllowInviteAllMembers { get; set; }
        public bool IsEnableLink { get; set; }
    }

    /// <summary>
    /// Body of Invite: the Jids to add to the room GroupUid.
    /// </summary>
    public sealed class ChatRoomInviteRequest
    {
        public List<string> MembersJid { get; set; }
        public string GroupUid { get; set; }
    }

    /// <summary>
    /// Body of DeleteMembers: the Jids to remove from the room GroupUid.
    /// </summary>
    public sealed class DeleteChatMembersRequest
    {
        public List<string> MembersJid { get; set; }
        public string GroupUid { get; set; }
    }

    /// <summary>
    /// Body of LeaveRoom; the member removed is always the caller.
    /// </summary>
    public sealed class LeaveRoomRequest
    {
        public string GroupUid { get; set; }
    }

    /// <summary>
    /// A room's GroupUid and a list of member Jids.
    /// </summary>
    public sealed class ChatRoomSetAdminRequest
    {
        public string GroupUid { get; set; }
        public List<string> MembersJid { get; set; }
    }

    /// <summary>
    /// Body of UpdateRoom. Blank Title or Description keep the stored values, while both flags
    /// always replace the room's ChatSetting.
    /// </summary>
    public sealed class UpdateRoomRequest : IRoomSettings
    {
        public string GroupUid { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public bool IsAllowInviteAllMembers { get; set; }
        public bool IsEnableLink { get; set; }
    }
}
