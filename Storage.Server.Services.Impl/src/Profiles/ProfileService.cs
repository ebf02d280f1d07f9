/*
 * Builds one page of profile users for the current user. Filter conditions from the request become
 * repository conditions, and the customer filter is narrowed to the customers the current user may
 * access. The repository is asked for a total count and then for the rows of the page. Each row is
 * filled with positions, email addresses grouped by server, an avatar link, the customer title,
 * quota data and a city read from stored JSON. Positions and emails are fetched once for the whole
 * page, while the customer is fetched separately for each row.
 */
using Storage.Server.Common;
using Storage.Server.Common.Helpers;
using Storage.Server.Services.Common;
using Storage.Server.Contracts.Chat.V2;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Profile;
using Storage.Server.Dal.Profile.Entities;
using Storage.Server.Services.Users;
using Storage.Server.Services.UserQuotas;

using Newtonsoft.Json;

using Storage.Server.Services.Customers;
using Storage.Server.Services.Emails;

namespace Storage.Server.Services.Impl.Profiles
{
    /// <summary>
    /// Holds only the injected services; conditions, lookups and the response of each call live in
    /// locals.
    /// </summary>
    public sealed class ProfileService : IProfileService
    {
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IProfileUsersRepository _profileUsersRepository;
        private readonly IRoleService _roleService;
        private readonly IUserPositionsService _userPositionsService;
        private readonly ICustomersService _customersService;
        private readonly ICustomerScopeAccessService _customerScopeAccessService;
        private readonly IUserEmailService _userEmailService;

        /// <summary>
        /// Stores each dependency as given; none of them is called here.
        /// </summary>
        public ProfileService(
            IMessageSettingsService messageSettingsService,
            IProfileUsersRepository profileUsersRepository,
            IRoleService roleService,
            IUserPositionsService userPositionsService,
            ICustomersService customersService,
            ICustomerScopeAccessService customerScopeAccessService,
            IUserEmailService userEmailService)
        {
            _messageSettingsService = messageSettingsService;
            _profileUsersRepository = profileUsersRepository;
            _roleService = roleService;
            _userPositionsService = userPositionsService;
            _customersService = customersService;
            _customerScopeAccessService = customerScopeAccessService;
            _userEmailService = userEmailService;
        }

        /// <summary>
        /// Copies each filter condition into the matching field of usersRequest; a type without a
        /// case is ignored, and a repeated type overwrites the earlier one. List filters stay null
        /// when a condition has no NumValues, and range filters copy From and To separately, so
        /// either bound may be null.
        /// </summary>
        private void MapFilters(GetProfileUsersRequest request, ProfileUserConditions usersRequest)
        {
            foreach (var condition in request.FilterConditions)
            {
                switch (condition.Type)
                {
                    case FilterType.RoleFilter:
                        {
                            // Roles is reset even when no values follow, so a role filter without
                            // ids leaves an empty role list and RoleCustomerIds untouched.
                            usersRequest.Roles = [];

                            if (condition.NumValues.FastAny())
                            {
                                var customerIds = new List<int>();
                                // Customer admin roles bound to a customer become customer ids
                                // instead of role ids; unknown ids and all other roles stay plain
                                // role filters. Example: values 5 and 9, where 5 is unknown and 9
                                // is a customer admin role of customer 3, give Roles [5] and
                                // RoleCustomerIds [3].
                                foreach (var roleId in condition.NumValues)
                                {
                                    // One role lookup per value in the condition.
                                    var role = _roleService.GetRole(roleId);
                                    if (role == null)
                                    {
                                        usersRequest.Roles.Add(roleId);
                                        continue;
                                    }

                                    if (role.Type == RoleType.CustomerAdmin && role.CustomerId.HasValue)
                                    {
                                        customerIds.Add(role.CustomerId.Value);
                                    }
                                    else
                                    {
                                        usersRequest.Roles.Add(roleId);
                                    }
                                }
                                // Several admin roles of the same customer collapse to one id;
                                // Distinct is deferred, so this sequence is evaluated each time it
                                // is enumerated.
                                usersRequest.RoleCustomerIds = customerIds.Distinct();
                            }
                        }
                        break;
                    case FilterType.UserStatusFilter:
                        usersRequest.UserStatuses = condition.NumValues?.ToList();
                        break;
                    case FilterType.CustomerFilter:
                        // Unlike the other id lists, customer ids are narrowed to int here.
                        usersRequest.CustomerIds = condition.NumValues?.Select(x => (int)x).ToList();
                        break;
                    case FilterType.PositionFilter:
                        {
                            // Position ids are widened to their equivalent ids by the positions
                            // service; for a condition without values, the null list is passed to
                            // it.
                            usersRequest.PositionIds = _userPositionsService.GetEquivalentPositionIds(condition.NumValues?.ToList()).ToList();
                        }
                        break;
                    case FilterType.SupervisorFilter:
                        usersRequest.SupervisorIds = condition.NumValues?.ToList();
                        break;
                    case FilterType.RoleTypeFilter:
                        usersRequest.RoleTypes = condition.NumValues?.ToList();
                        break;
                    case FilterType.UserTypeFilter:
                        usersRequest.UserTypes = condition.NumValues?.ToList();
                        break;
                    case FilterType.GenderFilter:
                        usersRequest.Genders = condition.NumValues?.ToList();
                        break;
                    case FilterType.EmailStatusFilter:
                        usersRequest.EmailActivation = condition.NumValues?.ToList();
                        break;
                    case FilterType.AddressFilter:
                        usersRequest.AddressIds = condition.NumValues?.ToList();
                        break;
                    case FilterType.BirthDateFilter:
                        usersRequest.BirtdateFrom = condition.DateRange?.From;
                        usersRequest.BirtdateTo = condition.DateRange?.To;
                        break;
                    case FilterType.DateOfCreateFilter:
                        usersRequest.DateOfCreateFrom = condition.DateRange?.From;
                        usersRequest.DateOfCreateTo = condition.DateRange?.To;
                        break;
                    case FilterType.LastVisitDateFilter:
                        usersRequest.LastVisitDateFrom = condition.DateRange?.From;
                        usersRequest.LastVisitDateTo = condition.DateRange?.To;
                        break;
                    case FilterType.QuotaFilter:
                        usersRequest.QuotaIds = condition.NumValues?.ToList();
                        break;
                    case FilterType.UsingQuotaSizeFilter:
                        usersRequest.UsingQuotaSizeFrom = condition.NumRange?.From;
                        usersRequest.UsingQuotaSizeTo = condition.NumRange?.To;
                        break;
                }
            }
        }

        public ProfileUsersResponse GetProfileUsersResponse(GetProfileUsersRequest request, User currentUser)
        {
            // The parameter name is passed explicitly, so the exception names request or
            // currentUser.
            ArgumentNullException.ThrowIfNull(request, nameof(request));
            ArgumentNullException.ThrowIfNull(currentUser, nameof(currentUser));

            // Caps page size at 200 and writes the cap back into the caller's request, so the
            // response echoes the capped value; for example Count 500 becomes 200.
            if (request.Count > 200)
            {
                request.Count = 200;
            }

            var response = new ProfileUsersResponse
            {
                Offset = request.Offset,
                Count = request.Count,
                Users = new List<ProfileUser>(0)
            };
            var accessableCustomerIds = _customerScopeAccessService.GetAccessibleCustomerIds(currentUser);


            // Starts from the current user's customer, paging, sort, search text and skipped ids;
            // the filters below add to these.
            var usersRequest = new ProfileUserConditions
            {
                CustomerId = currentUser.CustomerId,
                Count = request.Count,
                Offset = request.Offset,
                SortOrder = request.SortOrder,
                SortField = request.SortField,
                Query = request.Query,
                SkipIds = request.SkipIds
            };

            // MapFilters enumerates FilterConditions directly, so it runs only when the list
            // exists.
            if (request.FilterConditions != null)
            {
                MapFilters(request, usersRequest);
            }

            // Restrict to accessible customers.
            if (accessableCustomerIds.FastAny() && usersRequest.CustomerIds.FastAny())
            {
                // With both accessible ids and a customer filter, only ids present in both remain;
                // filter [1, 4] with accessible [1, 2, 3] leaves [1], and no overlap leaves an
                // empty list. When there are no accessible ids, neither branch runs and the mapped
                // customer filter stays as it is.
                usersRequest.CustomerIds = usersRequest.CustomerIds.Where(accessableCustomerIds.Contains).ToList();
            }
            else if (accessableCustomerIds.FastAny())
            {
                // With accessible ids but no customer filter, the accessible list itself becomes
                // the filter.
                usersRequest.CustomerIds = accessableCustomerIds;
            }

            // GetCount
            response.TotalCount = _profileUsersRepository.GetCount(usersRequest);
            // The count runs first so that an empty result skips the list query and every lookup
            // below.
            if (response.TotalCount == 0)
            {
                return response;
            }

            // GetList
            var usersData = _profileUsersRepository.GetList(usersRequest);
            // A non-zero count does not promise rows for this page, so the list is checked again.
            if (!usersData.FastAny())
            {
                return response;
            }

            // The page's ids drive one batch lookup for positions and one for emails instead of
            // one call per user.
            var ids = usersData.Select(x => x.Id).ToList();
            // Replaces the empty placeholder list with one sized to the page.
            response.Users = new List<ProfileUser>(usersData.Count);

            // GetPositions
            var positionByUser = _userPositionsService.GetPositions(ids);

            // GetUsersEmails
            var emailsByUser = _userEmailService.GetUsersEmails(ids, false).GroupBy(x => x.UserId).ToDictionary(x => x.Key);

            // Read once per call and reused for every avatar link.
            var siteUrl = _messageSettingsService.GetByKey(MessageKeys.SiteUrl);

            for (var i = 0; i < usersData.Count; i++)
            {
                var data = usersData[i];

                // Users with no entry get null positions.
                var userPositions = positionByUser.GetValueOrDefault(data.Id);

                var user = MapUser(data, userPositions, currentUser.Culture);

                if (data.PhotoId != null)
                {
                    // A link is built only when a photo is stored, from the user id, the site URL
                    // setting and the caller's API token when present; otherwise Avatar stays
                    // null.
                    user.Avatar = UrlsHelper.GetAvatarUrl(data.Id, siteUrl, currentUser.ApiContext?.Token);
                }

                // Map Emails
                if (emailsByUser.TryGetValue(data.Id, out var emails) && emails != null)
                {
                    // Emails are grouped by mail server name; emails without a server, or whose
                    // server has no name, share one group with a null Server. Example: two emails
                    // on server A and one without a server give two containers, A with two
                    // addresses and null with one.
                    user.PostClientEmails = emails.GroupBy(x => x.EmailServer?.Name)
                        .Select(x => new EmailServerContainer
                        {
                            Server = x.Key,
                            Emails = x.Select(email => email.Email)
                                .ToList()
                        }).ToList();
                }

                // Users keep the order returned by the repository.
                response.Users.Add(user);
            }

            return response;
        }

        /// <summary>
        /// Turns one repository row into the API model. The customer is looked up per user, so a
        /// page of 200 users means up to 200 customer lookups. Culture is used only for the quota
        /// name.
        /// </summary>
        private ProfileUser MapUser(ProfileUserData data, ICollection<Storage.Server.Dal.Users.UserPositionItem> userPositions, string culture = null)
        {
            var customer = _customersService.GetById(data.CustomerId);
            CatalogValue customerValue = null;
            // An unknown customer id leaves Customer null instead of failing.
            if (customer != null)
            {
                customerValue = new CatalogValue
                {
                    Id = customer.Id,
                    Name = customer.Title
                };
            }

            // RoleTypes holds each role type once while Roles keeps every role; missing roles give
            // empty lists. Status and UserStatus carry the same value, and Address is always empty
            // here.
            var user = new ProfileUser
            {
                Id = data.Id,
                Name = data.FullName,
                FirstName = data.FirstName,
                Surname = data.Surname,
                MiddleName = data.MiddleName,
                Email = data.Email,
                BirthDate = data.BirthDate,
                PhoneNumber = data.PhoneNumber,
                RoleTypes = data.Roles?.Select(x => x.Type).Distinct().ToList() ?? [],
                Roles = data.Roles?.Select(role => new CatalogValue
                {
                    Id = role.Id,
                    Name = role.Name
                }).ToList() ?? [],
                UserStatus = data.Status,
                Status = data.Status,
                Address = string.Empty,
                DateOfCreate = data.DateOfCreate,
                LastVisitDate = data.LoginDate,
                Customer = customerValue,
                Login = data.Login,
                IsConfirmed = data.IsConfirmed,
                Type = data.Type
            };

            // Positions
            if (userPositions.FastAny())
            {
                user.Positions = userPositions.Select(x => new PositionInfoModel
                {
                    Id = x.Id,
                    Position = x.Position,
                    ParentUserId = x.ParentUserId,
                    ParentUserName = x.ParentUserIdName
                }).ToList();
            }

            // A missing quota size or usage is reported as 0, so a user without a quota shows 0 of
            // 0.
            user.DataStorageQuota = new StorageQuotaModel
            {
                QuotaName = QuotaNameLocalizer.Localize(data.QuotaName, culture),
                QuotaSize = data.QuotaSize ?? 0,
                UsingQuotaSize = data.UsedMemory ?? 0L
            };

            if (!string.IsNullOrEmpty(data.Json))
            {
                // The extra JSON is read only for the city; a JSON null leaves City unset, while
                // malformed JSON throws from JsonConvert and ends the whole page call.
                var additional = JsonConvert.DeserializeObject<ContactAdditional>(data.Json);
                if (additional?.City != null)
                {
                    user.City = new CatalogValue
                    {
                        Id = additional.City.Id,
                        Name = additional.City.Name
                    };
                }
            }

            return user;
        }
    }
}
