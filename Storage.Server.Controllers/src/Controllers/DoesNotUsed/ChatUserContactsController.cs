/*
 * Handles contact import and relation-state changes for the current user under
 * api/v2/ChatUserContacts. Import and Add write no contacts themselves. They publish an
 * ImportContactMessage through IRabbitMqService with the caller's user id and return true once
 * publishing returns. UpdateRelationState checks the contact and the requested state before it
 * hands the change to IUserRelationManager. HoldTo writes a hold time straight through the
 * relations repository. Example returns a filled-in ImportContactRequest that shows the expected
 * import body, without storing or sending anything.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Controllers.Controllers.V2;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Chats;
using Storage.Server.Services.Entities;
using Storage.Server.Services.Messages;
using System;
using System.Collections.Generic;

namespace Storage.Server.Controllers.Controllers.DoesNotUsed
{
    [Authorize]
    [Route("api/v2/[controller]")]
    [Obsolete("Delete", true)]
    public class ChatUserContactsController : BaseControllerV2Disabled
    {
        private readonly IRabbitMqService _rabbitMqService;
        private readonly IChatUserRelationsRepository _chatUserRelationsRepository;
        private readonly IUserRepository _userRepository;
        private readonly IUserRelationManager _userRelationManager;
        /// <summary>
        /// States a client may ask UpdateRelationState to set; any other defined
        /// ChatUserRelationState value is refused.
        /// </summary>
        private readonly List<ChatUserRelationState> _updateRelationStateApproveStates;

        public ChatUserContactsController(
            IRabbitMqService rabbitMqService,
            IChatUserRelationsRepository chatUserRelationsRepository,
            IUserRepository userRepository,
            IUserRelationManager userRelationManager
        )
        {
            _rabbitMqService = rabbitMqService;
            _chatUserRelationsRepository = chatUserRelationsRepository;
            _userRepository = userRepository;
            _userRelationManager = userRelationManager;
            _updateRelationStateApproveStates = new List<ChatUserRelationState>
            {
                ChatUserRelationState.Follow,
                ChatUserRelationState.ApprovedByContact,
                ChatUserRelationState.Approved
                , ChatUserRelationState.Blocked
                , ChatUserRelationState.BlockedByContact
                , ChatUserRelationState.BlockedMobile
            };
        }

        [HttpPost]
        [Route("Import")]
        public IActionResult ImportContacts([FromBody] ImportContactRequest request)
        {
            // The true result means only that the message was published, not that any contact was
            // imported.
            _rabbitMqService.Publish(new ImportContactMessage
            {
                Contacts = request.Contacts,
                UserId = CurrentUser.Id
            });

            return Ok(true);
        }

        [HttpPost]
        [Route("Add")]
        public IActionResult Add([FromBody] ImportContact request)
        {
            // A null body throws rather than returning BadRequest.
            if (request == null)
            {
                throw new Exception("Empty data");
            }
            // A single contact is wrapped in a one-element list so it travels in the same message
            // shape as a bulk import.
            _rabbitMqService.Publish(new ImportContactMessage
            {
                Contacts =new List<ImportContact>(){request},
                UserId = CurrentUser.Id
            });

            return Ok(true);
        }

        [HttpGet]
        [Route("UpdateRelationState")]
        public IActionResult UpdateRelationState(long contactId, int state)
        {
            // Only the existence of the target is checked; the contact id itself, not the
            // looked-up user, is what reaches the manager.
            var target = _userRepository.GetByContactId(contactId);

            if (target == null)
            {
                throw new AccessDeniedException("ContactId");
            }

            // The checks run in order: an unknown contact and an undefined numeric state both
            // raise AccessDeniedException, while a defined state outside the allowed list raises
            // InvalidOperationException.
            if (!Enum.IsDefined(typeof(ChatUserRelationState), state))
            {
                throw new AccessDeniedException(nameof(state));
            }

            if (!_updateRelationStateApproveStates.FastAny(x => (int)x == state))
            {
                throw new InvalidOperationException(nameof(state));
            }

            // The client receives the state the manager reports, cast back to int, rather than an
            // echo of the state it asked for.
            var newState = (int)_userRelationManager.UpdateRelationState(new UpdateRelationStateRequest
            {
                Owner = CurrentUser,
                RelationContactId = contactId,
                State = (ChatUserRelationState)state
            });

            return Ok(newState);
        }

        /// <summary>
        /// An overload of UpdateRelationState, told apart by its route; it returns nothing and
        /// passes a possibly null HoldToUtc to Hold, scoped to the current user.
        /// </summary>
        [HttpPost]
        [Route("HoldTo")]
        public void UpdateRelationState([FromBody] HoldContactRelaction data)
        {
            _chatUserRelationsRepository.Hold(CurrentUser.Id,data.ContactId,data.HoldToUtc);
        }

        [HttpGet]
        [Route("Example")]
        public IActionResult Example()
        {
            // Sample data only, showing the field layout of an import, including the nested
            // contact entries, images and work details.
            var c = new ImportContact
            {
                Email = "Email@m.ru",
                ExternalId = "someExternalId",
                Name = "Иванов Иван",
                BirthDay = 1,
                BirthMounth = 12,
                Contacts = new List<ContactMetaInfo>
                {
                    new ContactMetaInfo{Type = ContactTypeConsts.Email, Value = "email@m.ru"},
                    new ContactMetaInfo{Type = ContactTypeConsts.Address, Value = "Moscow, 1905 street 5"},
                    new ContactMetaInfo{Type = ContactTypeConsts.Phone, Value = "8-495-000-00-00"},
                    new ContactMetaInfo{Type = ContactTypeConsts.MobilePhone, Value = "+7-910-000-00-00"},
                    new ContactMetaInfo{Type = ContactTypeConsts.LocalPhone, Value = "12345"},
                    new ContactMetaInfo{Type = ContactTypeConsts.WorkAddress, Value = "Moscow, Baumanskay street 6"},
                },
                Images = new List<ImageMetaInfo>
                {
                    new ImageMetaInfo() {Type = ImageTypes.Avatar, Base64 = "=23223121=="}
                },
                Work = new WorkMetaInfo
                {
                    Role = "Админ",
                    Department = "IT",
                    Position = "Admin",
                    Company = "Big",
                }
            };

            return Ok(new ImportContactRequest
            {
                Contacts = new List<ImportContact>
                {
                    c
                }
            });
        }
    }

    /// <summary>
    /// Body of the Import endpoint.
    /// </summary>
    public sealed class ImportContactRequest
    {
        public List<ImportContact> Contacts { get; set; }
    }

    /// <summary>
    /// Body of HoldTo, where HoldToUtc may be null.
    /// </summary>
    public sealed class HoldContactRelaction
    {
        public long ContactId { get;  set; }
        public DateTime? HoldToUtc { get; set; }
    }
}
