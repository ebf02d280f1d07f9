/*
 * Feeds the user history filters with a paged list of users and a paged list of user action types,
 * each with a matching count. User lookups pass the security settings' CanLikeSearch flag to the
 * repository along with the query. The user count is cached in the shared counter cache under a
 * users_ key. The action type count is not cached and is taken by listing the types again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Auth.Entities;
using Storage.Server.Common;
using Storage.Server.Services;
using Storage.Server.Services.UserActions;

namespace Storage.Server.Controllers.Services.Impl;

/// <inheritdoc cref="IUserHistoryFiltersService"/>
public sealed class UserHistoryFiltersService : IUserHistoryFiltersService
{
    private readonly ICache<string, CounterContainer> _counterCache;
    private readonly IUserRepository _usersRepository;
    private readonly ISecuritySettings _securitySettings;
    private readonly IUserActionService _userActionService;

    public UserHistoryFiltersService(ICache<string, CounterContainer> counterCache,
                                     IUserRepository usersRepository,
                                     ISecuritySettings securitySettings,
                                     IUserActionService userActionService)
    {
        _counterCache = counterCache;
        _usersRepository = usersRepository;
        _securitySettings = securitySettings;
        _userActionService = userActionService;
    }

    /// <inheritdoc />
    public IEnumerable<CatalogValue> GetUsersFilter(IEnumerable<int> customerIds, int count, int offset, string query)
    {
        // customerIds is enumerated with ToList directly, so it must be non-null here, unlike in
        // GetUsersFilterCount.
        var filterUsers = _usersRepository.Get(new UserListConditions
        {
            CustomerIds = customerIds.ToList(),
            Offset = offset,
            Count = count,
            Query = query,
            CanLikeSearch = _securitySettings.CanLikeSearch,
        });

        // Items carry only Id and Name; Count is left unset.
        return filterUsers.Select(x => new CatalogValue
        {
            Id = x.Id,
            Name = x.Name,
        });
    }

    /// <inheritdoc />
    public int GetUsersFilterCount(IEnumerable<int> customerIds, string query)
    {
        // The key joins ids in caller order with the query; a null query and an empty one share an
        // entry.
        var key = "users_" + string.Join("_", customerIds ?? Array.Empty<int>()) + "_" + query;
        if (_counterCache.IsExists(key))
            return _counterCache[key].Count;

        // The count uses the same conditions as the list apart from paging, so it gives the total
        // the list pages through.
        var allUsersCount = _usersRepository.Count(new UserListConditions
        {
            CustomerIds = customerIds?.ToList(),
            Query = query,
            CanLikeSearch = _securitySettings.CanLikeSearch,
        });

        var result = new CounterContainer
        {
            Count = allUsersCount,
        };
        _counterCache.SetValue(key, result);
        return result.Count;
    }

    /// <inheritdoc />
    public IEnumerable<CatalogValue> GetUserActionsFilter(int count, int offset, string query, string culture)
    {
        return _userActionService.ListOfUserActionTypes(count, offset, query, culture)
                                 .Select(x => new CatalogValue { Id = x.Id, Name = x.Name })
                                 .ToList();
    }

    /// <inheritdoc />
    public int GetUserActionsFilterCount(string query, string culture)
    {
        // The count is the number of action types returned when asking for up to 10000 items from
        // offset 0, with the same query and culture as the list.
        return _userActionService.ListOfUserActionTypes(10000, 0, query, culture).Count;
    }
}
