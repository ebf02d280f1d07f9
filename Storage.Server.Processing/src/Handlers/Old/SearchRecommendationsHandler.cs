/*
 * Builds a list of suggested contacts for one user and saves it, and separately forwards relation
 * state changes for an owner. The recommendation handler loads the user and their chat relations,
 * minus contact ids excluded in settings. It then gathers candidates in order: search-index
 * matches, phone numbers from imported contact JSON, and registered related users. Candidates are
 * filtered against previously saved recommendations, existing relations, exclusions and
 * duplicates. Location matches are added when fewer than 30 remain, and relation-derived users
 * only when none remain; at most 100 are saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Services;
using Storage.Server.Contracts.V2;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Chats;
using Storage.Server.Dal.Contacts;
using Storage.Server.Services.Chats;
using Storage.Server.Services.Messages;
using Storage.Server.Services.SearchServices;
using Storage.Server.Services.Entities;
using Newtonsoft.Json;
using Storage.Server.Services.Impl;

namespace Storage.Server.Processing.Handlers.Old
{
    public sealed class TryFindUserRecommendationMessageHandler : IMessageHandler<TryFindUserRecommendationMessage>
    {
        /// <summary>
        /// Used as a set: each key maps to itself. Filled once in the constructor from the
        /// "ExcludeContactIds" setting, replacing this empty initializer; ToDictionary throws if
        /// the setting repeats an id.
        /// </summary>
        private readonly Dictionary<long, long> _excludeContactIds = new Dictionary<long, long>();
        private readonly IChatUserRelationsRepository _chatUserRelationsRepository;
        private readonly IContactRepository _contactRepository;
        private readonly IChatLocationRepository _chatLocationRepository;
        private readonly IUserRepository _userRepository;
        private readonly ISearchContactsService _searchContactsService;
        private readonly ILocalLogger _logger;
        private readonly IChatUserRecommendationRepository _chatUserRecommendationRepository;

        /// <summary>
        /// The contact manager is only read here to load the exclusion list and is not kept.
        /// </summary>
        public TryFindUserRecommendationMessageHandler(IContactManager contactManager, IChatUserRelationsRepository chatUserRelationsRepository, IContactRepository contactRepository, IChatLocationRepository chatLocationRepository, IUserRepository userRepository, ISearchContactsService searchContactsService,
            ILocalLogger logger, IChatUserRecommendationRepository chatUserRecommendationRepository)
        {
            _chatUserRelationsRepository = chatUserRelationsRepository;
            _contactRepository = contactRepository;
            _chatLocationRepository = chatLocationRepository;
            _userRepository = userRepository;
            _searchContactsService = searchContactsService;
            _logger = logger;
            _chatUserRecommendationRepository = chatUserRecommendationRepository;
            _excludeContactIds = contactManager.GetContactIdsFromSettings("ExcludeContactIds", false).ToDictionary(x => x);
        }

        public void Handle(TryFindUserRecommendationMessage message)
        {
            var userId = message.UserId;
            var user = _userRepository.Get(userId);
            // An unknown user is logged and the message ends with nothing saved.
            if (user == null)
            {
                _logger.Error($"User not found: {userId}");
                return;
            }

            List<ChatUserRecommendation> result = new List<ChatUserRecommendation>();
            // Keyed by ContactId so the lookups below are by contact; two relations with the same
            // ContactId would make ToDictionary throw and abort the handler.
            var relations = _chatUserRelationsRepository.Get(userId)
                .Where(c => !_excludeContactIds.ContainsKey(c.ContactId)).ToDictionary(x => x.ContactId);
            var type = (int)user.Type;
            var index = IndexSettings.GetIndexName(type);
            // A user without a contact searches with id 0 here and in FindByLocations.
            var contactId = user.ContactId ?? 0;
            // Search runs first so FindByContactList can skip phone matches whose ContactId is
            // already in the list.
            FindRecommendationInIndexCompany(userId, index, contactId, relations, result);
            FindByContactList(userId, type, relations, result);

            // Recommendations saved for this owner on earlier runs; Filter drops any candidate
            // whose ContactId is among them, so each run only adds new contacts.
            var old = _chatUserRecommendationRepository.Get(new GetPagingRecommendation { OwnerId = userId }).Data.ToList();
            result = Filter(result, old, relations);
            // Example: 12 candidates survive filtering, so location matches are appended and the
            // whole list is filtered again, which also removes location duplicates of earlier
            // entries.
            if (result.Count < 30)
            {
                FindByLocations(user, userId, result);
                result = Filter(result, old, relations);

            }
            // Reached only when every earlier source yielded nothing usable.
            if (result.Count < 1)
            {
                FindInRelations(relations, result, userId);
                result = Filter(result, old, relations);
            }

            if (result.FastAny())
            {
                // The list keeps source order, so with 140 candidates the 100 earliest (search,
                // then phone, then location, then relation) are saved.
                _chatUserRecommendationRepository.Save(result.Take(100).ToList());
            }
        }



        /// <summary>
        /// Keeps a candidate only if it has a UserId other than the owner's, a non-empty name, and
        /// a ContactId not already recommended, excluded, related or taken earlier in this pass.
        /// The last check works because the lazy query is evaluated as the loop adds items, so each
        /// candidate is compared with those already accepted.
        /// </summary>
        private List<ChatUserRecommendation> Filter(List<ChatUserRecommendation> result,
            List<ChatUserRecommendation> recommendations, Dictionary<long, ChatUserRelation> relations)
        {
            var responseResult = new List<ChatUserRecommendation>();
            foreach (var r in result
                .Where(r => r.UserId != null && r.OwnerId != r.UserId)
                .Where(r => !string.IsNullOrEmpty(r.Name))
                .Where(x => !recommendations.Any(t => t.ContactId == x.ContactId)) 
                .Where(x => !_excludeContactIds.ContainsKey(x.ContactId))
                .Where(x => !relations.ContainsKey(x.ContactId))
                .Where(x => !responseResult.FastAny(t => t.ContactId == x.ContactId)))
            {
                responseResult.Add(r);
            }

            return responseResult;
        }

        /// <summary>
        /// Finds the owner's locations, then the contacts at those locations, and maps the first
        /// 100 distinct contact ids. The owner's own contact can come back here; Filter removes it
        /// through the OwnerId and UserId comparison.
        /// </summary>
        private void FindByLocations(User user, long ownerId, List<ChatUserRecommendation> result)
        {
            var locations = _chatLocationRepository.Get(user.ContactId.GetValueOrDefault());
            if (!locations.FastAny())
            {
                return;
            }

            var contacts = _chatLocationRepository.GetLocationIds(locations.Select(x => x.LocationId).ToList());
            if (!contacts.FastAny())
            {
                return;
            }

            var list = contacts.Select(x => x.ContactId).Distinct().Take(100).ToList();
            var users = _contactRepository.Get(list);
            if (list.FastAny())
            {
                result.AddRange(users.Select(x => Map(ownerId, x, ChatUserRecommendationType.Location)));
            }
        }

        /// <summary>
        /// Relations without a registered user are imported address-book entries; their JSON is
        /// parsed and every value whose Type contains "Phone" is collected. Registered users
        /// matching those phones are added, then the registered related users themselves, both as
        /// FromPhone.
        /// </summary>
        private void FindByContactList(long ownerId, int ownerType,
            Dictionary<long, ChatUserRelation> relactions, List<ChatUserRecommendation> result)
        {
            var phones = new List<string>();
            foreach (var item in relactions)
            {
                var relation = item.Value;
                if (relation.UserId != null)
                {
                    continue;
                }

                if (string.IsNullOrEmpty(relation?.Json))
                {
                    continue;
                }

                // Malformed JSON makes JsonConvert throw, which leaves Handle without saving.
                var contactJson = JsonConvert.DeserializeObject<ImportContact>(relation.Json);
                var items = contactJson?.Contacts;
                if (!items.FastAny())
                {
                    continue;
                }

                phones.AddRange(items.Where(x => !string.IsNullOrEmpty(x.Type) && x.Type.Contains("Phone"))
                    .Select(x => x.Value).ToList());
            }

            var recommendations = _contactRepository.GetUsersByPhones(phones)
                ?.Where(x => !result.FastAny(t => t.ContactId == x.Id)).Select(x => x.MapShortContact(true)).ToList();
            if (recommendations.FastAny())
            {
                result.AddRange(recommendations.Select(x => Map(ownerId, x, ChatUserRecommendationType.FromPhone)));
            }

            var userRelations = relactions.Where(x => x.Value.UserId != null).Select(x => x.Value.UserId.Value).ToList();
            ResultAdd(result, ownerId, userRelations, ChatUserRecommendationType.FromPhone);
        }

        /// <summary>
        /// For each related registered user, fetches relation records through GetPosState and keeps
        /// enabled ones at Confirmed or a later state. Their users become FromRelation candidates
        /// unless the owner already has that contact.
        /// </summary>
        private void FindInRelations(Dictionary<long, ChatUserRelation> relactions, List<ChatUserRecommendation> result, long ownerId)
        {
            if (!relactions.FastAny())
            {
                return;
            }

            var relactionUserIds = relactions.Values.Where(x => x.UserId != null).Select(x => x.UserId.Value).ToList();
            if (!relactionUserIds.FastAny())
            {
                return;
            }

            var list = _chatUserRelationsRepository.GetPosState(relactionUserIds)
                .Where(x => x.UserId != null && x.Enable) //Активные
                .Where(x => x.State >= ChatUserRelationState.Confirmed)
                .ToList();
            if (!list.FastAny())
            {
                return;
            }

            var userIds = new List<long>();
            foreach (var o in list)
            {
                // The original comment reads "Already in contacts".
                if (relactions.ContainsKey(o.ContactId)) //Уже есть в контактах
                {
                    continue;
                }

                // The same user can be added more than once here; Filter keeps only the first per
                // ContactId.
                userIds.Add(o.UserId.Value);
                _logger.Info($"Owner:{ownerId}, from relation:{o.UserId}, {o.ContactId}");
            }

            ResultAdd(result, ownerId, userIds, ChatUserRecommendationType.FromRelation);
        }

        /// <summary>
        /// Loads users by id and appends them with the given type. Users without a ContactId are
        /// dropped because Map reads ContactId.Value.
        /// </summary>
        private void ResultAdd(List<ChatUserRecommendation> result, long ownerId, List<long> userIds,
            ChatUserRecommendationType type)
        {
            if (!userIds.FastAny())
            {
                return;
            }

            var users = _userRepository.GetByIds(userIds).ToList();
            if (!users.FastAny())
            {
                return;
            }

            result.AddRange(users.Where(user => user.ContactId != null).Select(user => Map(ownerId, user, type)));
        }

        /// <summary>
        /// Asks the search service for contacts recommended for the owner's contact in the index
        /// chosen by user type. Contacts already in the owner's relations are dropped before
        /// mapping.
        /// </summary>
        private void FindRecommendationInIndexCompany(long ownerId, string indexName, long contactId,
            Dictionary<long, ChatUserRelation> relactions, List<ChatUserRecommendation> result)
        {
            var list = _searchContactsService.FindRecommended(contactId, indexName);
            if (!list.FastAny())
            {
                return;
            }

            var userIds = list.Where(x => !relactions.ContainsKey(x.Id)).Select(x =>
                Map(ownerId, x, ChatUserRecommendationType.Search)).ToList();

            if (userIds.FastAny())
            {
                result.AddRange(userIds);
            }
        }

        /// <summary>
        /// All three Map overloads build an enabled recommendation and store the source type as its
        /// integer value. This one takes ContactId from the user record; the others take the
        /// contact's own Id.
        /// </summary>
        private static ChatUserRecommendation Map(long ownerId, User user, ChatUserRecommendationType type)
        {
            return new ChatUserRecommendation
            {
                OwnerId = ownerId,
                ContactId = user.ContactId.Value,
                Enable = true,
                Jid = user.Jid,
                Name = user.Name,
                UserId = user.Id,
                RecommendationType = (int)type
            };
        }

        private static ChatUserRecommendation Map(long ownerId, ShortContact contact,
            ChatUserRecommendationType type)
        {
            return new ChatUserRecommendation
            {
                ContactId = contact.Id,
                Enable = true,
                Jid = contact.Jid,
                Name = contact.Name,
                OwnerId = ownerId,
                UserId = contact.UserId,
                RecommendationType = (int)type
            };
        }

        /// <summary>
        /// Uses FullName as the display name; Filter discards the result if it is empty.
        /// </summary>
        private static ChatUserRecommendation Map(long ownerId, Contact contact, ChatUserRecommendationType type)
        {
            return new ChatUserRecommendation
            {
                ContactId = contact.Id,
                Enable = true,
                Jid = contact.Jid,
                Name = contact.FullName,
                OwnerId = ownerId,
                UserId = contact.UserId,
                RecommendationType = (int)type
            };
        }
    }

    /// <summary>
    /// Resolves the owner and passes the requested state for one relation contact to the relation
    /// manager.
    /// </summary>
    public sealed class UpdateRelationStateMessageHandler : IMessageHandler<UpdateRelationStateMessage>
    {
        private readonly IUserRepository _userRepository;
        private readonly IUserRelationManager _userRelationManager;

        public UpdateRelationStateMessageHandler(IUserRepository userRepository, IUserRelationManager userRelationManager)
        {
            _userRepository = userRepository;
            _userRelationManager = userRelationManager;
        }

        public void Handle(UpdateRelationStateMessage message)
        {
            var user = _userRepository.Get(message.OwnerId);
            // Unlike the recommendation handler, an unknown owner is ignored without logging.
            if (user == null)
            {
                return;
            }

            _userRelationManager.UpdateRelationState(new UpdateRelationStateRequest
            {
                Owner = user,
                RelationContactId = message.RelationContactId,
                State = (ChatUserRelationState)message.State
            });
        }
    }
}
