/*
 * Serves the lists and counts behind the user and user-action filters of the history views. User
 * lists come from the user repository, filtered by customers and a query, with the security
 * setting's CanLikeSearch passed through. User counts are cached by customer ids and query.
 * User-action types come from the user action service, localized by culture, and are projected to
 * id/name catalog values.
 */
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal.Auth;
using Storage.Server.Services;
using Storage.Server.Contracts.Models;
using Storage.Server.Common;
using Storage.Server.Services.UserActions;

namespace Storage.Server.Controllers.Services
{
    public class UserHistoryFiltersService : IUserHistoryFiltersService
    {
        private readonly ICache<string, CounterContainer> _counterCache;
        private readonly IUserRepository _usersRepository;        
        private readonly ISecuritySettings _securitySettings;
        private readonly IUserActionService _userActionService;

        public UserHistoryFiltersService(
            ICache<string, CounterContainer> counterCache,
            IUserRepository usersRepository,
            ISecuritySettings securitySettings,
            IUserActionService userActionService)
        {
            _counterCache = counterCache;
            _usersRepository = usersRepository;            
            _securitySettings = securitySettings;
            _userActionService = userActionService;
        }

        /// <summary>
        /// customerIds must not be null here, because ToList throws on null, unlike in
        /// GetUsersFilterCount.
        /// </summary>
        public IEnumerable<CatalogValue> GetUsersFilter(IEnumerable<int> customerIds, int count, int offset, string query)
        {
            var users = _usersRepository.Get(new UserListConditions
            {
                CustomerIds = customerIds.ToList(),
                Offset = offset,
                Count = count,
                Query = query,
                CanLikeSearch = _securitySettings.CanLikeSearch
            });

            // The projection is lazy: the Select runs when the caller enumerates the result.
            return users.Select(x => new CatalogValue
            {
                Id = x.Id,
                Name = x.Name
            });
        }

        public int GetUsersFilterCount(IEnumerable<int> customerIds, string query)
        {
            // The key joins ids and query; for example, ids [1,2] with query "ab" give
            // "users_1_2_ab". Null and empty id lists share a key. Once stored, a count is served
            // from the cache without querying the repository, and this class never removes it.
            var key = $"users_{string.Join("_", customerIds ?? new int[0])}_{query}";
            if (_counterCache.IsExists(key)) return _counterCache[key].Count;            
            var count = _usersRepository.Count(new UserListConditions 
            {
                CustomerIds = customerIds?.ToList(),
                Query = query,
                CanLikeSearch = _securitySettings.CanLikeSearch
            });
            var counter = new CounterContainer { Count = count };
            _counterCache.SetValue(key, counter);
            return counter.Count;
        }

        public IEnumerable<CatalogValue> GetUserActionsFilter(int count, int offset, string query, string culture)
        {
            // ToList materializes the projection before returning.
            return _userActionService.ListOfUserActionTypes(count, offset, query, culture).Select(x => new CatalogValue
            {
                Id = x.Id,
                Name = x.Name
            }).ToList();
        }

        public int GetUserActionsFilterCount(string query, string culture)
        {
            // Counts by fetching a single page with count 10000 and offset 0, so the result is the
            // size of that page.
            return _userActionService.ListOfUserActionTypes(10000, 0, query, culture).Count;
        }
    }
}
