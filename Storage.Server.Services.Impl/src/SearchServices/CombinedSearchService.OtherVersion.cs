/*
 * Runs a combined search for a user over users and roles and caches each answer per query, access
 * flag and user. An empty query returns an empty array at once. Otherwise the cache is checked
 * first. On a miss, both services are queried, the hits are wrapped into GroupSearchResponse
 * items, and the list is stored under the request key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth.Entities;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Customers.Entities;
using Storage.Server.Services.SearchServices;
using Storage.Server.Services.SearchServices.Enitites;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.SearchServices;

public sealed class CombinedSearchService : ICombinedSearchService
{
    private readonly IUserService _userService;
    private readonly ICustomersService _customersService;

    private readonly ICache<string, List<GroupSearchResponse>> _searchCache;
    /// <summary>
    /// Passed to the Cache constructor as its lifetime; the unit is defined by Cache.
    /// </summary>
    private readonly int _cacheLifeTime = 4;

    public CombinedSearchService(
        IUserService userService,
        ICustomersService customersService)
    {
        _userService = userService;
        _customersService = customersService;
        _searchCache = new Cache<string, List<GroupSearchResponse>>(_cacheLifeTime);
    }

    public IEnumerable<GroupSearchResponse> Search(CombinedSearchRequest request, User user)
    {
        if (user is null) throw new ApiException(Common.Consts.ApiStatusCode.BadRequest, "User is null");
        if (request is null) throw new ApiException(Common.Consts.ApiStatusCode.BadRequest, "Request is null");
        // A blank query never reaches the cache or the services.
        if (string.IsNullOrWhiteSpace(request.Like)) return Array.Empty<GroupSearchResponse>();

        // Calls with the same query, ByAccess and user id build the same key, so they share one
        // cache entry.
        var requestCacheKey = MakeRequestCacheKey(request, user);
        var cached = _searchCache[requestCacheKey];
        // A miss gives null here and falls through to a fresh search.
        if (cached != null) return cached;

        var foundUsers = _userService.Search(new UserListConditions { Query = request.Like }, user);
        var users = foundUsers
            .Select(u =>
                new GroupSearchResponse
                {
                    Type = GroupSearchType.User,
                    Data = u
                }).ToList();
        var roles = _customersService.GetAvailableRoles(user, new GetAvailableRolesRequest
        {
            Like = request.Like,
            ByAccess = request.ByAccess
        });
        var userGroups = roles.Select(r =>
            new GroupSearchResponse
            {
                Type = GroupSearchType.Role,
                Data = r
            }).ToList();

        // User hits come first and role hits follow, each group in the order its service returned
        // it.
        var finalResults = users.Concat(userGroups).ToList();
        _searchCache[requestCacheKey] = finalResults;
        return finalResults;
    }

    private static string MakeRequestCacheKey(CombinedSearchRequest request, User user)
    {
        // Like is upper-cased with invariant culture, so "abc" and "ABC" hit the same entry;
        // ByAccess and user id keep different users and modes apart.
        return $"{request.Like.ToUpperInvariant()}:{request.ByAccess.ToString()}:{user.Id}";
    }
}
