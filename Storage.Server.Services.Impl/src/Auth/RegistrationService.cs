/*
 * Registers customers and users: self-service company sign-up, sign-up through an invitation code,
 * adding or updating a single user as an administrator, and bulk import of new users. Register
 * validates the owner and then either redeems an invitation (RegisterByLink) or creates a new
 * customer (RegisterCompany). Both paths create the owner through AddUserByAdmin, may provision a
 * mailbox through CreateSpaceEmail, and assign the customer's default quota. AddUserByAdmin finds
 * an existing user by external id and then by login or email, compares it with the request and
 * saves only on change, or creates the user with settings and copied patterns. AddNewUsersByAdmin
 * validates a whole batch up front and hands every user to the import-batch repository in one
 * call, while CanRegister keeps the only mutable in-memory state, an IP cache.
 */
using System.Diagnostics.CodeAnalysis;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Payments.Entities;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.UserQuotas.Entities;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Events;
using Storage.Server.Services.Helpers;
using Storage.Server.Services.Impl.Confirms;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.UserQuotas;
using Storage.Server.Services.Users;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Payments.Repositories;
using Storage.Server.Contracts.Payments.Repositories.Entities;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.UserImport;
using Storage.Server.Dal.UserQuotas;
using Storage.Server.Dal.Users;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities;
using Storage.Server.Services.Settings.Entities.CustomerSetting;
using System.Security.Cryptography;
using TenantQuotaState = Storage.Server.Contracts.Payments.Repositories.TenantQuotaState;

namespace Storage.Server.Services.Impl.Auth;

public sealed class RegistrationService : IRegistrationService
{
    private readonly IUserRepository _userRepository;
    private readonly IUserService _userService;
    private readonly ILogger _logger;
    private readonly IUserPositionsRepository _userPositionsRepository;
    private readonly IDirectoryService _directoryService;
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly IChatUserManager _userManager;
    private readonly IConfirmRequestsRepository _confirmRequestsRepository;
    private readonly ICustomersService _customersService;
    private readonly IUserQuotaService _userQuotaService;
    private readonly IConfirmService _confirmService;
    private readonly IPasswordService _passwordService;
    private readonly IEventService _eventService;
    private readonly IRoleService _roleService;
    private readonly IPaymentTariffRepository _paymentTariffRepository;
    private readonly ITenantQuotaRepository _tenantQuotaRepository;
    private readonly IRoleRepository _roleRepository;
    private readonly IEmailServerRepository _emailServerRepository;
    private readonly IEmailServerIntegrationService _emailServerIntegrationService;
    private readonly IEmailService _emailService;
    private readonly IQuotaRelationsService _quotaRelationsService;
    private readonly ICustomerSettingsService _customerSettingsService;
    private readonly IUserSettingsService _userSettingsService;
    /// <summary>
    /// Stays null when no IUserImportBatchRepository is registered; AddNewUsersByAdmin then throws
    /// NotSupportedException for any non-empty batch.
    /// </summary>
    private readonly IUserImportBatchRepository? _userImportBatchRepository;
    /// <summary>
    /// Maps a client IP to its hash. CanRegister fills it only for whitelisted IPs and nothing
    /// removes entries, so once an IP is cached it passes CanRegister for the lifetime of this
    /// instance without another whitelist lookup.
    /// </summary>
    private readonly Dictionary<string, string> _dictionary = new();

    public RegistrationService(
        IUserRepository userRepository,
        IUserService userService,
        ILoggerFactory loggerFactory,
        IUserPositionsRepository userPositionsRepository,
        IDirectoryService directoryService,
        IMessageSettingsService messageSettingsService,
        IChatUserManager userManager,
        IConfirmRequestsRepository confirmRequestsRepository,
        ICustomersService customersService,
        IEventService eventService,
        IRoleService roleService,
        IPaymentTariffRepository paymentTariffRepository,
        ITenantQuotaRepository tenantQuotaRepository,
        IRoleRepository roleRepository,
        IPasswordService passwordService,
        IUserQuotaService userQuotaService,
        IConfirmService confirmService,
        IEmailServerRepository emailServerRepository,
        IEmailServerIntegrationService emailServerIntegrationService,
        IEmailService emailService,
        IQuotaRelationsService quotaRelationsService,
        ICustomerSettingsService customerSettingsService,
        IUserSettingsService userSettingsService,
        IEnumerable<IUserImportBatchRepository> userImportBatchRepositories
    )
    {
        // Only loggerFactory and the import-repository sequence are null-checked here; the logger
        // gets the fixed category "RegistrationService".
        ArgumentNullException.ThrowIfNull(loggerFactory);
        _logger = loggerFactory.CreateLogger("RegistrationService");
        _userRepository = userRepository;
        _userService = userService;
        _userPositionsRepository = userPositionsRepository;
        _directoryService = directoryService;
        _messageSettingsService = messageSettingsService;
        _userManager = userManager;
        _confirmRequestsRepository = confirmRequestsRepository;
        _customersService = customersService;
        _passwordService = passwordService;
        _eventService = eventService;
        _roleService = roleService;
        _paymentTariffRepository = paymentTariffRepository;
        _tenantQuotaRepository = tenantQuotaRepository;
        _roleRepository = roleRepository;
        _userQuotaService = userQuotaService;
        _confirmService = confirmService;
        _emailServerRepository = emailServerRepository;
        _emailServerIntegrationService = emailServerIntegrationService;
        _emailService = emailService;
        _quotaRelationsService = quotaRelationsService;
        _customerSettingsService = customerSettingsService;
        _userSettingsService = userSettingsService;
        ArgumentNullException.ThrowIfNull(userImportBatchRepositories);
        // SingleOrDefault yields null when no import repository is registered and throws
        // InvalidOperationException when more than one is.
        _userImportBatchRepository = userImportBatchRepositories.SingleOrDefault();
    }

    /// <summary>
    /// All-or-nothing batch add: every request must share one non-zero CustomerId, the quota comes
    /// from the first request only, and any clash with a stored login, email or external id rejects
    /// the whole batch before anything is written. An empty collection returns an empty array even
    /// when no import repository exists.
    /// </summary>
    public IReadOnlyCollection<User> AddNewUsersByAdmin(IReadOnlyCollection<AddAdminUserRequest> requests)
    {
        ArgumentNullException.ThrowIfNull(requests);
        if (requests.Count == 0)
            return Array.Empty<User>();

        if (_userImportBatchRepository == null)
            throw new NotSupportedException("Пакетный импорт пользователей не поддерживается текущим провайдером БД.");

        var first = requests.First();
        // Every request must carry the first request's non-zero CustomerId; a null element also
        // fails this check and reports EmptyCustomer.
        if (first.CustomerId == 0 || requests.Any(x => x is null || x.CustomerId != first.CustomerId))
            throw new ApiException(ApiStatusCode.BadRequest, (int)ApiKnowErrorCode.EmptyCustomer, MessageResourceHelper.EmptyCustomer);

        var customer = _customersService.GetById(first.CustomerId);
        if (customer is null)
            throw new ApiException(ApiStatusCode.BadRequest, (int)ApiKnowErrorCode.CustomerIsNotExists, MessageResourceHelper.CustomerIsNotExists);

        // Only the first request's QuotaId is read, so the quota chosen here (explicit, or the
        // customer's default) is applied to every user in the batch.
        var quota = first.QuotaId.HasValue
                        ? _userQuotaService.Get(first.QuotaId.Value)
                        : _userQuotaService.GetDefault(first.CustomerId);

        if (quota is null)
            throw new ApiException(ApiStatusCode.BadRequest, (int)ApiKnowErrorCode.NotFoundQuota, MessageResourceHelper.NotFoundQuota);

        // The quota must belong to the batch's customer, so a QuotaId taken from another customer
        // gives NoEqualsCustomers.
        if (quota.CustomerId != first.CustomerId)
            throw new ApiException(ApiStatusCode.BadRequest, (int)ApiKnowErrorCode.NoEqualsCustomers, MessageResourceHelper.NoEqualsCustomers);

        var isSaas = MessageSettingsHelper.IsSaas(_messageSettingsService);
        // Collects each email plus the login that will really be stored (derived from the email in
        // SaaS mode), drops blanks and collapses values that differ only in case. For example,
        // emails "A@x" and "a@x" become one entry, so a single repository query covers every
        // possible clash.
        var loginsOrEmails = requests
            .SelectMany(x => new[] { x.Email, isSaas ? MessageSettingsHelper.SaasLoginResolve(x.Email) : x.Login })
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var existingByLoginOrEmail = _userRepository.GetByLoginsOrEmails(loginsOrEmails);
        // Only explicit, non-blank ExternalId values are checked here; when the repository is not
        // queried, an empty array keeps the conflict test below uniform.
        var externalIds = requests
            .Where(x => !string.IsNullOrWhiteSpace(x.ExternalId))
            .Select(x => x.ExternalId!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var existingByExternalId = externalIds.Length == 0
            ? Array.Empty<User>()
            : _userRepository.GetExternalIds(externalIds);

        // One hit in either lookup is enough for a Conflict covering the whole batch, so no user
        // is imported partially.
        if (existingByLoginOrEmail.FastAny() || existingByExternalId.FastAny())
            throw new ApiException(ApiStatusCode.Conflict, (int)ApiKnowErrorCode.UserIsExists, MessageResourceHelper.UserIsExists);

        // Remembers every Jid handed out in this batch so that CreateUniqueJid never repeats one
        // inside the same import.
        var usedJids = new HashSet<string>(StringComparer.Ordinal);
        var users = new List<User>(requests.Count);

        foreach (var request in requests)
        {
            var externalId = GetExternalId(request);
            // Uses the same login rule as the conflict check above, so the login that was checked
            // for clashes is the one stored; an empty result fails the whole batch.
            var login = isSaas ? MessageSettingsHelper.SaasLoginResolve(request.Email) : request.Login;
            if (string.IsNullOrWhiteSpace(login))
                throw new ApiException(ApiStatusCode.BadRequest, (int)ApiKnowErrorCode.EmptyOrWhiteSpaceLogin, MessageResourceHelper.EmptyOrWhiteSpaceLogin);

            var contactAdditional = new ContactAdditional
                                    {
                                        Profile = request.Profile,
                                        PostIndex = request.PostIndex,
                                        Country = request.Country,
                                        Position = request.Position,
                                        Company = request.Organization,
                                        AdditionalEmail = request.AdditionalEmail,
                                        TeamNumber = request.TeamNumber,
                                    };

            // Contact.Login prefers the LDAP login, while User.Login always keeps the resolved
            // login; the extra profile fields travel as serialized JSON in Contact.Json.
            var contact = new Contact
                              {
                                  FirstName = request.FirstName,
                                  MiddleName = request.MiddleName,
                                  Surname = request.Surname,
                                  Login = request.LoginLdap ?? login,
                                  Email = request.Email,
                                  Type = UserType.User,
                                  BirthDate = request.BirthDate,
                                  Address = request.Address,
                                  IsConfirmed = request.IsConfirmed,
                                  Json = JsonConvert.SerializeObject(contactAdditional),
                                  ExternalId = externalId,
                                  Department = request.Department,
                                  Notes = request.Notes,
                                  State = ContactState.Active,
                                  Jid = CreateUniqueJid(usedJids),
                              };
            contact.FullName = contact.GetFullName();

            // A missing password becomes a random GUID string. The customer password policy runs
            // only for a password the caller supplied on a non-LDAP user, and a violation aborts
            // the entire batch.
            var password = string.IsNullOrEmpty(request.Password) ? Guid.NewGuid().ToString() : request.Password;
            if (!string.IsNullOrEmpty(request.Password) && string.IsNullOrEmpty(request.LoginLdap))
                PasswordHelper.EnsurePasswordForCustomer(request.Password, customer.Id, _customerSettingsService, _messageSettingsService);

            // IsBlocked overrides the requested UserStatus with Blocked, and the culture falls
            // back to the service default when the customer has none.
            var user = new User
                       {
                           CustomerId = customer.Id,
                           Login = login,
                           Email = request.Email,
                           PasswordHash = _passwordService.GetHashDefault(password, externalId),
                           Name = contact.FullName,
                           Type = request.UserType,
                           Status = request.IsBlocked ? UserStatus.Blocked : request.UserStatus,
                           Gender = request.Gender,
                           Culture = string.IsNullOrWhiteSpace(customer.Culture) ? _messageSettingsService.GetDefaultCulture() : customer.Culture,
                           DateOfCreate = DateTime.UtcNow,
                           Contact = contact,
                       };

            users.Add(user);
        }

        // Customer settings are read once and passed to the repository for all users: the
        // folder-structure flag and the time zone, whose null stays null after conversion to
        // long?.
        var customerSettings = _customerSettingsService.Get(first.CustomerId);
        return _userImportBatchRepository.AddUsers(
            users,
            quota.Id,
            customerSettings.ShowFolderStructureOnNavigation,
            customerSettings.TimeZoneId is null ? null : (long?)customerSettings.TimeZoneId.Value);
    }

    /// <summary>
    /// Picks the first non-empty of ExternalId, Email and Login. For example, ExternalId "" with
    /// Email "u@x" gives "u@x". The Login fallback uses the request's Login, not the SaaS-resolved
    /// one.
    /// </summary>
    private static string GetExternalId(AddAdminUserRequest request)
    {
        if (!string.IsNullOrEmpty(request.ExternalId))
            return request.ExternalId;

        if (!string.IsNullOrEmpty(request.Email))
            return request.Email;

        return request.Login;
    }

    /// <summary>
    /// Draws 8 random bytes, reads them as a ulong and writes it in invariant decimal padded to 20
    /// digits, the length of the largest ulong, so every Jid has the same width. For example, 42
    /// becomes "00000000000000000042". ISet.Add returns false for a value already present, which
    /// repeats the draw.
    /// </summary>
    private static string CreateUniqueJid(ISet<string> usedJids)
    {
        string jid;
        do
        {
            var bytes = RandomNumberGenerator.GetBytes(sizeof(ulong));
            jid = BitConverter.ToUInt64(bytes).ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(20, '0');
        }
        while (!usedJids.Add(jid));

        return jid;
    }

    public bool CheckHash(ApiContext context, string hash)
    {
        return true;
    }

    private static string GetIpHash(ApiContext context)
    {
        // The IP with "_" appended is hashed through StringHelper.GetSha1Hash; the result is only
        // stored as the cache value in _dictionary.
        var ipHash = StringHelper.GetSha1Hash(context.Ip + "_");
        return ipHash;
    }

    /// <summary>
    /// A cached IP returns true without touching the repository; an IP on the whitelist is cached
    /// and allowed; any other IP is refused.
    /// </summary>
    public bool CanRegister(ApiContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (_dictionary.ContainsKey(context.Ip))
            return true;

        if (_confirmRequestsRepository.IsIpInWhiteList(context.Ip))
        {
            _dictionary[context.Ip] = GetIpHash(context);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Common owner checks run first for both paths. A non-blank Code sends the request to the
    /// invitation path, which skips the hash call and the CanRegisterCustomer setting check.
    /// </summary>
    public CustomerInfoModel Register(CustomerInfoModel customer, ApiContext context)
    {
        RegisterCommonCheck(customer);

        // Регистрация по ссылк
        if (!string.IsNullOrWhiteSpace(customer.Code))
        {
            return RegisterByLink(customer);
        }

        CheckHash(context, customer.Hash);
        return RegisterCompany(customer);
    }

    private CustomerInfoModel RegisterCompany(CustomerInfoModel customer)
    {
        // Only the presence of the setting is tested: any non-empty value allows customer
        // self-registration.
        if (string.IsNullOrEmpty(_messageSettingsService.GetByKey(MessageKeys.CanRegisterCustomer)))
        {
            throw new ApiException(ApiStatusCode.BadRequest, (int)ApiKnowErrorCode.NotConfiguredCanRegisterCustomer, MessageResourceHelper.NotConfiguredCanRegisterCustomer);
        }

        var owner = customer.Owner;
        // The company name becomes the customer's Title, and Company is cleared before the
        // customer is saved.
        if (string.IsNullOrWhiteSpace(customer.Company))
        {
            throw new ApiException(ApiStatusCode.BadRequest, (int)ApiKnowErrorCode.EmptyCustomerName, MessageResourceHelper.EmptyCustomerName);
        }

        customer.Title = customer.Company;
        customer.Company = string.Empty;

        if (string.IsNullOrEmpty(customer.Alias))
        {
            // A missing alias is built from the transliterated title. On a clash the numeric
            // suffix is appended to that base alias, not to the last attempt. For example, if
            // "acme" and "acme0" exist, the result is "acme1".
            customer.Alias = customer.Title.Transliteration();

            var alias = customer.Alias;
            var existsAlias = _customersService.GetByAlias(alias);
            var i = 0;
            while (existsAlias != null)
            {
                customer.Alias = $"{alias}{i}";
                existsAlias = _customersService.GetByAlias(customer.Alias);
                ++i;
            }
        }

        // Checks the owner email again, this time through IUserService.Get, right before the
        // customer is created.
        var user = _userService.Get(owner.Email);
        if (user != null)
        {
            throw new ApiException(ApiStatusCode.Conflict, (int)ApiKnowErrorCode.UserIsExists, MessageResourceHelper.UserIsExists);
        }

        // Each following step writes data, and nothing here undoes earlier steps when a later one
        // throws. For example, a missing email server in SaaS mode throws after the customer and
        // its owner already exist.
        var customerResult = _customersService.AddNew(customer, null, false);

        // The owner is created as a confirmed, active, unblocked user whose ExternalId is the
        // owner email and whose login is derived from it; AddUserByAdmin applies the customer
        // password policy to the supplied password.
        var userResult = AddUserByAdmin(
            new AddAdminUserRequest
            {
                Email = owner.Email,
                ExternalId = owner.Email,
                FirstName = owner.FirstName,
                Surname = owner.Surname,
                Login = Storage.Server.Services.Impl.Helpers.MessageSettingsHelper.SaasLoginResolve(owner.Email),
                IsConfirmed = true,
                CustomerId = customerResult.Id,
                IsBlocked = false,
                UserStatus = Contracts.Models.UserStatus.Active,
                Organization = customer.Title,
                Password = owner.Password,
                SkipAddCustomerIfNotExists = true,
            });

        // AddUserByAdmin returns only a ChatUserShort, so the full User is reloaded for its
        // Contact and Email.
        user = _userService.GetByIds(new List<long> { userResult.Id }).FirstOrDefault();

        if (user == null)
        {
            throw new ApiException(ApiStatusCode.InternalServerError, (int)ApiKnowErrorCode.UnknownError, "User is null");
        }

        // The customer is created without an owner, so ownership is set only once the user exists.
        _customersService.ChangeOwner(customerResult.Id, user.Id);

        _userQuotaService.SetDefaultCustomerQuota(user.Id, customerResult.Id);

        // The lowest-id mail server of the new customer is required in SaaS mode; outside SaaS a
        // null server is passed to CreateSpaceEmail.
        var emailServer = GetEmailServer(customerResult.Id);

        if (MessageSettingsHelper.IsSaas(_messageSettingsService) && emailServer is null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, (int)ApiKnowErrorCode.NotFoundEmailServer, MessageResourceHelper.NotFoundEmailServer);
        }

        CreateSpaceEmail(owner, user, emailServer);

        var roles = _roleService.GetByCustomer(new List<int> { customerResult.Id });
        // Every Admin-type role of the new customer is granted to the owner, and the user's role
        // cache is reset so that the grants take effect.
        var adminRoles = roles.Where(x => x.Type == RoleType.Admin).Select(x => x.Id).ToList();
        if (adminRoles.FastAny())
        {
            _roleRepository.AddUserRole(user.Id, adminRoles);
            _roleService.ResetUserCache(user.Id);
        }

        // The first Free tariff with a positive Id, in GetAll order, is used; with no such tariff
        // no tenant quota is written.
        var tariff = _paymentTariffRepository.GetAll().FirstOrDefault(x => x.Id > 0 && x.Type == PaymentTariffType.Free);

        if (tariff is not null)
        {
            int diskSpace = tariff.DiskSpace;
            // Starting limits are the tariff's DiskSpace and 99_999 active users; non-null
            // MaxUsers and MaxDiskSpace in the tariff JSON replace them. For example, DiskSpace 10
            // with Json {"MaxUsers":5} gives ActiveUsers 5 and MaxTotalSize 10.
            int activeUsers = 99_999;
            if (!string.IsNullOrWhiteSpace(tariff.Json))
            {
                var additional = JsonConvert.DeserializeObject<PaymentTariffAdditional>(tariff.Json);
                if (additional is not null)
                {
                    if (additional.MaxUsers.HasValue)
                        activeUsers = additional.MaxUsers.Value;

                    if (additional.MaxDiskSpace.HasValue)
                        diskSpace = additional.MaxDiskSpace.Value;
                }
            }

            // The tenant quota is named after the alias, costs nothing in total, takes Quantity
            // from the tariff period and has its Stamp set 100 years after now.
            var quota = new TenantQuota
                        {
                            Name = customer.Alias,
                            ActiveUsers = activeUsers,
                            MaxFileSize = 100,
                            MaxTotalSize = diskSpace,
                            Visible = TenantQuotaState.None,
                            TenantId = customerResult.Id,
                            Price = (double)tariff.Price,
                            TotalPrice = 0,
                            TariffId = tariff.Id,
                            Stamp = DateTime.UtcNow.AddYears(100),
                            Quantity = tariff.Period,
                            Comment = "Registration",
                            CreateOn = DateTime.UtcNow,
                        };

            _tenantQuotaRepository.Save(quota);

        }

        // The returned owner is rebuilt from the stored user, so the request's password is not
        // copied into this model.
        customerResult.Owner = new CustomerOwnerModel()
        {
            Email = user.Email,
            FirstName = user.Contact.FirstName,
            Surname = user.Contact.Surname,
            Id = user.Id,
        };

        return customerResult;
    }

    /// <summary>
    /// The invitation, not the request, decides the customer: the code must validate to an active
    /// invitation, and the request's Company only reaches the user's Organization field. The
    /// returned model reuses the request's owner object with the new user id set.
    /// </summary>
    private CustomerInfoModel RegisterByLink(CustomerInfoModel customer)
    {
        var owner = customer.Owner;

        // Register only calls this method when Code is non-blank.
        var data = _confirmService.ValidateInvitation(customer.Code!);
        if (!data.IsActive)
        {
            throw new ApiException(ApiStatusCode.BadRequest, (int)ApiKnowErrorCode.ObjectIsNotActive, MessageResourceHelper.ObjectIsNotActive);
        }

        // The mail server is checked before the customer's existence, so in SaaS mode an
        // invitation for a customer without a server fails with NotFoundEmailServer first.
        var emailServer = GetEmailServer(data.CustomerId);

        if (MessageSettingsHelper.IsSaas(_messageSettingsService) && emailServer is null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, (int)ApiKnowErrorCode.NotFoundEmailServer, MessageResourceHelper.NotFoundEmailServer);
        }

        var customerDal = _customersService.GetById(data.CustomerId);
        if (customerDal == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, (int)ApiKnowErrorCode.CustomerIsNotExists, MessageResourceHelper.CustomerIsNotExists);
        }

        var res = AddUserByAdmin(
            new AddAdminUserRequest
            {
                Email = owner.Email,
                ExternalId = owner.Email,
                FirstName = owner.FirstName,
                Surname = owner.Surname,
                Login = Storage.Server.Services.Impl.Helpers.MessageSettingsHelper.SaasLoginResolve(owner.Email),
                IsConfirmed = true,
                CustomerId = customerDal.Id,
                IsBlocked = false,
                UserStatus = Contracts.Models.UserStatus.Active,
                Organization = customer.Company,
                Password = owner.Password,
                SkipAddCustomerIfNotExists = true,
            });

        // The log message and the error are produced when the freshly added id cannot be read
        // back.
        var user = _userService.GetByIds(new List<long> { res.Id }).FirstOrDefault();
        if (user == null)
        {
            _logger.LogError("Registration error, not found user {UserShortId}", res.Id);
            throw new ApiException(ApiStatusCode.InternalServerError, (int)ApiKnowErrorCode.UnknownError, "User is null");
        }

        CreateSpaceEmail(owner, user, emailServer);

        // Here the mailbox is created before the default quota is assigned, the reverse of the
        // order in RegisterCompany.
        _userQuotaService.SetDefaultCustomerQuota(user.Id, customerDal.Id);

        owner.Id = user.Id;

        return new CustomerInfoModel
        {
            Alias = customerDal.Alias,
            Company = customerDal.Company,
            Title = customerDal.Title,
            Owner = owner,
        };
    }

    /// <summary>
    /// Does nothing unless the user's email is recognized by MessageSettingsHelper.IsSpaceEmail. In
    /// that case the mailbox is created on the integration with the owner's plain password and then
    /// stored for the user. A missing integration setup gives BadRequest before anything is
    /// written.
    /// </summary>
    private void CreateSpaceEmail(CustomerOwnerModel owner, User user, EmailServer? server)
    {
        if (MessageSettingsHelper.IsSpaceEmail(user.Email)) // Space Email
        {
            var userEmail = new UserEmail
                            {
                                Email = owner.Email,
                                UserId = user.Id,
                                Password = owner.Password,
                                EmailServer = server,
                            };

            if (!_emailServerIntegrationService.HasIntegrationSetup(userEmail))
            {
                throw new ApiException(ApiStatusCode.BadRequest, (int)ApiKnowErrorCode.EmailPasswordEmpty, "Please setup ssh integration");
            }

            _emailServerIntegrationService.AddEmail(owner.Email, owner.Password, userEmail);
            _emailService.SaveExists(userEmail, user, true);
        }
    }

    /// <summary>
    /// The checks run in a fixed order: model present, email non-blank, email parsable, no existing
    /// user with that email, password non-blank, email valid, password meets the email-password
    /// rule. An existing email therefore yields Conflict even when the password is blank.
    /// </summary>
    private void RegisterCommonCheck(CustomerInfoModel customer)
    {
        if (customer is null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, (int)ApiKnowErrorCode.EmptyParameter, MessageResourceHelper.EmptyParameter);
        }

        var owner = customer.Owner;

        if (string.IsNullOrWhiteSpace(owner.Email))
        {
            throw new ApiException(ApiStatusCode.BadRequest, (int)ApiKnowErrorCode.InputEmptyEmail, MessageResourceHelper.InputEmptyEmail);
        }

        if (owner.Email.ParseEmail() is null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, (int)ApiKnowErrorCode.InvalidEmail, MessageResourceHelper.InvalidEmail);
        }

        if (_userService.GetByEmail(owner.Email) != null)
        {
            throw new ApiException(ApiStatusCode.Conflict, (int)ApiKnowErrorCode.UserIsExists, MessageResourceHelper.UserIsExists);
        }

        if (string.IsNullOrWhiteSpace(owner.Password))
        {
            throw new ApiException(ApiStatusCode.BadRequest, (int)ApiKnowErrorCode.InvalidPassword, MessageResourceHelper.InvalidPassword);
        }

        if (!owner.Email.IsValidEmail())
        {
            throw new ApiException(ApiStatusCode.BadRequest, (int)ApiKnowErrorCode.InvalidEmail, MessageResourceHelper.InvalidEmail);
        }

        if (!owner.Password.IsValidateEmailPassword())
        {
            throw new ApiException(ApiStatusCode.BadRequest, (int)ApiKnowErrorCode.InvalidCustomerPassword, MessageResourceHelper.InvalidPassword);
        }
    }

    /// <summary>
    /// Adds or updates one user. The lookup tries ExternalId first and then login or email, unless
    /// the caller says that lookup was already done. An existing user with IsBlocked is blocked and
    /// returned at once. Otherwise request fields are copied onto the user, which is saved when new
    /// or changed. Patterns, quota relation and email confirmation are applied after saving.
    /// </summary>
    public ChatUserShort AddUserByAdmin(AddAdminUserRequest request)
    {
        if (request is null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, (int)ApiKnowErrorCode.EmptyParameter, MessageResourceHelper.EmptyParameter);
        }

        if (_logger.IsEnabled(LogLevel.Information))
            _logger.LogInformation("Try Add user ExternalId:{RequestLogin}", request.Login);

        if (request.CustomerId == 0)
        {
            throw new ApiException(ApiStatusCode.BadRequest, (int)ApiKnowErrorCode.EmptyCustomer, MessageResourceHelper.EmptyCustomer);
        }

        // In SaaS mode the login is always derived from the email, and the caller's request object
        // is changed in place.
        if (MessageSettingsHelper.IsSaas(_messageSettingsService))
        {
            request.Login = Storage.Server.Services.Impl.Helpers.MessageSettingsHelper.SaasLoginResolve(request.Email);
        }

        if (string.IsNullOrWhiteSpace(request.Login))
        {
            throw new ApiException(ApiStatusCode.BadRequest, (int)ApiKnowErrorCode.EmptyOrWhiteSpaceLogin, MessageResourceHelper.EmptyOrWhiteSpaceLogin);
        }

        // A blank phone becomes an empty string. A non-LDAP phone is parsed and then normalized,
        // and the null-conditional gives null when parsing yields null. An LDAP phone gets
        // comparison normalization instead.
        string? phoneNumber = string.IsNullOrWhiteSpace(request.Phone)
                                  ? string.Empty
                                  : string.IsNullOrWhiteSpace(request.LoginLdap)
                                      ? request.Phone?.ParsePhone()
                                      ?.NormalizePhone()
                                      : request.Phone?.NormalizePhoneForComparison();

        User user = null;
        // Find by external Id
        if (!string.IsNullOrWhiteSpace(request.ExternalId))
        {
            user = _userRepository.GetExternalId(request.ExternalId);
            if (user is not null)
            {
                if (_logger.IsEnabled(LogLevel.Information))
                    _logger.LogInformation("User found by ExternalId:{RequestExternalId} login:{RequestLogin}", request.ExternalId, request.Login);
            }
        }

        // Поиск по логину и email только если поиск по externalId не сработал
        if (!request.AlreadyCallTryFound && user is null && !string.IsNullOrWhiteSpace(request.Login))
        {
            // TryFound may return several users; the first one is taken.
            user = _userRepository.TryFound(request.Login, request.Email)?.FirstOrDefault();
            if (user is not null)
            {
                if (_logger.IsEnabled(LogLevel.Information))
                    _logger.LogInformation("User found by Login:{RequestLogin} Or Email:{RequestEmail} login:{Login}", request.Login, request.Email, user.Login);
            }
        }

        // External Id
        string externalId = string.IsNullOrEmpty(request.ExternalId) ? string.IsNullOrEmpty(request.Email) ? request.Login : request.Email : request.ExternalId;

        var customer = _customersService.GetById(request.CustomerId);
        if (customer == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, (int)ApiKnowErrorCode.CustomerIsNotExists, MessageResourceHelper.CustomerIsNotExists);
        }
        // Runs before any write, so a foreign or unknown quota rejects the request without side
        // effects and a non-positive QuotaId is reset to null.
        ValidateRequestedQuota(request);

        bool isNewUser = user is null;
        // The password policy applies only to new non-LDAP users with an explicit password.
        // Existing users' password hashes are never touched by this method.
        if (isNewUser && !string.IsNullOrEmpty(request.Password) && string.IsNullOrEmpty(request.LoginLdap))
        {
            PasswordHelper.EnsurePasswordForCustomer(request.Password, customer.Id, _customerSettingsService, _messageSettingsService);
        }
        // For an existing user, IsBlocked persists only the Blocked status and returns. The
        // request's other fields, the quota, the patterns and the email change are all skipped.
        if (user is not null && request.IsBlocked)
        {
            user.Contact.State = ContactState.Ban;
            user.Status = UserStatus.Blocked;
            _userRepository.ChangeStatus(user.Id, UserStatus.Blocked);

            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation(
                    "User was Blocked Login:{RequestLogin} UserId:{UserId} ExternalId:{RequestExternalId}",
                    request.Login,
                    user.Id,
                    request.ExternalId);

            return UserExtensions.MapShort(user, _confirmRequestsRepository.GetByUserId(user.Id), customer);
        }

        // Tracks whether an existing user must be saved; it is set to true at once for a new user.
        var wasChanged = false;
        var additional = new ContactAdditional();

        UserStatus status;

        if (isNewUser)
        {
            wasChanged = true;
            user = new User();
            var password = Guid.NewGuid().ToString();
            if (!string.IsNullOrEmpty(request.Password))
            {
                password = request.Password;
            }

            // The hash receives externalId along with the password; externalId is the first
            // non-empty of ExternalId, Email and Login, the same rule as GetExternalId.
            user.PasswordHash = _passwordService.GetHashDefault(password, externalId);
            user.CustomerId = customer.Id;
            user.DateOfCreate = DateTime.UtcNow;

            user.Culture = string.IsNullOrWhiteSpace(customer.Culture) ? _messageSettingsService.GetDefaultCulture() : customer.Culture;
            additional.Profile = request.Profile;
            additional.PostIndex = request.PostIndex;
            additional.Country = request.Country;
            if (request.ShouldUpdateAdditionalPhoneNumber)
            {
                additional.AdditionalPhoneNumber = request.AdditionalPhoneNumber;
            }

            additional.Position = request.Position;
            additional.Company = request.Organization;
            additional.AdditionalEmail = request.AdditionalEmail;
            additional.TeamNumber = request.TeamNumber;

            // PhoneNumber is filled only when ShouldUpdatePhone is set, and Contact.Login prefers
            // the LDAP login.
            user.Contact = new Contact()
                           {
                               FirstName = request.FirstName,
                               MiddleName = request.MiddleName,
                               Surname = request.Surname,
                               PhoneNumber = request.ShouldUpdatePhone ? phoneNumber : null,
                               Login = request.LoginLdap ?? request.Login,
                               Email = request.Email,
                               Type = UserType.User,
                               BirthDate = request.BirthDate,
                               Address = request.Address,
                               IsConfirmed = request.IsConfirmed,
                               Json = JsonConvert.SerializeObject(additional),
                               ExternalId = externalId,
                           };

            // A new user with no valid quota gets the customer's default quota id, which stays
            // null when the customer has none.
            request.QuotaId ??= _userQuotaService.GetDefault(request.CustomerId)?.Id;
        }
        else
        {
            // The stored extra fields are loaded from JSON. A literal "null" deserializes to null,
            // which the next line replaces with an empty object.
            if (!string.IsNullOrWhiteSpace(user.Contact.Json))
            {
                additional = JsonConvert.DeserializeObject<ContactAdditional>(user.Contact.Json);
            }

            additional ??= new ContactAdditional();

            // A changed additional phone counts only when the request asks for that field to be
            // updated.
            if (request.ShouldUpdateAdditionalPhoneNumber && additional.AdditionalPhoneNumber != request.AdditionalPhoneNumber)
            {
                wasChanged = true;
            }

            // Any difference in the extra profile fields marks the user changed, and the request
            // values then overwrite the stored ones.
            if (additional.Profile != request.Profile ||
                additional.PostIndex != request.PostIndex ||
                additional.Country != request.Country ||
                additional.Position != request.Position ||
                additional.Company != request.Organization ||
                additional.AdditionalEmail != request.AdditionalEmail ||
                additional.TeamNumber != request.TeamNumber)
            {
                wasChanged = true;
            }

            additional.Profile = request.Profile;
            additional.PostIndex = request.PostIndex;
            additional.Country = request.Country;
            if (request.ShouldUpdateAdditionalPhoneNumber)
            {
                additional.AdditionalPhoneNumber = request.AdditionalPhoneNumber;
            }

            additional.Position = request.Position;
            additional.Company = request.Organization;
            additional.AdditionalEmail = request.AdditionalEmail;
            additional.TeamNumber = request.TeamNumber;

            // Compares the stored user and contact with the request. Any mismatch, or a requested
            // phone that differs, marks the user changed; the empty branch means equal.
            if (user.Email == request.Email &&
                user.Login == request.Login &&
                user.Gender == request.Gender &&
                user.Type == request.UserType &&
                user.Status == request.UserStatus &&
                user.Name == user.Contact.GetFullName() &&
                user.Contact.FullName == user.Name &&
                user.CustomerId == customer.Id &&
                user.Contact.Login == (request.LoginLdap ?? request.Login) &&
                user.Contact.ExternalId == externalId &&
                user.Contact.FirstName == request.FirstName &&
                user.Contact.Surname == request.Surname &&
                user.Contact.Address == request.Address &&
                user.Contact.Department == request.Department &&
                user.Contact.Notes == request.Notes &&
                user.Contact.BirthDate == request.BirthDate &&
                !(request.ShouldUpdatePhone && user.Contact.PhoneNumber != phoneNumber) &&
                user.Contact.MiddleName == request.MiddleName &&
                user.Contact.IsConfirmed == request.IsConfirmed
            )
            {
                // Nothing
            }
            else
            {
                wasChanged = true;
            }

            // An existing blocked user with no quota in the request gets the customer's default
            // quota applied again.
            if (request.QuotaId is null && user.Status == UserStatus.Blocked)
            {
                request.QuotaId = _userQuotaService.GetDefault(request.CustomerId)?.Id;
            }

            // A request that blocks or unblocks relative to the stored status always forces a
            // save.
            if (request.IsBlocked != (user.Status == UserStatus.Blocked))
            {
                wasChanged = true;
            }
        }

        // These assignments run for new and existing users alike, so the stored fields always end
        // up equal to the request's.
        user.Email = request.Email;
        user.Login = request.Login;
        user.Gender = request.Gender;
        user.Type = request.UserType;
        user.Status = request.UserStatus;
        user.Name = user.Contact.GetFullName();
        user.Contact.FullName = user.Name;
        user.CustomerId = customer.Id;
        user.Contact.Login = request.LoginLdap ?? request.Login;
        user.Contact.ExternalId = externalId;
        user.Contact.FirstName = request.FirstName;
        user.Contact.Surname = request.Surname;
        user.Contact.MiddleName = request.MiddleName;
        user.Contact.IsConfirmed = request.IsConfirmed;
        user.Contact.Email = request.Email;
        user.Contact.Address = request.Address;
        user.Contact.Department = request.Department;
        user.Contact.Notes = request.Notes;

        if (request.ShouldUpdatePhone)
        {
            user.Contact.PhoneNumber = phoneNumber;
        }

        // The phone list is replaced by a single mobile entry only when the flag is set and the
        // number is non-blank; a blank number leaves the list as it is.
        if (request.ShouldUpdateAdditionalPhoneNumber && !string.IsNullOrWhiteSpace(request.AdditionalPhoneNumber))
        {
            user.Contact.PhoneNumbers = new List<ContactPhoneEntity>
            {
                new ContactPhoneEntity
                {
                    PhoneNumber = request.AdditionalPhoneNumber,
                    PhoneType = ContactPhoneTypeEnum.MobilePhone,
                }
            };
        }

        user.Contact.Json = JsonConvert.SerializeObject(additional);

        // The requested status is applied first, then IsBlocked overrides it with Blocked and bans
        // the contact; the final status is the one passed to ChangeStatus.
        status = request.UserStatus;
        user.Status = status;

        user.Contact.State = ContactState.Active;

        if (request.IsBlocked)
        {
            user.Contact.State = ContactState.Ban;
            user.Status = UserStatus.Blocked;
            status = UserStatus.Blocked;
        }

        if (_logger.IsEnabled(LogLevel.Information))
            _logger.LogInformation(
                "Add user Login:{RequestLogin}; ExternalId:{RequestExternalId};isNewUser:{IsNewUser};user.Id:{UserId};wasChanged:{WasChanged}",
                request.Login,
                request.ExternalId,
                isNewUser,
                user.Id,
                wasChanged);

        if (isNewUser)
        {
            // The user returned by SaveUsersByAdmin replaces the local one, so the id used by
            // InitializeUserSettings and all later steps is the stored one.
            user = _userService.SaveUsersByAdmin(user).Item2;
            // Settings
            InitializeUserSettings(customer.Id, user);
        }
        else if (wasChanged)
        {
            // An unchanged existing user is neither saved nor has its status rewritten.
            _userService.Save(user);
            _userRepository.ChangeStatus(user.Id, status);
        }

        // The directory pattern is copied on every call, for new and existing users, while the
        // event pattern is copied only for new users.
        _directoryService.CopyPattern(user);

        if (isNewUser)
        {
            _eventService.CopyPattern(user);
        }

        // Any quota left on the request, whether explicit or a default filled in above, is linked
        // to the user.
        if (request.QuotaId is not null)
        {
            _quotaRelationsService.Update(EntityTypes.User, user.Id, request.QuotaId.Value, null);
        }

        // Runs the email-change flow with existence and confirm-request checks turned off. It is
        // triggered by the request's own IsNewUser flag, not by whether a user was found.
        if (!request.IsNewUser && !request.IsConfirmed && !string.IsNullOrEmpty(request.Email))
        {
            _userManager.ChangeEmail(
                new ChangeEmailEntity
                {
                    NewEmail = request.Email,
                    UserId = user.Id,
                    UrlServerName = request.UrlServerName,
                    Type = (int)user.Type,
                    CheckConfirmRequests = false,
                    SkipCheckExists = true,
                });
        }

        // The user's confirm request, looked up by id, goes into the returned short model.
        var link = _confirmRequestsRepository.GetByUserId(user.Id);
        return UserExtensions.MapShort(user, link, customer);
    }

    /// <summary>
    /// A missing or non-positive QuotaId is cleared to null. For example, 0 becomes null, which
    /// lets a new user fall back to the default quota later. Any other id must exist and belong to
    /// the request's customer.
    /// </summary>
    private void ValidateRequestedQuota(AddAdminUserRequest request)
    {
        if (!request.QuotaId.HasValue || request.QuotaId <= 0)
        {
            request.QuotaId = null;
            return;
        }

        var quota = _userQuotaService.Get(request.QuotaId.Value);
        if (quota is null)
            throw new ApiException(ApiStatusCode.BadRequest, (int)ApiKnowErrorCode.NotFoundQuota, MessageResourceHelper.NotFoundQuota);

        if (quota.CustomerId != request.CustomerId)
            throw new ApiException(ApiStatusCode.BadRequest, (int)ApiKnowErrorCode.NoEqualsCustomers, MessageResourceHelper.NoEqualsCustomers);
    }

    /// <summary>
    /// New users start from the customer's folder-structure flag; the time zone is copied only when
    /// the customer has one.
    /// </summary>
    private void InitializeUserSettings(int customerId, User user)
    {
        var customerSettings = _customerSettingsService.Get(customerId);
        var userSettings = _userSettingsService.Get(user);
        userSettings.UserId = user.Id;
        userSettings.CustomerId = user.CustomerId;
        userSettings.ShowFolderStructureOnNavigation = customerSettings.ShowFolderStructureOnNavigation;

        if (customerSettings.TimeZoneId.HasValue)
        {
            userSettings.Timezone = new UserTimezone { Id = customerSettings.TimeZoneId.Value };
        }

        _userSettingsService.Save(user, userSettings);
    }

    /// <summary>
    /// The AppType setting, which defaults to "pack", returns true on "pack" without even looking
    /// up the customer. Otherwise the customer must exist, and the tenant's ActiveUsers must exceed
    /// the current user count. For example, a limit of 5 with 5 users gives false, and a missing
    /// tenant quota makes the lifted comparison false.
    /// </summary>
    public bool IsCanAddUser(int customerId)
    {
        if (_messageSettingsService.GetDefault(MessageKeys.AppType, "pack") == "pack")
        {
            return true;
        }

        var customer = _customersService.GetById(customerId);
        if (customer == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, (int)ApiKnowErrorCode.CustomerIsNotExists, MessageResourceHelper.CustomerIsNotExists);
        }

        var quota = _tenantQuotaRepository.GetByTenantId(customerId);
        var result = _customersService.UserCountByCustomer(customerId);

        return quota?.ActiveUsers > result.Count;
    }

    /// <summary>
    /// Takes the server with the smallest Id; MinBy returns null for an empty sequence of a
    /// reference type, which the SaaS checks rely on.
    /// </summary>
    private EmailServer? GetEmailServer(int customerId)
    {
        return _emailServerRepository.GetServer(customerId).MinBy(x => x.Id);
    }
}
