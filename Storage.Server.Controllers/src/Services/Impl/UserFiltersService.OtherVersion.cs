/*
 * Builds the option lists for user-list filters (customers, email status, gender, positions,
 * quotas, roles, supervisors, user status and user type) as CatalogValue items of id, display name
 * and count. Paged list methods pass customer scope, page size, offset and search text through to
 * the customer, position, quota, role and repository services and project their results. The
 * matching count methods, and the gender and user-type per-value counts, share one counter cache:
 * each builds a string key from its inputs, returns the cached count on a hit, and on a miss
 * computes it and stores it. Fixed-value filters always return every known value, using 0 when the
 * source reports none.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Auth.Entities;
using Storage.Server.Dal.Profile;
using Storage.Server.Dal.Profile.Entities;
using Storage.Server.Dal.UserQuotas.Entities;
using Storage.Server.Dal.Users;
using Storage.Server.Services;
using Storage.Server.Services.Customers;
using Storage.Server.Services.UserQuotas;
using Storage.Server.Services.Users;

namespace Storage.Server.Controllers.Services.Impl
{
    /// <summary>
    /// Сервис фильтров для пользователей
    /// </summary>
    public sealed class UserFiltersService : IUserFiltersService
    {
        private readonly IRoleService _roleService;
        private readonly IProfileFiltersRepository _profileFiltersRepository;
        private readonly ICustomersService _customersService;
        private readonly IUserQuotaService _userQuotaService;
        private readonly IUserPositionsService _userPositionsService;
        /// <summary>
        /// Shared by all count lookups in this class; key prefixes such as "customers_",
        /// "user_gender_", "positions_normalized_", "quotas_", "roles_", "supervizor_" and the
        /// user-type name keep the different filters' entries apart within it.
        /// </summary>
        private readonly ICache<string, CounterContainer> _counterCache;
        private readonly IUserRepository _userRepository;

        /// <summary>
        /// конструктор
        /// </summary>
        public UserFiltersService(IRoleService roleService,
            IProfileFiltersRepository profileFiltersRepository, ICustomersService customersService,
            IUserQuotaService userQuotaService, ICache<string, CounterContainer> counterCache, IUserPositionsService userPositionsService,
            IUserRepository userRepository)
        {
            _roleService = roleService;
            _profileFiltersRepository = profileFiltersRepository;
            _customersService = customersService;
            _userQuotaService = userQuotaService;
            _counterCache = counterCache;
            _userPositionsService = userPositionsService;
            _userRepository = userRepository;
        }

        /// <summary>
        /// Получить фильтр для заказчиков
        /// </summary>
        /// <param name="customerIds">список id заказчиков</param>
        /// <param name="count"> количество </param>
        /// <param name="offset"> отступ</param>
        /// <param name="like"> параметр фильтрации по наименованию</param>
        /// <returns></returns>
        public IEnumerable<CatalogValue> GetCustomerFilter(ICollection<int> customerIds, int count, int offset, string like)
        {
            // Paging and the name filter are applied by the customers service; this method only
            // maps the returned page.
            var customers = _customersService.GetByFilters(customerIds, count, offset, like);

            // When no customers come back, control skips the loop and falls through to the shared
            // empty array below.
            if (customers.FastAny())
            {
                var result = new List<CatalogValue>();
                foreach (var customerInfo in customers)
                {
                    // Each item's count comes from a separate UserCountByCustomer call per
                    // customer, and a null answer becomes 0, so a page of 20 customers makes 20
                    // extra calls.
                    result.Add(new CatalogValue
                    {
                        Id = customerInfo.Id,
                        Name = customerInfo.Title,
                        Count = _customersService.UserCountByCustomer(customerInfo.Id)?.Count ?? 0
                    });
                }

                return result;
            }

            return Array.Empty<CatalogValue>();
        }

        /// <summary>
        /// Получить количество для фильтра по заказчикам
        /// </summary>
        /// <param name="customerIds">список id заказчиков</param>
        /// <param name="like"> параметр фильтрации по наименованию</param>
        /// <returns></returns>
        public int GetCustomerFilterCount(ICollection<int> customerIds, string like)
        {
            // Ids are joined in the order given, so {1,2} and {2,1} give different keys; null ids
            // and an empty list both give "customers__" plus the search text, for example
            // "customers__abc".
            var key = $"customers_{string.Join("_", customerIds ?? Array.Empty<int>())}_{like}";

            // On a hit the stored count is returned without calling the customers service at all.
            if (_counterCache.IsExists(key))
            {
                return _counterCache[key].Count;
            }

            var count = new CounterContainer
            {
                Count = _customersService.GetCount(customerIds, like)
            };
            // The container is stored before returning, so later calls with the same key read this
            // value instead of recounting.
            _counterCache.SetValue(key, count);

            return count.Count;
        }

        /// <summary>
        /// Получить фильтр email
        /// </summary>
        /// <param name="customerIds">Список id заказчиков</param>
        /// <returns></returns>
        public async Task<IEnumerable<CatalogValue>> GetEmailStatusFilterAsync(ICollection<int> customerIds)
        {
            // The repository returns status/count pairs; a status missing from that result gets a
            // count of 0 below rather than being dropped.
            var result = await _profileFiltersRepository.GetEmailActivationFilterAsync(customerIds).ConfigureAwait(false);
            
            // Both email states are always listed, in the order unconfirmed then confirmed, with
            // the enum value as the id.
            var values = new List<CatalogValue>(2)
            {
                new CatalogValue
                {
                    Name = "Неподтвержден",
                    Id = (long)EmailActivationStatus.Unconfirmed,
                    Count = result.FirstOrDefault(x => x.Entity == EmailActivationStatus.Unconfirmed)?.Count ?? 0
                },
                new CatalogValue
                {
                    Name = "Подтвержден",
                    Id = (long)EmailActivationStatus.Confirmed,
                    Count = result.FirstOrDefault(x => x.Entity == EmailActivationStatus.Confirmed)?.Count ?? 0
                }
            };

            return values;
        }

        /// <summary>
        /// Получить фильтр пола
        /// </summary>
        /// <param name="customerIds">список id заказчиков</param>
        /// <returns></returns>
        public Task<IEnumerable<CatalogValue>> GetGenderFilter(ICollection<int> customerIds)
        {
            // Work here is synchronous; the try turns any error from the counting calls into a
            // faulted task, so callers see it when they await rather than at the call.
            try
            {
                var values = new List<CatalogValue>(3)
                {
                    new CatalogValue
                    {
                        Name = "Не задан",
                        Count = FillGenderCount(customerIds, Gender.NotSpecified),
                        Id = (int)Gender.NotSpecified
                    },
                    new CatalogValue
                    {
                        Name = "Мужской",
                        Count = FillGenderCount(customerIds, Gender.Male),
                        Id = (int)Gender.Male
                    },
                    new CatalogValue
                    {
                        Name = "Женский",
                        Count = FillGenderCount(customerIds, Gender.Female),
                        Id = (int)Gender.Female
                    },
                };

                // The list is cast to the interface type so that Task.FromResult produces a Task
                // of IEnumerable and matches the return type.
                return Task.FromResult((IEnumerable<CatalogValue>)values);
            }
            catch (Exception ex)
            {
                // The original exception is carried inside the returned task.
                return Task.FromException<IEnumerable<CatalogValue>>(ex);
            }
        }

        /// <summary>
        /// Counts users of one gender within the customer scope, restricted to activated and
        /// blocked users, and caches the number per gender.
        /// </summary>
        private int FillGenderCount(ICollection<int> customerIds, Gender gender)
        {
            // The gender's numeric value ends the key, so each of the three genders has its own
            // entry; with ids {5,7} the key is "user_gender_5_7_" followed by that value.
            var key = $"user_gender_{string.Join("_", customerIds ?? Array.Empty<int>())}_{(int)gender}";
            if (_counterCache.IsExists(key))
            {
                return _counterCache[key].Count;
            }

            // Only the Activated and Blocked statuses are included, so users in any other status
            // do not contribute to the gender counts.
            var count = _userRepository.Count(new UserListConditions
            {
                CustomerIds = customerIds,
                Genders = new List<Gender> { gender },
                Statuses = new List<UserStatus>
                {
                    UserStatus.Activated,
                    UserStatus.Blocked
                }
            });

            // The count is stored under the same key that was checked above, so the next call for
            // this scope and gender is answered from the cache.
            _counterCache.SetValue(key, new CounterContainer
            {
                Count = count
            });

            return count;
        }

        /// <summary>
        /// Получить фильтр по должностям
        /// </summary>
        /// <param name="customerIds">список id заказчиков</param>
        /// <param name="count"> количество </param>
        /// <param name="offset"> отступ</param>
        /// <param name="like"> параметр фильтрации по наименованию</param>
        /// <returns></returns>
        public IEnumerable<CatalogValue> GetPositionFilter(ICollection<int> customerIds, int count, int offset, string like)
        {
            // Each position is reported with a count fixed at 1; paging, scope and name filtering
            // are done by the positions service.
            return _userPositionsService.List(customerIds, count, offset, like)
                .Select(x => new CatalogValue
                {
                    Id = x.Id,
                    Name = x.Position,
                    Count = 1
                });
        }

        /// <summary>
        /// Получить количество для фильтра по должностям
        /// </summary>
        /// <param name="customerIds">список id заказчиков</param>
        /// <param name="like"> параметр фильтрации по наименованию</param>
        /// <returns></returns>
        public int GetPositionFilterCount(ICollection<int> customerIds, string like)
        {
            // Sorting the ids first makes the key independent of their order: {3,1} and {1,3} both
            // become "1_3".
            var customers = customerIds?.OrderBy(x => x).ToArray() ?? Array.Empty<int>();
            // The "positions_normalized_" prefix keeps these sorted-id keys apart from other
            // entries in the shared cache.
            var key = $"positions_normalized_{string.Join("_", customers)}_{like}";
            if (_counterCache.IsExists(key))
            {
                return _counterCache[key].Count;
            }

            var count = new CounterContainer
            {
                Count = _userPositionsService.Count(customerIds, like)
            };
            _counterCache.SetValue(key, count);

            return count.Count;
        }

        /// <summary>
        /// Получить фильтр для квот
        /// </summary>
        /// <param name="customerIds"></param>
        /// <param name="count"></param>
        /// <param name="offset"></param>
        /// <param name="query"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public async Task<IEnumerable<CatalogValue>> GetQuotaFilterAsync(ICollection<int> customerIds, int count, int offset, string query, string culture)
        {
            // Paging, scope and the query are applied by the quota service; culture is used only
            // below to pick each quota's localized name.
            var quotas = await _userQuotaService.GetQuotaFilterAsync(customerIds, count, offset, query, true).ConfigureAwait(false);
            return quotas
                .Select(x => new CatalogValue
                {
                    Id = x.Entity.Id,
                    Name = x.Entity.GetLocalizedName(culture),
                    Count = x.Count
                });
        }

        /// <summary>
        /// Получить кол-во для фильтра квот
        /// </summary>
        /// <param name="query"></param>
        /// <param name="customers"></param>
        /// <returns></returns>
        public async Task<int> GetQuotaFilterCountAsync(string query, ICollection<int> customers)
        {
            // The key is a fixed-length hash rather than the raw inputs, see
            // GetQuotaFilterCountCacheKey.
            var key = GetQuotaFilterCountCacheKey(query, customers);
            if (_counterCache.IsExists(key))
            {
                return _counterCache[key].Count;
            }

            // Only reached on a cache miss; the total from the quota service is stored before it
            // is returned.
            var totalCount = await _userQuotaService.GetCountAsync(customers, query).ConfigureAwait(false);
            var container = new CounterContainer
            {
                Count = totalCount
            };
            _counterCache.SetValue(key, container);

            return container.Count;
        }

        /// <summary>
        /// Builds a canonical description of the inputs and hashes it, so equivalent inputs share
        /// one key and the key length does not grow with the number of customers or the query
        /// length.
        /// </summary>
        private static string GetQuotaFilterCountCacheKey(string query, ICollection<int> customers)
        {
            // A null query becomes the bare word "null", while a real query is prefixed with its
            // length, so the text "null" gives "value:4:null" and cannot collide with a missing
            // query.
            var queryPart = query == null
                ? "null"
                : $"value:{query.Length}:{query}";

            // Null and empty collections get distinct markers; otherwise ids are de-duplicated,
            // sorted and formatted with the invariant culture, so {3,1,3} becomes "1,3".
            var customersPart = customers == null
                ? "null"
                : customers.Count == 0
                    ? "empty"
                    : string.Join(",", customers
                        .Distinct()
                        .OrderBy(x => x)
                        .Select(x => x.ToString(CultureInfo.InvariantCulture)));

            // For query "ab" and customers {3,1,3} the raw key is
            // "query:value:2:ab;customers:1,3".
            var rawKey = $"query:{queryPart};customers:{customersPart}";
            // SHA-256 over the UTF-8 bytes gives 32 bytes, which Convert.ToHexString writes as 64
            // uppercase hex characters, so every key is "quotas_" plus 64 characters.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rawKey)));

            return $"quotas_{hash}";
        }

        /// <summary>
        /// Получить фильтр ролей
        /// </summary>
        /// <param name="customerIds">список id заказчиков</param>
        /// <param name="count"> количество </param>
        /// <param name="offset"> отступ</param>
        /// <param name="query"> параметр фильтрации по наименованию</param>
        /// <returns></returns>
        public IEnumerable<CatalogValue> GetRolesFilter(ICollection<int> customerIds, int count, int offset, string query)
        {
            // The total count returned through the out parameter is discarded here; totals come
            // from GetRolesFilterCount instead.
            var data = _roleService.GetPagedWithUsersCount(new GetRolesRequest
            {
                CustomerIds = customerIds,
                Count = count,
                Offset = offset,
                Query = query
            }, out _);

            // The count on each role comes from the role service's paired result, which pairs each
            // role with a user count.
            return data.Select(x => new CatalogValue
            {
                Id = x.Entity.Id,
                Name = x.Entity.Name,
                Count = x.Count
            });
        }

        /// <summary>
        /// Получить количество для фильтр ролей
        /// </summary>
        /// <param name="customerIds">список id заказчиков</param>
        /// <param name="query"> параметр фильтрации по наименованию</param>
        /// <returns></returns>
        public int GetRolesFilterCount(ICollection<int> customerIds, string query)
        {
            // Built like the customer key: ids in the given order, with null and empty both
            // producing "roles__" followed by the query.
            var key = $"roles_{string.Join("_", customerIds ?? Array.Empty<int>())}_{query}";

            if (_counterCache.IsExists(key))
            {
                return _counterCache[key].Count;
            }

            var count = new CounterContainer
            {
                Count = _roleService.GetCount(customerIds, query)
            };
            _counterCache.SetValue(key, count);

            return count.Count;
        }

        /// <summary>
        /// Получить фильтр руководителей
        /// </summary>
        /// <param name="customerIds">Список id заказчиков</param>
        /// <param name="count"> количество </param>
        /// <param name="offset"> отступ</param>
        /// <param name="like"> параметр фильтрации по наименованию</param>
        /// <returns></returns>
        public Task<IEnumerable<CatalogValue>> GetSupervisorFilter(ICollection<int> customerIds,
            int count, int offset, string like)
        {
            try
            {
                // Only this call runs inside the try; the Select below is deferred, so the mapping
                // runs when the caller enumerates the result.
                var supervizors = _userPositionsService.GetSupervizors(customerIds, count, offset, like);

                // Supervisor id, name and count are copied directly from the positions service's
                // result.
                var values = supervizors.Select(x => new CatalogValue
                {
                    Id = x.Id,
                    Name = x.Name,
                    Count = x.Count
                });

                // The lazy sequence itself is wrapped in a completed task.
                return Task.FromResult(values);
            }
            catch (Exception ex)
            {
                return Task.FromException<IEnumerable<CatalogValue>>(ex);
            }
        }

        /// <summary>
        /// Получить количество для фильтра по руководителям
        /// </summary>
        /// <param name="customerIds">список id заказчиков</param>
        /// <param name="like"> параметр фильтрации по наименованию</param>
        /// <returns></returns>
        public int GetSupervisorFilterCount(ICollection<int> customerIds, string like)
        {
            // Same key shape as the other count methods, with the "supervizor_" prefix; the
            // supervisor count itself comes from GetSupervizorListCount.
            var key = $"supervizor_{string.Join("_", customerIds ?? Array.Empty<int>())}_{like}";
            if (_counterCache.IsExists(key))
            {
                return _counterCache[key].Count;
            }

            var count = new CounterContainer
            {
                Count = _userPositionsService.GetSupervizorListCount(customerIds, like)
            };
            _counterCache.SetValue(key, count);

            return count.Count;
        }

        /// <summary>
        /// Получить фильтр по статусу пользователя
        /// </summary>
        /// <param name="customerIds">список id заказчиков</param>
        /// <returns></returns>
        public IEnumerable<CatalogValue> GetUserStatusFilter(ICollection<int> customerIds)
        {
            // Counts come back as status/count pairs; a status absent from the result is shown
            // with 0.
            var result = _profileFiltersRepository.GetUserStatusFilter(customerIds);
            // Only the activated and blocked statuses are offered, with the enum value as the id.
            var values = new List<CatalogValue>(3)
            {
                new CatalogValue
                {
                    Name = "Активный",
                    Id = (long)UserStatus.Activated,
                    Count = result.FirstOrDefault(x => x.Entity == UserStatus.Activated)?.Count ?? 0
                },
                new CatalogValue
                {
                    Name = "Заблокированный",
                    Id = (long)UserStatus.Blocked,
                    Count = result.FirstOrDefault(x => x.Entity == UserStatus.Blocked)?.Count ?? 0
                }
            };

            return values;
        }

        /// <summary>
        /// Получить фильтр типа пользователя
        /// </summary>
        /// <param name="customerIds">список id заказчиков</param>
        /// <returns></returns>
        public async Task<IEnumerable<CatalogValue>> GetUserTypeFilter(ICollection<int> customerIds)
        {
            // Both user types are always returned, Local first, each filled through the
            // cache-aware helper.
            return new List<CatalogValue>
            {
                FillByUsetTypeCount(UserType.Local, "Локальная", customerIds),
                FillByUsetTypeCount(UserType.Ldap, "Ldap", customerIds),
            };
        }

        /// <summary>
        /// Returns one user-type entry, taking its count from the cache when present and otherwise
        /// from the repository, then caching it.
        /// </summary>
        private CatalogValue FillByUsetTypeCount(UserType type, string name, ICollection<int> customerIds)
        {
            CatalogValue query = null;
            // The enum is interpolated by name, so for Ldap and ids {5,7} the key is "Ldap_5_7"; a
            // null scope gives "Ldap_".
            var key = $"{type}_{string.Join("_", customerIds ?? Array.Empty<int>())}";
            if (_counterCache.IsExists(key))
            {
                query = new CatalogValue
                {
                    Name = name,
                    Count = _counterCache[key].Count,
                    Id = (int)type
                };
            }
            else
            {
                // On a miss the repository count is cached first and then used for the returned
                // entry, so both branches produce the same shape of result.
                var countCount = _profileFiltersRepository.GetUserTypeFilter(type, customerIds);
                _counterCache.SetValue(key, new CounterContainer
                {
                    Count = countCount
                });
                query = new CatalogValue
                {
                    Name = name,
                    Count = countCount,
                    Id = (int)type
                };
            }

            return query;
        }
    }
}
