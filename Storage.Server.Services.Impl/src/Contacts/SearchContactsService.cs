/*
 * Finds contacts for a user and manages the user's relations to them. Text search goes to the
 * contacts indexing service, while department, organization and company lookups go to every REST
 * search service taken from the service registry. Readiness of those services for the Contacts
 * index is checked in the background at construction and again on each lookup until all report
 * ready. Found ids are loaded from the contact repository and, for data searches and
 * single-contact lookups, given a Base64 avatar from the avatar manager. Relations and
 * recommendations are read from their repositories and mapped to ShortContact.
 */
using Bsa.Search.Core.Rest;
using Bsa.Search.Core.Rest.Entities;
using Microsoft.Extensions.Logging;
using Service.Registry.Common;
using Storage.Server.Common;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Services;
using Storage.Server.Contracts.V2.Users;
using Storage.Server.Dal.Contacts;
using Storage.Server.Services.Impl.Common;
using Storage.Server.Services.Impl.Searcher;
using Storage.Server.Services.SearchServices;
using Storage.Server.Services.SearchServices.Enitites;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Services.Impl.Contacts
{
    /// <summary>
    /// Сервис поиска по контактам
    /// </summary>
    public sealed class SearchContactsService : ISearchContactsService
    {
        private readonly IContactRepository _contactRepository;
        private readonly IServiceRegistryFactory _serviceRegistryFactory;
        private readonly ISecuritySettings _securitySettings;
        private readonly IAvatarManager _avatarManager;
        private readonly IChatUserRelationsRepository _relationsRepository;
        private readonly IChatUserRecommendationRepository _recommendationRepository;
        private readonly IContactsIndexingService _contactsIndexingService;
        /// <summary>
        /// Splits a free-text query into words on runs of whitespace.
        /// </summary>
        private readonly Regex _regex = new("\\s+");
        private readonly ILogger _logger;
        /// <summary>
        /// Replaced on every IsReady pass that runs; GetIds searches with whichever list is
        /// current.
        /// </summary>
        private List<ISearchService> _searchServices;
        /// <summary>
        /// Set only when every search service reported ready; until then each non-forced IsReady
        /// call rebuilds the service list and checks again.
        /// </summary>
        private bool _isReadyCall;
        /// <summary>
        /// Detects a query that is wholly an email or a phone number; the named groups "email"
        /// and "phone" select the Email or PhoneNumber branch in GetDocumentRequest.
        /// </summary>
        private readonly Regex _regexTypeDetection = new("^\\s*(?:(?'email'[\\w\\d\\.]+@[\\w\\d\\.]+)|(?'phone'\\+?\\d[\\d-\\s]*))\\s*$");

        #region ctor

        public SearchContactsService(IContactRepository contactRepository, IServiceRegistryFactory serviceRegistryFactory, ISecuritySettings securitySettings, ILoggerFactory loggerFactory, IAvatarManager avatarManager,
            IChatUserRelationsRepository relationsRepository, IChatUserRecommendationRepository recommendationRepository, IContactsIndexingService contactsIndexingService)
        {
            _contactsIndexingService = contactsIndexingService;
            _relationsRepository = relationsRepository;
            _recommendationRepository = recommendationRepository;
            _logger = loggerFactory.CreateLogger<SearchContactsService>();
            _contactRepository = contactRepository;
            _serviceRegistryFactory = serviceRegistryFactory;
            _securitySettings = securitySettings;
            _avatarManager = avatarManager;
            // The first readiness check runs forced on a background task, so the constructor does
            // not wait for the search services.
            Task.Factory.StartNew(() => IsReady(true), CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
        }

        #endregion

        private void IsReady(bool force = false)
        {
            // Each pass creates all REST search services anew and counts those ready for the
            // Contacts index; a service that throws is logged and counted as not ready. With three
            // services of which two are ready, _isReadyCall stays false and the next GetIds call
            // repeats the check.
            if (!_isReadyCall || force)
            {
                _searchServices = _serviceRegistryFactory.CreateAllRest<ISearchService, SearchService>();
                var i = 0;
                foreach (var searchService in _searchServices)
                {
                    try
                    {
                        var b = searchService.IsReady(IndexSettings.Contacts);
                        if (b)
                        {
                            i++;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "{EMessage}", ex.Message);
                    }
                }

                if (i == _searchServices.Count)
                {
                    _isReadyCall = true;
                }
            }
        }

        public SearchDocumentRequest GetDocumentRequest(string query, string indexName)
        {
            // A query that is wholly an email or a phone number searches that one field with the
            // query wrapped in quotes; any other text searches displayname as prefix terms.
            var match = _regexTypeDetection.Match(query);
            var field = "displayname";

            if (match.Groups["email"].Success)
            {
                field = "Email";
                query = $"\"{query}\"";
            }
            else if (match.Groups["phone"].Success)
            {
                field = "PhoneNumber";
                query = $"\"{query}\"";
            }
            else
            {
                // Free text becomes prefix terms: "ivan  petrov" splits into "ivan" and "petrov"
                // and becomes "ivan* petrov*"; empty pieces and words already ending in '*' are
                // left out of the result.
                var l = _regex.Split(query)
                    .Where(s => !string.IsNullOrEmpty(s) && !s.EndsWith('*'))
                    .Select(s => s + "*")
                    .ToList();
                query = string.Join(" ", l);
            }

            return GetDocumentRequest(query, field, indexName);
        }

        private static SearchDocumentRequest GetDocumentRequest(string query, string field, string indexName)
        {
            // Asks for at most 100 hits, returning the searched field and the id.
            return new SearchDocumentRequest
            {
                Query = query,
                IndexName = indexName,
                Field = field,
                Fields = new List<string> { field, "id" },
                Count = 100
            };
        }

        /// <inheritdoc />
        public List<Contact> SearchContactData(SearchContactsServiceRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            // The query is searched in the index that contacts are indexed into (IContactsIndexingService).
            var ids = _contactsIndexingService.Search(request.Query);

            if (!string.IsNullOrWhiteSpace(request.Department))
            {
                // Department and organization are searched under index name "*" through the REST
                // search services, and their ids are appended to the index hits, so the result is
                // a union of up to three searches.
                ids.AddRange(GetIds(GetDocumentRequest(request.Department, "*")));
            }

            if (!string.IsNullOrWhiteSpace(request.Organization))
            {
                ids.AddRange(GetIds(GetDocumentRequest(request.Organization, "*")));
            }


            // An empty union returns an empty list without touching the repository or the avatar
            // manager.
            if (!ids.FastAny())
            {
                return [];
            }

            //для текущего контракта ограничивают 20 контактами
            ids = ids.Distinct().Take(20).ToList();

            // Avatars for the at most 20 ids load on a background task while the contacts are read
            // from the repository; task.Result then waits for the avatars.
            var task = Task.Factory.StartNew(() => _avatarManager.GetAvatarContacts(ids), CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);

            var contacts = _contactRepository.Get(ids);

            var avatars = task.Result;

            if (!contacts.FastAny())
            {
                return contacts;
            }

            foreach (var contact in contacts)
            {
                // Each contact gets the Base64 of the avatar whose ContactId matches, or null when
                // none does.
                contact.ImageBase64 = avatars.FirstOrDefault(x => x.Avatar.ContactId == contact.Id)?.Base64;
            }

            return contacts;
        }

        /// <inheritdoc />
        public List<ShortContact> Search(SearchContactsServiceRequest request)
        {
            var contacts = SearchContactData(request);

            if (contacts == null)
            {
                return null;
            }

            // Each contact is mapped with _securitySettings.CanAccessProfile passed in.
            return [.. contacts.Select(x => x.MapShortContact(_securitySettings.CanAccessProfile))];
        }

        /// <inheritdoc />
        public List<ShortContact> FindRecommended(long contactId, string indexName)
        {
            // A missing contact or one with a blank company gives an empty list.
            var contact = _contactRepository.Get(contactId);
            if (string.IsNullOrWhiteSpace(contact?.Company))
            {
                return [];
            }

            // The company is searched as one phrase in the "Company" field of the index.
            var ids = GetIds(GetDocumentRequest($"\"{contact.Company}\"", "Company", indexName))
                .Where(x => x != contactId)
                .Distinct()
                .ToList();
            // The contact itself is dropped from the hits and duplicates removed; since the
            // request asks for at most 100 hits, at most 100 recommendations come back.
            if (!ids.FastAny())
            {
                return [];
            }

            return [.. _contactRepository.Get(ids).Select(x => x.MapShortContact(_securitySettings.CanAccessProfile))];
        }

        /// <inheritdoc />
        public List<ShortContact> Get(long userId)
        {
            return Map(_relationsRepository.Get(userId));
        }

        /// <inheritdoc />
        public List<ShortContact> Get(long userId, ChatUserRelationState state)
        {
            return Map(_relationsRepository.Get(userId).Where(x => x.State == state).ToList());
        }

        /// <summary>
        /// The contacts of the relations, under the name and with the state the owner gave them.
        /// </summary>
        private List<ShortContact> Map(List<ChatUserRelation> relations)
        {
            if (!relations.FastAny())
            {
                return [];
            }

            // Contacts are fetched in one call and keyed by id; relations whose contact the
            // repository does not return are skipped, so the result can be shorter than the
            // relation list.
            var contacts = _contactRepository.Get(relations.Select(x => x.ContactId).ToList()).ToDictionary(x => x.Id);
            var result = new List<ShortContact>(relations.Count);
            foreach (var relation in relations.Where(x => contacts.ContainsKey(x.ContactId)))
            {
                var contact = contacts[relation.ContactId].MapShortContact(_securitySettings.CanAccessProfile);
                // The owner's own name for the contact wins when set; the state, its timestamp and
                // the hold-until value come from the relation.
                contact.Name = relation.Name ?? contact.Name;
                contact.State = (int)relation.State;
                contact.StateDate = relation.Timestamp;
                contact.HoldTo = relation.HoldTo;
                result.Add(contact);
            }

            return result;
        }

        /// <inheritdoc />
        public EnumerablePaging<ShortContact> GetRecommended(RecommendationRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            // The request itself serves as the paging settings for the repository query.
            var page = _recommendationRepository.Get(new GetPagingRecommendation { OwnerId = request.OwnerId, Paging = request });
            return new EnumerablePaging<ShortContact>
            {
                TotalCount = page.TotalCount,
                Data = page.Data.Select(x => new ShortContact
                {
                    Id = x.ContactId,
                    Name = x.Name,
                    UserId = x.UserId,
                    Jid = x.Jid,
                    Type = (UserType)x.Type,
                    Company = x.Company,
                    Position = x.Position,
                    Email = x.Email,
                    IsRecommend = true
                }).ToList()
            };
        }

        /// <inheritdoc />
        public void RemoveRecommended(long contactId, long userId)
        {
            // SwitchOff takes userId first and contactId second.
            _recommendationRepository.SwitchOff(userId, contactId);
        }

        /// <inheritdoc />
        public bool InviteContact(InviteContactRequest request)
        {
            var owner = request?.OwnerContact;
            var invite = request?.InviteContact;
            // A null request, an owner without a user id or a missing invited contact returns
            // false without writing anything.
            if (owner?.UserId == null || invite == null)
            {
                return false;
            }

            var relation = _relationsRepository.Get(owner.UserId.Value, invite.Id);
            // A refused, blocked or deleted relation takes no invitation; a relation already past the
            // invitation keeps its state.
            if (relation != null && relation.State < ChatUserRelationState.Imported)
            {
                return false;
            }

            // An existing relation keeps its name and hold-until value; a new one takes the
            // invited contact's name and the Invited state, and Enable is set in both cases.
            _relationsRepository.Save([new ChatUserRelation
            {
                OwnerId = owner.UserId.Value,
                ContactId = invite.Id,
                Name = relation?.Name ?? invite.Name,
                UserId = invite.UserId,
                Enable = true,
                State = relation != null && relation.State > ChatUserRelationState.Invited ? relation.State : ChatUserRelationState.Invited,
                HoldTo = relation?.HoldTo
            }]);
            return true;
        }

        /// <summary>
        /// Возвращает ID
        /// </summary>
        /// <param name="docR"></param>
        /// <returns></returns>
        private List<long> GetIds(SearchDocumentRequest docR)
        {
            // Makes sure the search service list exists and re-checks readiness unless all
            // services were ready on an earlier pass.
            IsReady();
            var ids = new List<long>();

            try
            {
                // The search runs through RunFunc over _searchServices; each hit id that parses as
                // an int is kept, so non-numeric ids and ones beyond int range are skipped.
                var result =
                    _searchServices.RunFunc(
                        searchService => searchService.Search(docR));
                foreach (var searchDocument in result.Hits)
                {
                    if (int.TryParse(searchDocument.Id, out int id))
                    {
                        ids.Add(id);
                    }
                }
            }
            catch (Exception)
            {
            }

            // Any exception is swallowed and the ids gathered before it are returned, so a failing
            // search looks like one with fewer or no hits.
            return ids;
        }

        public ContactDetails GetContactByEmailOrPhone(string text)
        {
            // The text is tried as a phone number first and only then as an email.
            var contactEntity = _contactRepository.GetByPhone(text) ?? _contactRepository.GetByEmail(text);
            if (contactEntity is null)
            {
                return null;
            }

            var contact = contactEntity.MapContactDetails();
            LoadAvatar(contact);
            return contact;
        }

        /// <inheritdoc />
        public ContactDetails GetUser(long id)
        {
            var contactEntity = _contactRepository.Get(id);

            if (contactEntity is null)
            {
                return null;
            }

            var contact = contactEntity.MapContactDetails();
            LoadAvatar(contact);
            return contact;
        }

        private void LoadAvatar(ContactDetails contact)
        {
            if (contact is null)
            {
                return;
            }
            // Takes the first avatar the manager returns for the contact's id and leaves
            // ImageBase64 untouched when there is none.
            var avatar = _avatarManager.GetAvatarContacts([contact.Id]).FirstOrDefault();
            if (avatar is not null)
            {
                contact.ImageBase64 = avatar.Base64;
            }
        }

        public ContactDetails GetUser(string jid)
        {
            var contactEntity = _contactRepository.GetByJid(jid);

            if (contactEntity is null)
            {
                return null;
            }

            var contact = contactEntity.MapContactDetails();
            LoadAvatar(contact);
            return contact;
        }
    }
}
