using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Auth.Entities;
using Storage.Server.Services;
using Storage.Server.Services.UserActions;
using Storage.Server.Common;

namespace Storage.Server.Controllers.Services.Impl
{
    /// <summary>
    /// Сервис для фильтров на странице истории
    /// </summary>
    public sealed class UserHistoryFiltersService : IUserHistoryFiltersService
    {
        private readonly ICache<string, CounterContainer> _counterCache;
        private readonly IUserRepository _usersRepository;
        private readonly ISecuritySettings _securitySettings;
        private readonly IUserActionService _userActionService;

        /// <summary>
        /// конструктор
        /// </summary>
        public UserHistoryFiltersService(ICache<string, CounterContainer> counterCache,
            IUserRepository usersRepository, ISecuritySettings securitySettings,
            IUserActionService userActionService)
        {
            _counterCache = counterCache;
            _usersRepository = usersRepository;
            _securitySettings = securitySettings;
            _userActionService = userActionService;
        }

        /// <summary>
        /// Получить список пользователей
        /// </summary>
        /// <param name="customerIds">Список заказчиков, в которых хотим искать пользователей</param>
        /// <param name="count">Количество записей, которые вернет метод</param>
        /// <param name="offset">Смещение</param>
        /// <param name="query">Строка с запросом</param>
        /// <returns></returns>
        public IEnumerable<CatalogValue> GetUsersFilter(IEnumerable<int> customerIds, int count, int offset, string query)
        {
            // CanLikeSearch is read from settings on every call, so a change in settings takes
            // effect here at once. The count key below does not include this setting, so a cached
            // count can come from the other setting.
            var users = _usersRepository.Get(new UserListConditions
            {
                CustomerIds = customerIds?.ToList(),
                Offset = offset,
                Count = count,
                Query = query,
                CanLikeSearch = _securitySettings.CanLikeSearch
            });

            return users.Select(x => new CatalogValue
            {
                Id = x.Id,
                Name = x.Name
            });;
        }

        /// <summary>
        /// Получить общее количество пользователей с учетом фильтра, для построения паджинатора
        /// </summary>
        /// <param name="customerIds">Список заказчиков, в которых хотим искать пользователей</param>
        /// <param name="query">Строка с запросом</param>
        /// <returns></returns>
        public int GetUsersFilterCount(IEnumerable<int> customerIds, string query)
        {
            // The key holds the customer ids in the order given, and the query text exactly as
            // passed. A null query and an empty query share one entry.
            var key = $"users_{string.Join("_", customerIds ?? Array.Empty<int>())}_{query}";
            if (_counterCache.IsExists(key))
            {
                return _counterCache[key].Count;
            }

            // Offset and count are left unset, so the total covers all matching users and can be
            // used for paging.
            var count = _usersRepository.Count(new UserListConditions
            {
                CustomerIds = customerIds != null ? customerIds.ToList() : null,
                Query = query,
                CanLikeSearch = _securitySettings.CanLikeSearch
            });
            var container = new CounterContainer
            {
                Count = count
            };
            _counterCache.SetValue(key, container);

            return container.Count;
        }

        /// <summary>
        /// Получить типы действий
        /// </summary>
        /// <param name="count"></param>
        /// <param name="offset"></param>
        /// <param name="query"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public IEnumerable<CatalogValue> GetUserActionsFilter(int count, int offset, string query, string culture)
        {
            return _userActionService.ListOfUserActionTypes(count, offset, query, culture)
                .Select(x => new CatalogValue
                {
                    Id = x.Id,
                    Name = x.Name
                })
                .ToList();
        }

        /// <summary>
        /// Получить количество типов действий
        /// </summary>
        /// <param name="query"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public int GetUserActionsFilterCount(string query, string culture)
        {
            // The total is the size of a list fetched with a cap of 10000, so it can never be more
            // than 10000. It is not cached, so every call fetches the list again.
            return _userActionService.ListOfUserActionTypes(10000, 0, query, culture).Count;
        }
    }
}
