/*
 * Builds the catalog lists behind the user list filters, where each item pairs an id, a display
 * name and a count of matching users. The lists cover customers, addresses, positions,
 * supervisors, roles, quotas, statuses, user types, genders and email confirmation. Paged lists
 * come straight from the repositories and services. The ...Count methods, and the per-value gender
 * and user type counts, go through one shared counter cache keyed by a prefix plus the customer
 * ids and search text. Fixed sets of values are built by the Build...Items helpers, with names
 * from UserFilterTexts through Text, so those lists keep the same order and ids whether their
 * counts come from the cache, one combined query or separate queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Storage.Server.Common;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Auth.Entities;
using Storage.Server.Dal.Contacts;
using Storage.Server.Dal.Profile;
using Storage.Server.Dal.UserQuotas;
using Storage.Server.Dal.UserQuotas.Entities;
using Storage.Server.Services;
using Storage.Server.Services.Customers;
using Storage.Server.Services.UserQuotas;
using Storage.Server.Services.Users;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Services.Entities;
using Storage.Server.Dal.Profile.Entities;

namespace Storage.Server.Controllers.Services.Impl;

/// <inheritdoc cref="IUserFiltersService"/>
public sealed class UserFiltersService : IUserFiltersService
{
    private readonly IRoleService _roleService;
    private readonly IProfileFiltersRepository _profileFiltersRepository;
    private readonly ICustomersService _customersService;
    private readonly IUserQuotaService _userQuotaService;
    private readonly IUserPositionsService _userPositionsService;
    /// <summary>
    /// Shared by every cached count in this class; each filter builds its own key shape so counts
    /// of different filters stay apart.
    /// </summary>
    private readonly ICache<string, CounterContainer> _counterCache;
    private readonly IUserRepository _userRepository;
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly IProfileUsersRepository _profileUsersRepository;
    private readonly IContactRepository _contactRepository;

    public UserFiltersService(IRoleService roleService,
                              IProfileFiltersRepository profileFiltersRepository,
                              ICustomersService customersService,
                              IUserQuotaService userQuotaService,
                              ICache<string, CounterContainer> counterCache,
                              IUserPositionsService userPositionsService,
                              IUserRepository userRepository,
                              IMessageSettingsService messageSettingsService,
                              IProfileUsersRepository profileUsersRepository,
                              IContactRepository contactRepository)
    {
        _roleService = roleService;
        _profileFiltersRepository = profileFiltersRepository;
        _customersService = customersService;
        _userQuotaService = userQuotaService;
        _counterCache = counterCache;
        _userPositionsService = userPositionsService;
        _userRepository = userRepository;
        _messageSettingsService = messageSettingsService;
        _profileUsersRepository = profileUsersRepository;
        _contactRepository = contactRepository;
    }

    /// <summary>
    /// Addresses of the customers' users (active and banned, as the other filters count): the id is
    /// the contact's AddressId that the user list filters by, the name is the contact's address text.
    /// </summary>
    public IEnumerable<CatalogValue> GetAddressFilter(ICollection<int> customerIds)
    {
        // Only Active and Ban users are loaded, the same statuses the gender counts use; a null
        // customerIds stays null in the conditions.
        var users = _profileUsersRepository.GetList(new ProfileUserConditions
        {
            CustomerIds = customerIds?.ToList(),
            UserStatuses = new List<long> {(long) UserStatus.Active, (long) UserStatus.Ban},
        });
        // Users without an AddressId are dropped; each remaining group holds every user sharing
        // one AddressId, and its size becomes Count.
        var groups = users.Where(x => x.AddressId.HasValue)
                          .GroupBy(x => x.AddressId!.Value)
                          .ToList();
        // Returning early skips the contact lookup when no user has an address.
        if (groups.Count == 0)
            return Array.Empty<CatalogValue>();

        // Contact ids are gathered across all groups and de-duplicated so the contact repository
        // is asked once.
        var contactIds = groups.SelectMany(x => x)
                               .Where(x => x.ContactId.HasValue)
                               .Select(x => x.ContactId!.Value)
                               .Distinct()
                               .ToList();
        // Contacts with null or empty address text are left out, so a group whose users only have
        // such contacts gets a null Name.
        var addresses = _contactRepository.Get(contactIds)
                                          .Where(x => !string.IsNullOrEmpty(x.Address))
                                          .ToDictionary(x => x.Id, x => x.Address);
        // Example: users A, B and C share AddressId 5 and only B's contact has address text; the
        // item is Id 5, Name B's address, Count 3. When several users' contacts have text, the
        // first user in the group wins.
        return groups.Select(x => new CatalogValue
        {
            Id = x.Key,
            Name = x.Where(u => u.ContactId.HasValue && addresses.ContainsKey(u.ContactId.Value))
                    .Select(u => addresses[u.ContactId!.Value])
                    .FirstOrDefault(),
            Count = x.Count(),
        }).ToList();
    }

    public IEnumerable<CatalogValue> GetCustomerFilter(ICollection<int> customerIds, int count, int offset, string like)
    {
        // Materialised once because the page is enumerated three times below.
        var customers = _customersService.GetByFilters(customerIds, count, offset, like).ToArray();
        if (!customers.FastAny())
            return Array.Empty<CatalogValue>();

        var result = new List<CatalogValue>();
        // Distinct keeps a customer that appears twice in the page from being sent twice to the
        // counter query.
        var customerIdsToLoad = customers.Select(x => x.Id).Distinct().ToArray();
        // Counters are keyed by Entity, which holds the customer id looked up in the loop.
        var counters = _customersService.GetUserCountByCustomer(customerIdsToLoad)
                                        .ToDictionary(x => x.Entity);
        foreach (var customer in customers)
        {
            // A customer with no counter entry gets Count 0 rather than being dropped, so the
            // result has one item per customer in the page.
            counters.TryGetValue(customer.Id, out var counter);
            result.Add(new CatalogValue
            {
                Id = customer.Id,
                Name = customer.Title,
                Count = counter?.Count ?? 0
            });
        }

        return result;
    }

    public int GetCustomerFilterCount(ICollection<int> customerIds, string like)
    {
        // The key keeps the caller's id order, and a null like joins as empty text. So [1,2] and
        // [2,1] are cached separately, while a null like and an empty one share an entry.
        var key = "customers_" + string.Join("_", customerIds ?? Array.Empty<int>()) + "_" + like;
        if (_counterCache.IsExists(key))
            return _counterCache[key].Count;

        // On a miss the count is computed once and stored; later calls with the same key return it
        // without querying.
        var result = new CounterContainer
        {
            Count = _customersService.GetCount(customerIds, like),
        };
        _counterCache.SetValue(key, result);
        return result.Count;
    }

    public async Task<IEnumerable<CatalogValue>> GetEmailStatusFilterAsync(ICollection<int> customerIds, string culture)
    {
        // Materialised so both CountOf lookups scan the same array instead of re-enumerating the
        // query result.
        var counters = (await _profileFiltersRepository.GetEmailActivationFilterAsync(customerIds)
                                                       .ConfigureAwait(false)).ToArray();
        return BuildEmailItems(
            CountOf(counters, EmailActivationStatus.NotConfirmed),
            CountOf(counters, EmailActivationStatus.Confirmed),
            culture);
    }

    public async Task<UserAttributeFilters> GetUserAttributeFiltersAsync(ICollection<int> customerIds,
                                                                          string culture)
    {
        // One repository call yields every counter, so the four lists here come from a single
        // query and bypass the counter cache.
        var counters = await _profileFiltersRepository.GetUserAttributeCountersAsync(customerIds)
                                                      .ConfigureAwait(false);
        return new UserAttributeFilters
        {
            Statuses = BuildStatusItems(counters.StatusActive, counters.StatusBan, culture),
            UserTypes = BuildUserTypeItems(counters.TypeContact, counters.TypeLdap, culture),
            Genders = BuildGenderItems(counters.GenderNone, counters.GenderMale, counters.GenderFemale, culture),
            EmailStatuses = BuildEmailItems(counters.EmailNotConfirmed, counters.EmailConfirmed, culture),
        };
    }

    /// <summary>
    /// Fixed order of Active then Ban, each id being the enum value cast to int.
    /// </summary>
    private List<CatalogValue> BuildStatusItems(int active, int ban, string culture)
    {
        return new List<CatalogValue>(2)
        {
            Item(Text(culture, UserFilterTexts.StatusActive), (int) UserStatus.Active, active),
            Item(Text(culture, UserFilterTexts.StatusBan), (int) UserStatus.Ban, ban),
        };
    }

    private List<CatalogValue> BuildUserTypeItems(int contact, int ldap, string culture)
    {
        // The LDAP entry uses a fixed name that is not localised; only the local type goes through
        // Text.
        return new List<CatalogValue>(2)
        {
            Item(Text(culture, UserFilterTexts.UserTypeLocal), (int) UserType.Contact, contact),
            Item("Ldap", (int) UserType.Ldap, ldap),
        };
    }

    private List<CatalogValue> BuildGenderItems(int none, int male, int female, string culture)
    {
        return new List<CatalogValue>(3)
        {
            Item(Text(culture, UserFilterTexts.GenderNone), (int) Gender.None, none),
            Item(Text(culture, UserFilterTexts.GenderMale), (int) Gender.Male, male),
            Item(Text(culture, UserFilterTexts.GenderFemale), (int) Gender.Female, female),
        };
    }

    private List<CatalogValue> BuildEmailItems(int notConfirmed, int confirmed, string culture)
    {
        return new List<CatalogValue>(2)
        {
            Item(Text(culture, UserFilterTexts.EmailNotConfirmed), (int) EmailActivationStatus.NotConfirmed,
                notConfirmed),
            Item(Text(culture, UserFilterTexts.EmailConfirmed), (int) EmailActivationStatus.Confirmed, confirmed),
        };
    }

    /// <summary>
    /// The key must be one of the UserFilterTexts constants, because its default lookup throws
    /// otherwise.
    /// </summary>
    private string Text(string culture, string key)
    {
        return UserFilterTexts.Get(_messageSettingsService, culture, key);
    }

    private static CatalogValue Item(string name, long id, int count) => new()
    {
        Name = name,
        Id = id,
        Count = count,
    };

    /// <summary>
    /// Returns the Count of the first counter whose Entity equals the value under the type's
    /// default equality, or 0 when none matches. For example, counters [(Confirmed, 4)] give 4 for
    /// Confirmed and 0 for NotConfirmed.
    /// </summary>
    private static int CountOf<T>(IEnumerable<CounterContainer<T>> counters, T entity)
    {
        var comparer = EqualityComparer<T>.Default;
        return counters.FirstOrDefault(x => comparer.Equals(x.Entity, entity))?.Count ?? 0;
    }

    /// <inheritdoc />
    public Task<IEnumerable<CatalogValue>> GetGenderFilter(ICollection<int> customerIds, string culture)
    {
        // The three counts run synchronously here, and an exception from them is handed back as a
        // faulted task instead of escaping the call.
        try
        {
            return Task.FromResult<IEnumerable<CatalogValue>>(
                BuildGenderItems(
                    FillGenderCount(customerIds, Gender.None),
                    FillGenderCount(customerIds, Gender.Male),
                    FillGenderCount(customerIds, Gender.Female),
                    culture)
            );
        }
        catch (Exception e)
        {
            return Task.FromException<IEnumerable<CatalogValue>>(e);
        }
    }

    private int FillGenderCount(ICollection<int> customerIds, Gender gender)
    {
        // Example: customers [3,7] give the key user_gender_3_7_ followed by the gender's int
        // value; a null list gives user_gender__ plus that value.
        var key = $"user_gender_{string.Join("_", customerIds ?? Array.Empty<int>())}_{(int) gender}";
        if (_counterCache.IsExists(key))
            return _counterCache[key].Count;

        // Counts users of one gender among Active and Ban users only.
        var counter = _userRepository.Count(new UserListConditions
        {
            CustomerIds = customerIds,
            Genders = new List<Gender> {gender},
            Statuses = new List<UserStatus> {UserStatus.Active, UserStatus.Ban},
        });

        _counterCache.SetValue(key, new CounterContainer
        {
            Count = counter
        });
        return counter;
    }

    /// <inheritdoc />
    public IEnumerable<CatalogValue> GetPositionFilter(ICollection<int> customerIds, int count, int offset,
                                                       string like)
    {
        // Each position is reported with Count 1. The projection is deferred, so items are built
        // only when the caller enumerates them.
        return _userPositionsService.List(customerIds, count, offset, like)
                                    .Select(x => new CatalogValue
                                    {
                                        Id = x.Id,
                                        Name = x.Position,
                                        Count = 1,
                                    });
    }

    /// <inheritdoc />
    public int GetPositionFilterCount(ICollection<int> customerIds, string like)
    {
        // Ids are sorted before joining, so [7,3] and [3,7] share the key
        // positions_normalized_3_7_ followed by like.
        var key = "positions_normalized_" +
                  string.Join("_", customerIds?.OrderBy(x => x).ToArray() ?? Array.Empty<int>())
                  + "_" + like;
        if (_counterCache.IsExists(key))
            return _counterCache[key].Count;

        var result = new CounterContainer
        {
            Count = _userPositionsService.Count(customerIds, like),
        };
        _counterCache.SetValue(key, result);
        return result.Count;
    }

    public async Task<IEnumerable<CatalogValue>> GetQuotaFilterAsync(ICollection<int> customerIds,
                                                                     int count, int offset,
                                                                     string query,
                                                                     string culture)
    {
        var result = await _userQuotaService.GetQuotaFilterAsync(customerIds, count, offset, query, true)
                                            .ConfigureAwait(false);
        // Each quota's name is localised for the requested culture, and Count is taken from the
        // service's counter for that quota.
        return result.Select(x => new CatalogValue
        {
            Id = x.Entity.Id,
            Name = x.Entity.GetLocalizedName(culture),
            Count = x.Count,
        });
    }

    public async Task<int> GetQuotaFilterCountAsync(string query, ICollection<int> customers)
    {
        // Unlike the other counts, this key is a hash built by GetQuotaFilterCountCacheKey.
        var key = GetQuotaFilterCountCacheKey(query, customers);
        if (_counterCache.IsExists(key))
            return _counterCache[key].Count;

        var resultCount = await _userQuotaService.GetCountAsync(customers, query)
                                                 .ConfigureAwait(false);

        var result = new CounterContainer
        {
            Count = resultCount,
        };
        _counterCache.SetValue(key, result);
        return result.Count;
    }

    private static string GetQuotaFilterCountCacheKey(string query, ICollection<int> customers)
    {
        // The literal null and the length prefix keep a null query apart from the text null. They
        // also stop separators inside the query from blending into the customers part.
        var queryPart = query == null
            ? "null"
            : $"value:{query.Length}:{query}";
        // Null and empty customer lists get distinct markers; otherwise ids are de-duplicated,
        // sorted and formatted with invariant culture, so [5,2,5] becomes 2,5.
        var customersPart = customers == null
            ? "null"
            : customers.Count == 0
                ? "empty"
                : string.Join(",", customers
                                   .Distinct()
                                   .OrderBy(x => x)
                                   .Select(x => x.ToString(
                                               System.Globalization.CultureInfo.InvariantCulture)));

        var rawKey = "query:" + queryPart + ";customers:" + customersPart;
        // Example: query ab with customers [5,2,5] gives query:value:2:ab;customers:2,5, whose
        // SHA-256 becomes 64 uppercase hex characters. The key length therefore stays fixed
        // whatever the query length.
        var hash = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(rawKey)));
        return "quotas_" + hash;
    }

    /// <inheritdoc />
    public IEnumerable<CatalogValue> GetRolesFilter(ICollection<int> customerIds, int count, int offset, string query)
    {
        // The total the service reports through the out parameter is discarded; only the page of
        // counters is used.
        var counters = _roleService.GetPagedWithUsersCount(new GetRolesRequest
        {
            CustomerIds = customerIds,
            Count = count,
            Offset = offset,
            Query = query,
        }, out _);
        return counters.Select(x => new CatalogValue
        {
            Id = x.Entity.Id,
            Name = x.Entity.Name,
            Count = x.Count,
        });
    }

    /// <inheritdoc />
    public int GetRolesFilterCount(ICollection<int> customerIds, string query)
    {
        // Same key shape as the customer count: ids in caller order, and a null query joins as
        // empty text.
        var key = "roles_" + string.Join("_", customerIds ?? Array.Empty<int>()) + "_" + query;
        if (_counterCache.IsExists(key))
            return _counterCache[key].Count;

        var result = new CounterContainer
        {
            Count = _roleService.GetCount(customerIds, query, null),
        };
        _counterCache.SetValue(key, result);
        return result.Count;
    }

    /// <inheritdoc />
    public Task<IEnumerable<CatalogValue>> GetSupervisorFilter(ICollection<int> customerIds, int count, int offset,
                                                               string like)
    {
        try
        {
            // Only exceptions thrown by GetSupervizors itself become a faulted task; the Select
            // runs later, when the caller enumerates the result.
            return Task.FromResult(_userPositionsService.GetSupervizors(customerIds, count, offset, like)
                                                        .Select(x => new CatalogValue
                                                        {
                                                            Id = x.Id,
                                                            Name = x.Name,
                                                            Count = x.Count,
                                                        })
                                  );
        }
        catch (Exception e)
        {
            return Task.FromException<IEnumerable<CatalogValue>>(e);
        }
    }

    /// <inheritdoc />
    public int GetSupervisorFilterCount(ICollection<int> customerIds, string like)
    {
        // Key ids stay in caller order, so the same set passed in a different order is counted and
        // cached again.
        var key = "supervizor_" + string.Join("_", customerIds ?? Array.Empty<int>()) + "_" + like;
        if (_counterCache.IsExists(key))
            return _counterCache[key].Count;

        var counter = _userPositionsService.GetSupervizorListCount(customerIds, like);

        var result = new CounterContainer
        {
            Count = counter,
        };
        _counterCache.SetValue(key, result);
        return result.Count;
    }

    /// <summary>
    /// Not cached: each call queries the repository for the status counters.
    /// </summary>
    public IEnumerable<CatalogValue> GetUserStatusFilter(ICollection<int> customerIds, string culture)
    {
        var counters = _profileFiltersRepository.GetUserStatusFilter(customerIds).ToArray();
        return BuildStatusItems(
            CountOf(counters, UserStatus.Active),
            CountOf(counters, UserStatus.Ban),
            culture);
    }

    /// <inheritdoc />
    public Task<IEnumerable<CatalogValue>> GetUserTypeFilter(ICollection<int> customerIds, string culture)
    {
        // There is no try/catch here, so an exception while counting is thrown from this call
        // rather than carried by the returned task.
        return Task.FromResult<IEnumerable<CatalogValue>>(
            BuildUserTypeItems(
                FillByUserTypeCount(UserType.Contact, customerIds),
                FillByUserTypeCount(UserType.Ldap, customerIds),
                culture)
       );
    }

    private int FillByUserTypeCount(UserType type, ICollection<int> customerIds)
    {
        var customerIdsPart = string.Join("_", customerIds ?? Array.Empty<int>());
        // Key is the enum name plus the ids, for example Contact_3_7 for customers [3,7], with no
        // further prefix.
        var key = $"{type}_{customerIdsPart}";
        if (_counterCache.IsExists(key))
            return _counterCache[key].Count;

        var count = _profileFiltersRepository.GetUserTypeFilter(type, customerIds);
        _counterCache.SetValue(key, new CounterContainer
        {
            Count = count
        });
        return count;
    }
}
