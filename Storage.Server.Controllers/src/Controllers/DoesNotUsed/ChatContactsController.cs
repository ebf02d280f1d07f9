/*
 * Serves contact lookups for the authenticated user: their contacts, optionally filtered by
 * relation state; text search; single contacts by id, email or phone text, user id or jid; and
 * paged recommendations. Every lookup result passes through IContactAccessService.CheckPermissions
 * with CurrentUser before it is returned, so the access service decides what the caller gets back.
 * Invitations are not carried out inside the request: they are published as an
 * InviteContactsExMessage through IRabbitMqService, and the action answers true once publishing
 * returns. Profile updates go to the registration manager along with the caller's access token.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Controllers.Controllers.V2;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Chats;
using Storage.Server.Services.Contacts;
using Storage.Server.Services.SearchServices;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Bsa.Search.Core.Services;
using Storage.Server.Common;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Chat.V2;
using Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using Storage.Server.Services.SearchServices.Enitites;
using Storage.Server.Services.Impl;

namespace Storage.Server.Controllers.Controllers.DoesNotUsed
{
    [Authorize]
    [Route("api/v2/[controller]")]
    [Obsolete("Delete", true)]
    public class ChatContactsController : BaseControllerV2Disabled
    {
        private readonly ISearchContactsService _contactsService;
        private readonly IRegistrationManager _registrationManager;
        private readonly IUserRepository _userRepository;
        private readonly IRabbitMqService _rabbitMqService;
        /// <summary>
        /// Applied to each lookup result against CurrentUser before it is returned.
        /// </summary>
        private readonly IContactAccessService _contactAccessService;

        public ChatContactsController(ISearchContactsService contactsService,
            IRegistrationManager registrationManager,
            IUserRepository userRepository,
            IRabbitMqService rabbitMqService,
            IContactAccessService contactAccessService)
        {
            _contactsService = contactsService;
            _registrationManager = registrationManager;
            _userRepository = userRepository;
            _rabbitMqService = rabbitMqService;
            _contactAccessService = contactAccessService;
        }

        /// <summary>
        /// Starts the action on a task and blocks for up to interval milliseconds; after that it
        /// returns while the action may still be running, and a failure surfaces as an exception
        /// only if the task faults within the wait.
        /// </summary>
        private static void RunWait(Action action, int interval = 5000)
        {
            var tasks = Task.Factory.StartNew(action);
            tasks.Wait(interval);
        }

        [HttpGet]
        [Route("GetChatUsers")]
        public IActionResult GetChatUsers(int? state)
        {
            var userId = CurrentUser.Id;
            if (state.HasValue)
            {
                // The int is cast to ChatUserRelationState without a range check, because C# enum
                // casts accept undefined values; with no state given, all of the user's contacts
                // are fetched.
                var forResponse = _contactsService.Get(userId, (ChatUserRelationState)state.Value);
                return Ok(_contactAccessService.CheckPermissions(forResponse, CurrentUser).ToList());
            }
            var allContacts = _contactsService.Get(userId);
            return Ok(_contactAccessService.CheckPermissions(allContacts, CurrentUser).ToList());
        }

        [HttpGet]
        [Route("Search")]
        public IActionResult Search(string query)
        {
            var infoForResponse = new List<ShortContact>();
            {
                infoForResponse = _contactsService.Search(new SearchContactsServiceRequest
                {
                    Query = query,
                    CurrentUserType = (int)CurrentUser.Type
                });
            }
            // After the permission check, the caller's own contact, whose Id equals
            // CurrentUser.ContactId, is dropped; the POST search below keeps it.
            var result = _contactAccessService.CheckPermissions(infoForResponse, CurrentUser).Where(x => x.Id != CurrentUser.ContactId).ToList();
            return Ok(result);
        }

        [HttpPost]
        [Route("Search")]
        public IActionResult SearchPost([FromBody] SearchContactsServiceRequest data)
        {
            // Overwrites any CurrentUserType sent by the client with the caller's real type before
            // searching.
            data.CurrentUserType = (int)CurrentUser.Type;
            var forResponse = _contactsService.Search(data);

            return Ok(_contactAccessService.CheckPermissions(forResponse, CurrentUser).ToList());
        }

        [HttpGet]
        [Route("GetContact")]
        public IActionResult GetContact(long id)
        {
            var forResponse = _contactsService.GetUser(id);
            return Ok(_contactAccessService.CheckPermissions(forResponse, CurrentUser));
        }

        [HttpGet]
        [Route("GetContactByText")]
        public IActionResult GetContactByText(string text)
        {
            var forResponse = _contactsService.GetContactByEmailOrPhone(text);
            return Ok(_contactAccessService.CheckPermissions(forResponse, CurrentUser));
        }

        [HttpGet]
        [Route("GetContactByUser")]
        public IActionResult GetContactByUser(long? id = null, string jid = null)
        {
            // An id takes precedence over a jid; the jid is normalized before lookup, and with
            // neither given the response is an empty 200.
            if (id.HasValue)
            {
                // An unknown id yields null, which is passed on to CheckPermissions.
                var forResponse = _userRepository.Get(id.Value)?.MapContactDetails();
                return Ok(_contactAccessService.CheckPermissions(forResponse, CurrentUser));
            }
            if (!string.IsNullOrEmpty(jid))
            {
                var forResponse = _contactsService.GetUser(jid.NormalizeJid());
                return Ok(_contactAccessService.CheckPermissions(forResponse, CurrentUser));
            }
            return Ok();
        }

        [HttpGet]
        [Route("InviteContact")]
        public IActionResult InviteContact(long id, string groupUid = null)
        {
            // The single id is wrapped in a list so it uses the same message shape as
            // InviteContacts.
            var ids = new[]
            {
                id
            }.ToList();

            var request = new InviteContactsExMessage
            {
                OwnerId = CurrentUser.Id,
                ContactIds = ids
            };

            // GroupUid is set only when given, so an empty string leaves the message's default.
            if (!string.IsNullOrEmpty(groupUid))
            {
                request.GroupUid = groupUid;
            }

            _rabbitMqService.Publish(request);

            // True means only that publishing returned, not that the invitation was processed.
            return Ok(true);
        }

        [HttpPost]
        [Route("InviteContacts")]
        public IActionResult InviteContacts(InviteContactsRequest request)
        {
            // A null body or null Ids answers false and publishes nothing; an empty Ids list is
            // still published.
            if (request?.Ids == null)
            {
                return Ok(false);
            }

            var msg = new InviteContactsExMessage
            {
                OwnerId = CurrentUser.Id,
                ContactIds = request.Ids,
                GroupUid = request.GroupUid
            };

            _rabbitMqService.Publish(msg);

            return Ok(true);
        }

        [HttpGet]
        [Route("Recommended")]
        public IActionResult GetRecommended()
        {
            // The GET form always asks for the first 20 recommendations and returns only the Data
            // items, without paging totals.
            var forResponse = _contactsService.GetRecommended(new RecommendationRequest(new QueryPaging
            {
                Offset = 0,
                PageSize = 20
            })
            {
                OwnerId = CurrentUser.Id
            }).Data.ToList();

            return Ok(_contactAccessService.CheckPermissions(forResponse, CurrentUser));
        }

        [HttpPost]
        [Route("Recommended")]
        public IActionResult GetRecommendedPages(QueryPaging request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            var forResponse = _contactsService.GetRecommended(new RecommendationRequest(request)
            {
                OwnerId = CurrentUser.Id
            });

            // Unlike the GET form, the whole paged result, not just its Data, goes through
            // CheckPermissions.
            return Ok(_contactAccessService.CheckPermissions(forResponse, CurrentUser));
        }

        [HttpGet]
        [Route("RemoveRecommended")]
        public void RemoveRecommended(long id)
        {
            var userId = CurrentUser.Id;
            _contactsService.RemoveRecommended(id, userId);
        }

        [HttpPost]
        [Route("updateprofile")]
        public IActionResult UpdateProfile([FromBody] UpdateContactListRequest request)
        {
            // The caller's current access token is passed along, and the manager's result is
            // returned as it is.
            return Ok(_registrationManager.UpdateContactList(request, CurrentIdentity.AccessToken.Token));
        }

        [HttpPost]
        [Route("UpdateContacts")]
        public IActionResult UpdateContacts([FromBody] List<ChatContactEntity> request)
        {
            return Ok();
        }
    }

    /// <summary>
    /// Body for InviteContacts: Ids must not be null for a message to be published, and GroupUid is
    /// copied as it is, even when null.
    /// </summary>
    public sealed class InviteContactsRequest
    {
        public List<long> Ids { get; set; }

        public string GroupUid { get; set; }
    }
}
