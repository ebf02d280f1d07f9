/*
 * Runs one search string against users and roles, wraps each hit in a GroupSearchResponse tagged
 * User or Role, and caches the combined list per search text, access flag and user. Search checks
 * its input and builds the cache key. On a cache hit it returns the stored list. On a miss it
 * queries the user service and then the customers service, and stores users first followed by
 * roles. Dispose releases the cache.
 */
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;

using Storage.Server.Services.Customers.Entities;
using Storage.Server.Services.Customers;
using Storage.Server.Services.SearchServices.Enitites;
using Storage.Server.Services.SearchServices;
using Storage.Server.Services.Users;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;

using UserListConditions = Storage.Server.Dal.Auth.Entities.UserListConditions;

namespace Storage.Server.Services.Impl.SearchServices
{
    public sealed class CombinedSearchService
        : ICombinedSearchService, IDisposable
    {
        private readonly IUserService _userService;
        private readonly ICustomersService _customersService;
        private readonly Cache<string, List<GroupSearchResponse>> _searchCache;

        /// <summary>
        /// Passed to the Cache constructor as its only argument, so the unit is whatever Cache
        /// expects.
        /// </summary>
        private readonly int _cacheLifeTime = 4;

        public CombinedSearchService(
            [NotNull] IUserService userService,
            [NotNull] ICustomersService customersService)
        {
            _userService = userService;
            _customersService = customersService;
            _searchCache = new Cache<string, List<GroupSearchResponse>>(_cacheLifeTime);
        }

        public IEnumerable<GroupSearchResponse> Search(
            CombinedSearchRequest request,
            Contracts.Models.User user)
        {
            if (user == null)
                throw new ApiException(ApiStatusCode.Status400, "User is null");
            if (request == null)
                throw new ApiException(ApiStatusCode.Status400, "Request is null");
            // Blank or whitespace text returns an empty result without calling either service or
            // reading or writing the cache.
            if (string.IsNullOrWhiteSpace(request.Like))
                return Array.Empty<GroupSearchResponse>();

            var cacheKey = MakeRequestCacheKey(request, user);

            // A null from the cache indexer is treated as a miss.
            var results = _searchCache[cacheKey];
            if (results != null)
                return results;

            var users = _userService.Search(new UserListConditions
            {
                Query = request.Like
            }, user);

            var usersResults = users.Select(u => new GroupSearchResponse
            {
                Type = GroupSearchType.User,
                Data = u
            }).ToList();

            var roles = _customersService.GetAvailableRoles(user, new GetAvailableRolesRequest
            {
                Like = request.Like,
                ByAccess = request.ByAccess
            });

            var rolesResults = roles.Select(r => new GroupSearchResponse
            {
                Type = GroupSearchType.Role,
                Data = r
            }).ToList();

            // The same list instance is stored and returned, so later cache hits hand out that
            // same object.
            var resultss = usersResults.Concat(rolesResults).ToList();
            _searchCache[cacheKey] = resultss;

            return resultss;
        }

        private static string MakeRequestCacheKey(CombinedSearchRequest request, Contracts.Models.User user)
        {
            // Like is upper-cased only in the key, so "ann" and "Ann" for user 7 share a key that
            // starts with "ANN:" and ends with ":7", while the services still receive the text as
            // typed.
            return $"{request.Like.ToUpperInvariant()}:{request.ByAccess.ToString()}:{user.Id}";
        }

        public void Dispose()
        {
            _searchCache?.Dispose();
        }
    }
}
