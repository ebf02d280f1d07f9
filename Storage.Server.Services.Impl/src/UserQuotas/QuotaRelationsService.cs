/*
 * Manages links between storage quotas and the directories, rooms, roles and users they cover.
 * GetList reads one customer's relations through a paged repository query and joins owner names
 * from the user service. Adds and updates take either an entity type and id, checked by
 * CheckQuotaRelations, or a model whose URL is parsed by the regexes below and checked by
 * PrepareQuotaRelations. Both paths require the quota and entity to share a customer and, for
 * roles under summary quota rules, no conflicting storage. User relations are written through the
 * user quota service; every other type goes to the relations repository.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Bsa.Msa.Common.Helpers;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserQuotas;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.UserQuotas;
using Storage.Server.Dal.UserQuotas.Entities;
using Storage.Server.Services.Common;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities.CustomerSetting;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserQuotas;
using Storage.Server.Services.UserQuotas.Entities;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.UserQuotas
{
    public sealed class QuotaRelationsService : IQuotaRelationsService
    {
        /// <summary>
        /// Matches only a URL whose path ends in /common with nothing after it. Such a URL maps to
        /// the customer's common directory, not to a numbered one.
        /// </summary>
        private static readonly Regex CommonDirectoryRegex = new(@"https?:\/\/.+?\/common\z");
        private static readonly Regex DirectoryRegex = new(@"https?:\/\/.+?\/(?:common|docs|shared-to-me|shared-access|favorites)\/(\d+)");
        /// <summary>
        /// The role, room and user patterns below work the same way, capturing the digits after
        /// /roles/, /rooms/ or /profile/. None is anchored at the end, so extra path after the id
        /// is ignored.
        /// </summary>
        private static readonly Regex RoleRegex = new(@"https?:\/\/.+?\/roles\/(\d+)");
        private static readonly Regex RoomsRegex = new(@"https?:\/\/.+?\/rooms\/(\d+)");
        private static readonly Regex UserRegex = new(@"https?:\/\/.+?/profile\/(\d+)");

        private readonly IQuotaRelationsRepository _relationsRepository;
        private readonly IUserService _userService;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IDirectoryService _directoryService;
        private readonly IRoleService _roleService;
        private readonly IUserQuotaService _userQuotaService;
        private readonly ICustomerScopeAccessService _customerScopeAccessService;
        private readonly ICustomerSettingsService _customerSettingsService;

        public QuotaRelationsService(IQuotaRelationsRepository relationsRepository, IUserService userService, IMessageSettingsService messageSettingsService, IDirectoryService directoryService, IRoleService roleService, IUserQuotaService userQuotaService, ICustomerScopeAccessService customerScopeAccessService, ICustomerSettingsService customerSettingsService)
        {
            _relationsRepository = relationsRepository;
            _userService = userService;
            _messageSettingsService = messageSettingsService;
            _directoryService = directoryService;
            _roleService = roleService;
            _userQuotaService = userQuotaService;
            _customerScopeAccessService = customerScopeAccessService;
            _customerSettingsService = customerSettingsService;
        }

        /// <summary>
        /// Returns one page of a single customer's relations. The count query runs first, and a
        /// zero total returns an empty page without running the list query. Otherwise the owner ids
        /// found on the page are resolved in one user lookup.
        /// </summary>
        public BasePagedResponse<QuotaRelationModel> GetList(QuotaRelationsPagedRequest request, User user)
        {
            ArgumentNullException.ThrowIfNull(user);

            if (request == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 51012);
            }

            if (!_customerScopeAccessService.HasAccess(user, request.CustomerId))
            {
                throw new ApiException(ApiStatusCode.Forbidden, 51006, "NoRights");
            }

            // Only the request's customer is set here. The empty user, quota and type lists are
            // filled by the filter conditions below. Count becomes the page size, and the sort
            // direction is mapped to 0, 1 or null.
            var dbRequest = new QuotaRelationsListRequest
            {
                CustomerIds = new List<int> { request.CustomerId },
                UserIds = new List<long>(0),
                QuotaIds = new List<long>(0),
                Types = new List<EntityTypes>(0),
                Query = request.Query,
                Offset = request.Offset,
                Size = request.Count,
                SortField = request.SortBy,
                SortOrder = MapSortDirection(request.SortDirection)
            };

            if (request.FilterConditions != null)
            {
                foreach (var filter in request.FilterConditions)
                {
                    switch (filter.Type)
                    {
                        case FilterType.UsersFilter:
                            // Each filter's values are deduplicated on their own. Two filters of
                            // the same type append to the same list, so duplicates across them
                            // remain.
                            dbRequest.UserIds.AddRange(filter.NumValues.Distinct());
                            break;

                        case FilterType.QuotaFilter:
                            dbRequest.QuotaIds.AddRange(filter.NumValues.Distinct());
                            break;

                        case FilterType.EntityTypesFilter:
                            // Values are cast to int, and any not defined in EntityTypes are
                            // dropped. An unknown type number is therefore ignored, not rejected.
                            dbRequest.Types.AddRange(filter.NumValues.Select(x => (int)x).Distinct().Where(x => Enum.IsDefined(typeof(EntityTypes), x)).Select(x => (EntityTypes)x));
                            break;
                    }
                }
            }

            var result = new BasePagedResponse<QuotaRelationModel>
            {
                Items = new List<QuotaRelationModel>(),
                TotalCount = _relationsRepository.GetListCount(dbRequest)
            };

            if (result.TotalCount == 0)
            {
                return result;
            }

            var relations = _relationsRepository.GetList(dbRequest).ToList();
            var ownerIds = relations.Where(x => x.OwnerId.HasValue).Select(x => x.OwnerId.Value).Distinct().ToList();

            // Stays null when no relation on the page has an owner. MapQuotaRelationModel reads it
            // only for rows with an OwnerId, so in that case it is never touched.
            Dictionary<long, User> users = null;

            if (ownerIds.Any())
            {
                users = _userService.GetByIds(ownerIds).ToDictionary(x => x.Id);
            }

            result.Items = relations.Select(x => MapQuotaRelationModel(x, users)).ToList();

            return result;
        }

        /// <summary>
        /// Maps "evbera" to 0 and "desc" to 1, ignoring case. Empty, whitespace or any other text
        /// gives null, which leaves the order to the repository.
        /// </summary>
        private static int? MapSortDirection(string sortDirection)
        {
            if (string.IsNullOrWhiteSpace(sortDirection))
            {
                return null;
            }

            if (string.Equals(sortDirection, "evbera", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            if (string.Equals(sortDirection, "desc", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            return null;
        }

        /// <summary>
        /// Adds a relation by entity type and id after CheckQuotaRelations. Unlike the model
        /// overload, it does not look for an existing relation first. User relations go to the user
        /// quota service with false as the last argument.
        /// </summary>
        public void Add(EntityTypes entityType, long entityId, long quotaId, User user)
        {
            CheckQuotaRelations(entityType, entityId, quotaId, user);

            if (entityType == EntityTypes.User)
            {
                _userQuotaService.SetUserQuotaRelation(entityId, quotaId, false);
                return;
            }

            _relationsRepository.Add(entityId, entityType, quotaId);
        }

        public void Add(QuotaRelationAddModel relation, User user)
        {
            ArgumentNullException.ThrowIfNull(relation);
            ArgumentNullException.ThrowIfNull(user);

            var quotaEntityRelation = PrepareQuotaRelations(relation, user, true);

            if (quotaEntityRelation.EntityType == EntityTypes.User)
            {
                _userQuotaService.SetUserQuotaRelation(quotaEntityRelation.EntityId, quotaEntityRelation.QuotaId, false);
                return;
            }

            _relationsRepository.Add(quotaEntityRelation.EntityId, quotaEntityRelation.EntityType, quotaEntityRelation.QuotaId);
        }

        /// <summary>
        /// Works as an upsert after validation. For users, the user quota service is told whether
        /// the repository found a relation. For other types, the repository row is updated if
        /// GetByEntityId found one and added otherwise.
        /// </summary>
        public void Update(EntityTypes entityType, long entityId, long quotaId, User user)
        {
            CheckQuotaRelations(entityType, entityId, quotaId, user);

            var existingRelation = _relationsRepository.GetByEntityId(entityType, entityId);

            if (entityType == EntityTypes.User)
            {
                _userQuotaService.SetUserQuotaRelation(entityId, quotaId, existingRelation != null);
                return;
            }

            if (existingRelation != null)
            {
                _relationsRepository.Update(entityId, entityType, quotaId);
            }
            else
            {
                _relationsRepository.Add(entityId, entityType, quotaId);
            }
        }

        /// <summary>
        /// Resolves the entity's customer by type and requires it to equal the quota's customer. An
        /// entity that is not found yields customer 0, which then fails the comparison against any
        /// quota of a nonzero customer. Types other than the four listed throw before any access
        /// check.
        /// </summary>
        private void CheckQuotaRelations(EntityTypes entityType, long entityId, long quotaId, User user)
        {
            var quota = _userQuotaService.Get(quotaId);

            if (quota == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 57004, "NotFoundQuota");
            }

            int customerId = entityType switch
            {
                EntityTypes.Directory => _directoryService.GetDirectory(entityId)?.CustomerId ?? 0,
                EntityTypes.Role => _roleService.GetRole(entityId)?.CustomerId ?? 0,
                EntityTypes.Room => _directoryService.GetDirectory(entityId)?.CustomerId ?? 0,
                EntityTypes.User => _userService.GetByIds(new List<long> { entityId }).FirstOrDefault()?.CustomerId ?? 0,
                _ => throw new ApiException(ApiStatusCode.BadRequest, 51006)
            };

            // A null user skips the scope check, but the customer comparison and the summary
            // storage check still run.
            if (user != null && !_customerScopeAccessService.HasAccess(user, customerId))
            {
                throw new ApiException(ApiStatusCode.Forbidden, 51006, "NoRights");
            }

            if (customerId != quota.CustomerId)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 57011, "NoEqualsCustomers");
            }

            ValidateSummaryStorage(entityType, entityId, quota, customerId);
        }

        /// <summary>
        /// Throws only for a role, and only when all of these hold: the quota's storage id is above
        /// 0, the customer's settings use summary quota rules, and the repository reports a
        /// conflict for that role and storage. Missing customer settings make the rule comparison
        /// false, so the check is skipped.
        /// </summary>
        private void ValidateSummaryStorage(EntityTypes entityType, long entityId, UserQuota quota, int customerId)
        {
            if (entityType == EntityTypes.Role && quota.StorageId > 0
                && _customerSettingsService.Get(customerId)?.QuotaRules == QuotaRules.Summary
                && _relationsRepository.HasSummaryStorageConflictForRole(entityId, quota.StorageId.Value))
            {
                throw new ApiException(ApiStatusCode.BadRequest, 57012, "ConflictingSummaryStorages");
            }
        }

        /// <summary>
        /// Resolves the entity from the URL without the duplicate check, then writes it. User
        /// relations pass true to the user quota service. Other types call the repository's Update
        /// directly, without first looking for a row.
        /// </summary>
        public void Update(QuotaRelationAddModel relation, User user)
        {
            ArgumentNullException.ThrowIfNull(relation);
            ArgumentNullException.ThrowIfNull(user);

            var quotaEntityRelation = PrepareQuotaRelations(relation, user);

            if (quotaEntityRelation.EntityType == EntityTypes.User)
            {
                _userQuotaService.SetUserQuotaRelation(quotaEntityRelation.EntityId, quotaEntityRelation.QuotaId, true);
                return;
            }

            _relationsRepository.Update(quotaEntityRelation.EntityId, quotaEntityRelation.EntityType, quotaEntityRelation.QuotaId);
        }

        /// <summary>
        /// Validates the model and returns the entity together with the quota id to link. The quota
        /// is either an existing QuotaId or a new Quota definition. When both are given, the new
        /// quota is created and its id replaces QuotaId. Every check that can throw runs before the
        /// new quota is added, so a rejected request creates no quota.
        /// </summary>
        private QuotaEntityRelation PrepareQuotaRelations(QuotaRelationAddModel relation, User user, bool checkRelationExists = false)
        {
            if (!_customerScopeAccessService.HasAccess(user, relation.CustomerId))
            {
                throw new ApiException(ApiStatusCode.Forbidden, 51006, "NoRights");
            }

            if (!relation.QuotaId.HasValue && relation.Quota == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 57004, "NotFoundQuota");
            }

            if (relation.QuotaId != null)
            {
                var quota = _userQuotaService.Get(relation.QuotaId.Value);

                if (quota == null)
                {
                    throw new ApiException(ApiStatusCode.BadRequest, 57004, "NotFoundQuota");
                }

                // A quota belonging to another customer is reported as NoRights, not as a customer
                // mismatch.
                if (quota.CustomerId != relation.CustomerId)
                {
                    throw new ApiException(ApiStatusCode.BadRequest, 51006, "NoRights");
                }
            }

            // Each resolver parses its own URL pattern, loads the entity and rejects it if it
            // belongs to a customer other than relation.CustomerId.
            var quotaEntityRelation = relation.EntityType switch
            {
                EntityTypes.Directory => GetDirectoryRelation(relation),
                EntityTypes.Role => GetRoleRelation(relation),
                EntityTypes.Room => GetRoomRelation(relation),
                EntityTypes.User => GetUserRelation(relation),
                _ => throw new ApiException(ApiStatusCode.BadRequest, 51006)
            };

            var existingRelation = _relationsRepository.GetByEntityId(quotaEntityRelation.EntityType, quotaEntityRelation.EntityId);

            // Only Add passes checkRelationExists. A second Add for the same entity therefore
            // fails with 57005, while Update goes ahead.
            if (checkRelationExists && existingRelation != null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 57005, "QuotaRelationExists");
            }

            // Falls back to 0 when only a new quota is given; that value is replaced once the
            // quota is created below.
            quotaEntityRelation.QuotaId = relation.QuotaId ?? 0;

            if (relation.QuotaId != null)
            {
                // The summary storage check runs only for an existing quota. A quota created below
                // is never passed to it.
                ValidateSummaryStorage(quotaEntityRelation.EntityType, quotaEntityRelation.EntityId, _userQuotaService.Get(relation.QuotaId.Value), relation.CustomerId);
            }

            if (relation.Quota != null)
            {
                // Only a size of exactly 0 is rejected here; any other value is passed on to the
                // user quota service.
                if (relation.Quota.Size == 0)
                {
                    throw new ApiException(ApiStatusCode.BadRequest, 57002, "ZeroQuotaSize");
                }

                if (string.IsNullOrWhiteSpace(relation.Quota.Name))
                {
                    throw new ApiException(ApiStatusCode.BadRequest, 57001, "ZeroQuotaSize");
                }

                var quota = _userQuotaService.Add(new UserQuota
                {
                    CustomerId = relation.CustomerId,
                    Name = relation.Quota.Name,
                    Size = relation.Quota.Size
                });

                quotaEntityRelation.QuotaId = quota.Id;
            }

            return quotaEntityRelation;
        }

        /// <summary>
        /// Removes the entity's relation after a scope check on the entity's customer. As in
        /// CheckQuotaRelations, a missing entity yields customer 0, which is passed to HasAccess as
        /// it is. User relations are also deleted through the repository here, not through the user
        /// quota service.
        /// </summary>
        public void Delete(EntityTypes entityType, long entityId, User user)
        {
            ArgumentNullException.ThrowIfNull(user);

            var customerId = entityType switch
            {
                EntityTypes.Directory => _directoryService.GetDirectory(entityId)?.CustomerId ?? 0,
                EntityTypes.Role => _roleService.GetRole(entityId)?.CustomerId ?? 0,
                EntityTypes.Room => _directoryService.GetDirectory(entityId)?.CustomerId ?? 0,
                EntityTypes.User => _userService.GetByIds(new List<long> { entityId }).FirstOrDefault()?.CustomerId ?? 0,
                _ => throw new ApiException(ApiStatusCode.BadRequest, 51006)
            };

            if (!_customerScopeAccessService.HasAccess(user, customerId))
            {
                throw new ApiException(ApiStatusCode.Forbidden, 51006, "NoRights");
            }

            _relationsRepository.Delete(entityType, entityId);
        }

        /// <summary>
        /// A /common URL resolves to the customer's common directory; any other URL must carry a
        /// section name and a numeric id. The returned id is that of the directory found, so for
        /// /common it comes from the lookup, not from the URL.
        /// </summary>
        private QuotaEntityRelation GetDirectoryRelation(QuotaRelationAddModel relation)
        {
            DocumentDirectoryDataModel dataModel;

            if (CommonDirectoryRegex.IsMatch(relation.Url))
            {
                dataModel = _directoryService.GetCommonTypeDirectory(relation.CustomerId);
            }
            else
            {
                var match = DirectoryRegex.Match(relation.Url);

                if (!match.Success)
                {
                    throw new ApiException(ApiStatusCode.BadRequest, 57006, "QuotaRelationInvalidUrl");
                }

                // A digit run beyond the range of long makes long.Parse throw OverflowException
                // rather than an ApiException.
                var id = long.Parse(match.Groups[1].Value);

                dataModel = _directoryService.GetDirectory(id);
            }

            if (dataModel == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 57007, "NotFoundDirectory");
            }

            if (relation.CustomerId != dataModel.CustomerId)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 57011, "NoEqualsCustomers");
            }

            return new QuotaEntityRelation
            {
                EntityId = dataModel.Id,
                EntityType = EntityTypes.Directory
            };
        }

        /// <summary>
        /// Parses the role id from the URL, checks that the role exists and belongs to the
        /// request's customer, and returns the parsed id.
        /// </summary>
        private QuotaEntityRelation GetRoleRelation(QuotaRelationAddModel relation)
        {
            var match = RoleRegex.Match(relation.Url);

            if (!match.Success)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 57006, "QuotaRelationInvalidUrl");
            }

            var id = long.Parse(match.Groups[1].Value);

            var dataModel = _roleService.GetRole(id);

            if (dataModel == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 57008, "NotFoundRole");
            }

            if (relation.CustomerId != dataModel.CustomerId)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 57011, "NoEqualsCustomers");
            }

            return new QuotaEntityRelation
            {
                EntityId = id,
                EntityType = EntityTypes.Role
            };
        }

        private QuotaEntityRelation GetRoomRelation(QuotaRelationAddModel relation)
        {
            var match = RoomsRegex.Match(relation.Url);

            if (!match.Success)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 57006, "QuotaRelationInvalidUrl");
            }

            var id = long.Parse(match.Groups[1].Value);

            // Rooms are fetched as directories using the same id.
            var dataModel = _directoryService.GetDirectory(id);

            if (dataModel == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 57009, "NotFoundRoom");
            }

            if (relation.CustomerId != dataModel.CustomerId)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 57011, "NoEqualsCustomers");
            }

            return new QuotaEntityRelation
            {
                EntityId = id,
                EntityType = EntityTypes.Room
            };
        }

        /// <summary>
        /// Parses the profile id from the URL and loads that single user, requiring the user to
        /// exist and belong to the request's customer.
        /// </summary>
        private QuotaEntityRelation GetUserRelation(QuotaRelationAddModel relation)
        {
            var match = UserRegex.Match(relation.Url);

            if (!match.Success)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 57006, "QuotaRelationInvalidUrl");
            }

            var id = long.Parse(match.Groups[1].Value);

            var dataModel = _userService.GetByIds(new List<long> { id }).FirstOrDefault();

            if (dataModel == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 57010, "NotFoundUser");
            }

            if (relation.CustomerId != dataModel.CustomerId)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 57011, "NoEqualsCustomers");
            }

            return new QuotaEntityRelation
            {
                EntityId = id,
                EntityType = EntityTypes.User
            };
        }

        /// <summary>
        /// Builds a list item from the joined repository row. Owner is set only when the row has an
        /// OwnerId and that user came back from the lookup. The URL is built from the message
        /// settings according to the entity type, and any other type gets an empty string.
        /// </summary>
        private QuotaRelationModel MapQuotaRelationModel(QuotaEntityRelationExtended quota, Dictionary<long, User> users)
        {
            var model = new QuotaRelationModel
            {
                Quota = new CatalogValue
                {
                    Name = quota.QuotaName,
                    Id = quota.QuotaId
                },
                QuotaSize = quota.QuotaSize,
                Entity = new CatalogValue
                {
                    Name = quota.EntityName,
                    Id = quota.EntityId,
                    Type = (int)quota.EntityType
                }
            };

            if (quota.OwnerId != null && users.TryGetValue(quota.OwnerId.Value, out var user))
            {
                model.Owner = new CatalogValue
                {
                    Id = user.Id,
                    Name = user.Name
                };
            }

            model.Url = quota.EntityType switch
            {
                EntityTypes.User => UserActionsHelper.GetProfileUrl(_messageSettingsService, quota.EntityId),
                EntityTypes.Directory => UserActionsHelper.GetFolderUrl(_messageSettingsService, quota.EntityId),
                EntityTypes.Role => UserActionsHelper.GetRoleUrl(_messageSettingsService, quota.EntityId),
                EntityTypes.Room => UserActionsHelper.GetRoomsUrl(_messageSettingsService, quota.EntityId),
                _ => string.Empty
            };

            return model;
        }
    }
}
