/*
 * Processes a request in which an owner user invites a set of contacts. Each contact is passed to
 * the contact search service's invite call, and for each accepted invite the handler may send a
 * chat push and invitation e-mails. Contact names are first replaced by the owner's own names for
 * them, taken from the user-relations repository. An accepted contact with a linked user gets a
 * personal chat room shared with the owner, reused if one exists and created if not, and the push
 * is addressed to that room. Contacts that reach SendEmail are collected in invitedIds for a
 * recommendation switch-off after the loop, and when the message names a group an invite record is
 * stored for every requested contact id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Contracts.Chat;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Contacts;
using Storage.Server.Services.Chats;
using Storage.Server.Services.Chats.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Impl;
using Storage.Server.Services.SearchServices;
using Storage.Server.Services.SearchServices.Enitites;
using Storage.Server.Common;
using Storage.Server.Contracts;
using ChatRoomInfoTypesEnum = Storage.Server.Contracts.Chat.Entities.ChatRoomInfoTypesEnum;

namespace Storage.Server.Processing.Handlers.Old
{
    public sealed class InviteContactsMessageHandler : IMessageHandler<InviteContactsExMessage>
    {
        private readonly ISearchContactsService _contactsService;
        private readonly IEmailBuilder _emailBuilder;
        private readonly IUserRepository _userRepository;
        private readonly IRabbitMqService _mqService;
        private readonly IChatUserRelationsRepository _relationsRepository;
        private readonly IContactRepository _contactRepository;
        private readonly ILocalLogger _logger;
        private readonly IChatUserRecommendationRepository _recommendationRepository;
        private readonly IChatInviteRepository _chatInviteRepository;
        private readonly IChatMemberManager _chatMemberManager;
        private readonly IChatRoomRepository _chatRoomRepository;

        public InviteContactsMessageHandler(ISearchContactsService contactsService, IEmailBuilder emailBuilder, IUserRepository userRepository, IRabbitMqService mqService,
            IChatUserRelationsRepository relationsRepository, IContactRepository contactRepository, ILocalLogger logger, IChatUserRecommendationRepository recommendationRepository,
            IChatInviteRepository chatInviteRepository, IChatMemberManager chatMemberManager, IChatRoomRepository chatRoomRepository)
        {
            _contactsService = contactsService;
            _emailBuilder = emailBuilder;
            _userRepository = userRepository;
            _mqService = mqService;
            _relationsRepository = relationsRepository;
            _contactRepository = contactRepository;
            _logger = logger;
            _recommendationRepository = recommendationRepository;
            _chatInviteRepository = chatInviteRepository;
            _chatMemberManager = chatMemberManager;
            _chatRoomRepository = chatRoomRepository;
        }

        /// <summary>
        /// Returns true only for a contact with no UserId whose Email is null or empty or whose
        /// ExternalId contains '@'. A contact with a UserId is never treated as banned. For
        /// example, an empty Email and no UserId returns true, while the same contact with UserId
        /// set returns false. Lowercasing does not change whether Email is empty.
        /// </summary>
        private bool IsBan(Contact contact)
        {
            if (string.IsNullOrEmpty(contact.Email?.ToLower()) || contact.ExternalId?.Contains("@") == true)
            {
                return !contact.UserId.HasValue;
            }

            return false;
        }

        public void Handle(InviteContactsExMessage message)
        {
            if (message == null)
            {
                return;
            }

            // Without the owner there is no sender for pushes, rooms or e-mails, so the whole
            // message is dropped, SaveInviteToChat included.
            var ownerUser = _userRepository.Get(message.OwnerId);

            if (ownerUser == null)
            {
                return;
            }

            var invitedIds = new List<long>();

            // Only the owner's relation entries for requested contact ids are kept; if the
            // repository returns null, relations stays null and no names are overwritten.
            var relations = _relationsRepository.Get(message.OwnerId)?.Where(x => message.ContactIds.Any(c => c == x.ContactId)).ToList();

            // The owner's own contact is never invited, but SaveInviteToChat still uses the
            // unfiltered message.ContactIds.
            var inviteContactIds = message.ContactIds.Where(x => x != ownerUser.ContactId).ToList();
            var contacts = _contactRepository.Get(inviteContactIds);
            // Keyed by ContactId for lookup in the loop; ToDictionary throws if two returned users
            // share a ContactId, and a null result leaves users null so no contact finds a user.
            var users = _userRepository.GetByContactId(inviteContactIds)?.ToDictionary(x => x.ContactId);

            foreach (var contactData in contacts)
            {
                var relation = relations?.FirstOrDefault(x => x.ContactId == contactData.Id);

                if (relation != null)
                {
                    // Changes only this in-memory contact, so the invite request and the log lines
                    // below use the owner's name for it.
                    contactData.FullName = relation.Name;
                }

                var request = new InviteContactRequest
                {
                    InviteContact = contactData?.MapShortContact(true),
                    OwnerContact = ownerUser.MapShortContact()
                };

                // A null contact or a false result from InviteContact skips push, e-mail and
                // invitedIds for that contact.
                if (contactData != null && _contactsService.InviteContact(request))
                {
                    var inviteUser = users?.ContainsKey(contactData.Id) == true ? users[contactData.Id] : null;
                    // Banned contacts are only logged: they get no push, no e-mail and are not
                    // added to invitedIds.
                    if (IsBan(contactData))
                    {
                        _logger.Debug($"Mos.ru is blocked by testing. Email:<{contactData.Email}> Subject: <{this}> ");
                    }
                    else
                    {
                        if (inviteUser != null)
                        {
                            // The push is addressed to a room both users share, so
                            // GetPersonalGroup may create one first.
                            var groupUid = GetPersonalGroup(inviteUser, ownerUser);

                            _chatMemberManager.SendChatPush(new SendChatPushRequest
                            {
                                Sender = ownerUser,
                                Setting = PushMessageSettings.Mention,
                                Users = new List<User> { inviteUser },
                                GroupUid = groupUid
                            });
                        }

                        // Only Rennovex contacts get e-mails; every other contact skips SendEmail
                        // and so is never added to invitedIds.
                        if (contactData.Type != UserType.Rennovex)
                        {
                            _logger.Info($"Canceled sending email to Name <{contactData.FullName}>, Id <{contactData.Id}> because not a test contact");
                            continue;
                        }

                        // inviteUser may be null here, and SendEmail then uses only the contact's
                        // own e-mail list.
                        SendEmail(inviteUser, contactData, ownerUser, invitedIds);
                    }
                }
            }

            // Called once with the ids collected by SendEmail, which may be an empty list.
            _recommendationRepository.SwitchOff(message.OwnerId, invitedIds);
            SaveInviteToChat(message);
        }

        private void SendEmail(User inviteUser, Contact contactData, User ownerUser, List<long> invitedIds)
        {
            // Seeded with the linked user's e-mail, which is null when there is no user; that null
            // stays in the list and goes through Distinct like any other entry.
            var emails = new List<string>() { inviteUser?.Email };

            if (contactData.Emails != null)
            {
                emails.AddRange(contactData.Emails);
            }

            // Entries that differ only in letter case produce one message.
            foreach (string email in emails.Distinct(StringComparer.CurrentCultureIgnoreCase))
            {
                var emailMessage = _emailBuilder.GetMessage(new GetMessageEntity
                {
                    Type = MessageSettingsType.EmailInvite,
                    Email = email,
                    Param = new object[] { ownerUser.Name }
                });

                // A null result skips only this address; the remaining addresses are still sent.
                if (emailMessage != null)
                {
                    _mqService.Send(emailMessage);
                }
            }

            // The contact counts as invited once SendEmail runs, even if no message was built.
            invitedIds.Add(contactData.Id);
        }

        /// <summary>
        /// Returns the GroupUid of a Person-type room both users already share, or creates such a
        /// room.
        /// </summary>
        private string GetPersonalGroup(User inviteUser, User ownerUser)
        {
            var types = new List<string> { ChatRoomInfoTypesEnum.Person.ToString() };
            var inviteGroup = _chatRoomRepository.GetByUserId(new ChatGetByUserIdRequest { UserId = inviteUser.Id, GroupType = types })?.Data;
            var senderGroup = _chatRoomRepository.GetByUserId(new ChatGetByUserIdRequest { UserId = ownerUser.Id, GroupType = types })?.Data;
            // Takes the first of the invitee's Person rooms whose GroupUid also appears among the
            // owner's rooms, compared with ordinal string equality.
            var groupUid = inviteGroup?.FirstOrDefault(x => senderGroup.FastAny(y => string.Equals(y.GroupUid, x.GroupUid)))?.GroupUid;

            if (!string.IsNullOrEmpty(groupUid))
            {
                return groupUid;
            }
            
            // New ids are 'person' followed by the GUID in N format, 32 hex digits without
            // hyphens.
            groupUid = $"person{Guid.NewGuid():N}";

            var chatRoomInfo = new ChatRoomInfo
            {
                GroupUid = groupUid,
                Type = ChatRoomInfoTypesEnum.Person,
                IsEnabled = true,
                OwnerId = ownerUser.Id,
                Created = DateTime.UtcNow,
                ChatSetting = ChatSettings.OnlyAdminCanDeleteMessages
            };

            _chatRoomRepository.Save(chatRoomInfo);

            // Both users join as Creator with IsSendPush false, so the only notification is the
            // Mention push sent by Handle.
            _chatMemberManager.Invite(new ChatMemberInvite
            {
                UserId = chatRoomInfo.OwnerId,
                MemberUsers = new List<User> { ownerUser, inviteUser },
                GroupUid = groupUid,
                IsCheckSettings = false,
                IsSendPush = false,
                State = ChatMemberStates.Creator,
                CurrentUser = ownerUser,
                PushMessageSettingName = PushMessageSettings.Common
            });

            return groupUid;
        }

        private void SaveInviteToChat(InviteContactsExMessage exMessage)
        {
            // Without a GroupUid nothing is stored.
            if (string.IsNullOrEmpty(exMessage.GroupUid))
            {
                return;
            }

            // One invite per requested contact id, whatever the outcome of the invite loop and
            // including the owner's own contact id if it was requested.
            var invites = exMessage.ContactIds.Select(x => new ChatInviteEntity
            {
                GroupUid = exMessage.GroupUid,
                ContactId = x,
                OwnerUserId = exMessage.OwnerId
            }).ToList();

            _chatInviteRepository.Save(invites);
        }
    }
}
