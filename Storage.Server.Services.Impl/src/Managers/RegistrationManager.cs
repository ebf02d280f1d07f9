/*
 * Handles account sign-up and sign-in for chat users. It sends and checks one-time codes, creates
 * users with their contacts and devices, issues and refreshes auth tokens, resets passwords and
 * imports contact lists. Codes are generated here, stored through ICodesRepository under a device
 * id plus a phone or email, delivered through RabbitMQ, and consumed by CheckingCode before any
 * code-confirming method touches users. User lookup always tries email, then phone, then login.
 * New accounts always pass through CreateUser. Sign-in paths end in IAuthTokenService and return a
 * short user view built from the user's pending confirm requests and customer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Common.Balancers;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Validation;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Services;
using Storage.Server.Contracts.Services.Entities;
using Storage.Server.Contracts.V2.Auth;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Auth.Entities;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Helpers;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.Managers;

/// <summary>
/// Stateless apart from its injected services, the trim set and two attempt limits, so one instance
/// can serve many requests.
/// </summary>
public sealed class RegistrationManager : IRegistrationManager
{
    private readonly ILogger _logger;
    private readonly IUserService _userService;
    private readonly IRabbitMqService _mqService;
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly IBalancerProvider _balancerProvider;
    private readonly IAuthTokenService _authTokenService;
    private readonly IUserRepository _userRepository;
    private readonly IDeviceRepository _deviceRepository;
    private readonly ICustomerRepository _customerRepository;
    private readonly IDirectoryService _directoryService;
    private readonly IPasswordService _passwordService;
    private readonly ICustomerSettingsService _customerSettingsService;
    private readonly ICustomersService _customersService;
    private readonly char[] _trimChars;
    private readonly IChatUserManager _userManager;
    private readonly IEmailBuilder _emailBuilder;
    private readonly IConfirmRequestsRepository _confirmRequestsRepository;
    private readonly ICodesRepository _codesRepository;
    private readonly IChatUserRelationsRepository _relationsRepository;

    /// <summary>
    /// The first of the two limits handed to ICodesRepository.UseAttempt on every code check.
    /// </summary>
    private const int MaxCheckCodeAttempts = 5;
    /// <summary>
    /// The second limit handed to UseAttempt. It is larger than MaxCheckCodeAttempts, so it applies
    /// across more attempts than the first.
    /// </summary>
    private const int MaxCheckCodeAttemptsPerLogin = 20;

    public RegistrationManager(IUserService userService,
                               IRabbitMqService mqService,
                               IMessageSettingsService messageSettingsService,
                               IBalancerProvider balancerProvider,
                               IAuthTokenService authTokenService,
                               IUserRepository userRepository,
                               IDeviceRepository deviceRepository,
                               ICustomerRepository customerRepository,
                               IDirectoryService directoryService,
                               IPasswordService passwordService,
                               ICodesRepository codesRepository,
                               IChatUserManager userManager,
                               IEmailBuilder emailBuilder,
                               ILoggerFactory loggerFactory,
                               IConfirmRequestsRepository confirmRequestsRepository,
                               ICustomerSettingsService customerSettingsService,
                               ICustomersService customersService,
                               IChatUserRelationsRepository relationsRepository)
    {
        _relationsRepository = relationsRepository;
        // Only the logger factory is checked here, because it is dereferenced at once to create
        // the named logger. The other services are stored as given.
        ArgumentNullException.ThrowIfNull(loggerFactory);

        _userService = userService;
        _mqService = mqService;
        _logger = loggerFactory.CreateLogger("RegistrationManager");
        _messageSettingsService = messageSettingsService;
        _balancerProvider = balancerProvider;
        _authTokenService = authTokenService;
        _userRepository = userRepository;
        _deviceRepository = deviceRepository;
        _customerRepository = customerRepository;
        _directoryService = directoryService;
        _passwordService = passwordService;
        _codesRepository = codesRepository;
        _userManager = userManager;
        _emailBuilder = emailBuilder;
        _confirmRequestsRepository = confirmRequestsRepository;
        // Built once per instance and reused by every Trim call, so each request does not allocate
        // a new array.
        _trimChars = new[] { ' ', '\u00A0', '\t' };
        _customerSettingsService = customerSettingsService;
        _customersService = customersService;
    }

    /// <summary>
    /// Resolves the caller from the token and returns false when the token is unknown or the list
    /// is null. An empty list still returns true after saving no relations.
    /// </summary>
    public bool UpdateContactList(UpdateContactListRequest request, string token)
    {
        var user = _userManager.GetByToken(token);
        if (user == null || request?.ContactList == null)
        {
            return false;
        }

        // The contacts of the list that the user has no relation to yet become his contacts; the
        // stored relations keep their names and states.
        var stored = _relationsRepository.Get(user.Id).Select(x => x.ContactId).ToHashSet();
        // Drops null entries, non-positive ids, contacts the user already has and the user's own
        // contact, then de-duplicates. For a list of [5, 5, 7, 0] where 7 is already stored,
        // contactIds becomes [5].
        var contactIds = request.ContactList.Where(x => x != null && x.Id > 0 && !stored.Contains(x.Id) && x.Id != user.ContactId)
            .Select(x => x.Id).Distinct().ToList();
        // Looks up which of the new contacts belong to registered users, keyed by contact id, so
        // each relation can be linked to that user.
        var users = _userRepository.GetByContactId(contactIds).Where(x => x.ContactId.HasValue).ToDictionary(x => x.ContactId.Value);
        // For a contact id listed twice, only the first entry is kept, so its name wins: {5,"A"}
        // and {5,"B"} give one relation named "A". UserId stays null when the contact has no
        // registered user.
        _relationsRepository.Save(request.ContactList.Where(x => contactIds.Contains(x.Id)).GroupBy(x => x.Id).Select(x => x.First())
            .Select(x => new ChatUserRelation
            {
                OwnerId = user.Id,
                ContactId = x.Id,
                Name = x.Name,
                UserId = users.TryGetValue(x.Id, out var contactUser) ? contactUser.Id : null,
                Enable = true,
                State = ChatUserRelationState.Imported
            }).ToList());
        return true;
    }

    /// <summary>
    /// QR sign-up. It finds or creates the user, then issues a six-digit code that is stored and
    /// also returned to the caller through contact.Code. No message is published here, although the
    /// status string reads SMSSend.
    /// </summary>
    public string Register(ContactQr contact)
    {
        ArgumentNullException.ThrowIfNull(contact);
        // A missing device id gets a fresh GUID. Codes are stored under the device id, so the
        // generated value is what the later code check must use.
        contact.DeviceId = string.IsNullOrEmpty(contact.DeviceId) ? Guid.NewGuid().ToString() : contact.DeviceId;

        ArgumentValidation.ThrowIfNullOrEmpty(contact.Login, "contact.Login");
        ArgumentValidation.ThrowIfNullOrEmpty(contact.FullName, "contact.FullName");

        User user;
        // With no email, the user is looked up by parsed phone. A phone that does not parse is
        // rejected before any lookup.
        if (string.IsNullOrEmpty(contact.Email))
        {
            var phone = contact.PhoneNumber.Trim(_trimChars).ParsePhone();
            if (string.IsNullOrEmpty(phone))
                throw new ApiException(ApiStatusCode.BadRequest, "SendCode_InvalidPhoneNumber");
            user = _userRepository.GetByPhone(phone);
        }
        else
        {
            user = _userRepository.GetByEmail(contact.Email);
        }

        if (user == null)
        {
            // A new QR user gets Login as its login, a random GUID as its password hash and
            // UserType.Device. The device saved below gets the same kind of random hash, so
            // neither can be matched by a known password.
            user = GetNewChatUserData(contact.Login, Guid.NewGuid().ToString(), UserType.Device);
            user.Name = contact.FullName ?? contact.Login;
            user.Email = contact.Email;
            _userService.SaveUsers(user);

            var device = new Device()
            {
                Type = DeviceType.Unknown,
                UserId = user.Id,
                DeviceUid = contact.DeviceId,
                Description = "QR CODE",
                Status = DeviceStatus.Active,
                CreatedAt = DateTime.UtcNow,
                PasswordHash = Guid.NewGuid().ToString(),
                DeviceModel = "Unknown",
                ClientVersion = "1.1",
                OsVersion = "empty"
            };
            _deviceRepository.Save(device);
        }

        // The upper bound is exclusive, so the code ranges from 100000 to 999998 and is always six
        // digits.
        var code = RandomNumberGenerator.GetInt32(100000, 999999);
        contact.Code = code.ToString(CultureInfo.InvariantCulture);
        // Stored under the device id and contact.Login, not under the phone or email used for the
        // lookup above.
        _codesRepository.Save(contact.DeviceId, contact.Login, code.ToString(CultureInfo.InvariantCulture));

        return "SendCode_SMSSend";
    }

    /// <summary>
    /// Finds or creates a user and device, then returns tokens. The ExternalId match is tried
    /// first, and only when it misses do the email, phone and login lookups run.
    /// </summary>
    public AuthTokenEntity AddUser(AddUserRequest request)
    {
        if (request == null)
            throw new ApiException(ApiStatusCode.BadRequest);

        User user = null;
        Device device = null;
        if (!string.IsNullOrEmpty(request.ExternalId))
        {
            user = _userRepository.GetExternalId(request.ExternalId);
            if (user != null)
            {
                // With a known ExternalId, an existing device is reused only when it has the same
                // uid for this user. Otherwise a new device is built further down.
                device = _deviceRepository.GetByUid(request.DeviceId, user.Id);
            }
        }

        if (user == null)
        {
            // A CustomerId of 0 means unset and is mapped to customer 1. The same rule appears in
            // RegisterUser and CheckCode.
            if (request.CustomerId == 0)
                request.CustomerId = 1;

            // A phone that was sent but fails to parse is rejected. A missing phone gives null,
            // and the email then falls back to it, so a phone-only request uses the phone as email
            // and login.
            var phone = request.Phone?.Trim(_trimChars).ParsePhone()?.NormalizePhone();
            if (!string.IsNullOrEmpty(request.Phone) && phone == null)
                throw new ApiException(ApiStatusCode.BadRequest, "Wrong phone number format " + request.Phone);
            var email = request.Email;
            if (string.IsNullOrEmpty(email))
                email = phone;

            ArgumentValidation.ThrowIfNullOrEmpty(request.UserPassword, "request.Password");
            // IgnorePhoneEmail lifts the email-or-phone requirement. CreateUser also skips email
            // confirmation for such requests.
            if (!request.IgnorePhoneEmail)
                ArgumentValidation.ThrowIfNullOrEmpty(email, "request.Phone or request.Email");
            if (string.IsNullOrEmpty(request.Login)) request.Login = email;

            // Lookup order is email, then phone, then login. The first match is reused and no
            // duplicate user is created.
            user = _userRepository.GetByEmail(email);
            if (user == null && !string.IsNullOrEmpty(phone))
                user = _userRepository.GetByPhone(phone);
            if (user == null)
            {
                user = _userRepository.Get(request.Login);
                if (string.IsNullOrEmpty(request.Login)) request.Login = email;
            }

            if (user == null)
            {
                (user, device) = CreateUser(request, phone);
            }
        }

        if (device == null)
        {
            var type = request.Application.GetAppType();
            device = new Device
            {
                Type = type,
                UserId = user.Id,
                DeviceUid = request.DeviceId,
                Status = DeviceStatus.Active,
                PasswordHash = _passwordService.GetHash(request.Password, request.ExternalId),
                CreatedAt = DateTime.UtcNow,
                Description = "Unknown",
                DeviceModel = type.ToString(),
                ClientVersion = "1.1",
                OsVersion = "empty"
            };
            _deviceRepository.Save(device);
        }

        // By default tokens come from LoginSms. IsSkipSendSms switches to GetAuthTokenEntity with
        // the request IP and an empty extra value.
        var tokenResult = !request.IsSkipSendSms
            ? _authTokenService.LoginSms(user, device)
            : _authTokenService.GetAuthTokenEntity(user, device, request.Ip, "");
        return tokenResult;
    }

    /// <summary>
    /// Sends a registration code by SMS when a phone is given, otherwise by email. For an already
    /// registered user without UserPassword, it sends nothing and returns a status telling the
    /// client which step comes next.
    /// </summary>
    public string SendCode(SendCodeEntity request)
    {
        //Num204 Analysis Status, Not Fix Required: Null dereference is not possible because the ThrowIfNull method will perform the check with the ThrowHelper.ThrowArgumentNullException
        ArgumentNullException.ThrowIfNull(request);

        if (string.IsNullOrEmpty(request.Phone) && string.IsNullOrEmpty(request.Email))
        {
            // Both fields are empty here, so this call always throws. It raises the standard
            // validation error naming both fields.
            ArgumentValidation.ThrowIfNullOrEmpty(request.Phone, "request.Phone and request.Email");
        }

        ArgumentValidation.ThrowIfNullOrEmpty(request.DeviceId, "request.DeviceId");
        // Phone takes precedence: when both phone and email are given, only the SMS branch runs
        // and the email is ignored.
        if (!string.IsNullOrEmpty(request.Phone))
        {
            var phone = request.Phone.Trim(_trimChars).ParsePhone();
            if (string.IsNullOrEmpty(phone))
                throw new ApiException(ApiStatusCode.BadRequest, "SendCode_InvalidPhoneNumber");
            var findUserByPhone = _userRepository.GetByPhone(phone);
            if (findUserByPhone != null && string.IsNullOrEmpty(request.UserPassword))
            {
                // Status checks run in order. Unconfirmed or Invited users get UserWasBlocked,
                // users with a password get ExistsPassword, and everyone else gets FirstDevice.
                if (findUserByPhone.Status is UserStatus.Unconfirmed or UserStatus.Invited)
                    return "SendCode_UserWasBlocked";
                if (!string.IsNullOrEmpty(findUserByPhone.PasswordHash))
                    return "SendCode_ExistsPassword";
                return "SendCode_FirstDevice";
            }

            var smsCode = RandomNumberGenerator.GetInt32(100000, 999999);

            // The balancer is asked whether this code may be sent for the phone and device pair
            // under the TimeExpirationSMSValidation setting. When it refuses, nothing is stored or
            // sent and the client gets ManyRequest.
            if (!_balancerProvider.CanSendValue("TimeExpirationSMSValidation", $"{phone}:{request.DeviceId}", smsCode))
            {
                throw new ApiException(ApiStatusCode.BadRequest, "SendCode_ManyRequest");
            }
            // Saved under the device id and the parsed phone. CheckingCode later consumes it using
            // the device id and phone or email sent at that time.
            _codesRepository.Save(request.DeviceId, phone, smsCode.ToString(CultureInfo.InvariantCulture));

            // The template comes from message settings, with a built-in fallback. The code fills
            // the {0} placeholder.
            var templateBody = _messageSettingsService.GetByKey("SMSRegistryTemplate") ?? "Confirmation registration code: /api/v2/auth/CheckCode{0}";
            _mqService.Publish<SendSmsMessage>(new SendSmsMessage
            {
                ParsedPhone = phone,
                TextMessage = string.Format(templateBody, smsCode)
            });
            return "SendCode_SMSSend";
        }

        {
            // Email branch. It uses the raw email with no trimming or parsing, for both the lookup
            // and the code key.
            var findUserByEmail = _userRepository.GetByEmail(request.Email);
            if (findUserByEmail != null && string.IsNullOrEmpty(request.UserPassword))
            {
                if (findUserByEmail.Status is UserStatus.Unconfirmed or UserStatus.Invited)
                    return "SendCode_UserWasBlocked";
                if (!string.IsNullOrEmpty(findUserByEmail.PasswordHash))
                    return "SendCode_ExistsPassword";
                return "SendCode_FirstDevice";
            }

            var smsCode = RandomNumberGenerator.GetInt32(100000, 999999);
            // The rate-limit key is the email plus device id, mirroring the phone branch, and uses
            // the same setting name.
            if (!_balancerProvider.CanSendValue("TimeExpirationSMSValidation", $"{request.Email}:{request.DeviceId}", smsCode))
            {
                throw new ApiException(ApiStatusCode.BadRequest, "SendCode_ManyRequest");
            }
            _codesRepository.Save(request.DeviceId, request.Email, smsCode.ToString(CultureInfo.InvariantCulture));
            // This reads the same SMSRegistryTemplate key as the SMS branch. The email body is
            // formatted with the invariant culture.
            var templateBody = _messageSettingsService.GetByKey("SMSRegistryTemplate") ?? "Confirmation registration code: {0}";
            _mqService.Publish<SendEmailMessage>(new SendEmailMessage
            {
                Subject = "Confirmation registration code",
                ToEmail = request.Email,
                TextBody = string.Format(CultureInfo.InvariantCulture, templateBody, smsCode)
            });

            return "SendCode_EmailSend";
        }
    }

    /// <summary>
    /// Consumes one attempt through UseAttempt on every call, even when the code is wrong. It
    /// returns true only when the value UseAttempt returns equals the trimmed code.
    /// </summary>
    private bool CheckingCode(string deviceId, string normalizePhone, string code)
    {
        code = code?.Trim(_trimChars);
        // A code that is empty or all whitespace is rejected before an attempt is used.
        ArgumentValidation.ThrowIfNullOrEmpty(code, "request.Code");

        // object.Equals compares the returned value with the code string, so a wrong code or a
        // value of another type gives false.
        return Equals(_codesRepository.UseAttempt(deviceId, normalizePhone, MaxCheckCodeAttempts, MaxCheckCodeAttemptsPerLogin), code);
    }

    /// <summary>
    /// Admin-only user creation: the current user must be an admin of request.CustomerId. No code
    /// is checked, and no tokens are issued.
    /// </summary>
    public ChatUserShort AddUser(CheckCodeRequest request, User currentUser)
    {
        ArgumentNullException.ThrowIfNull(currentUser);
        if (request == null)
            throw new ApiException(ApiStatusCode.BadRequest, "Request can not be empty");

        if (!_customersService.IsAdmin(currentUser.Roles, request.CustomerId))
            throw new ApiException(ApiStatusCode.NotAcceptable, $"Current user does not admin for customer id {request.CustomerId}");

        return RegisterUser(request);
    }

    /// <summary>
    /// Creates an account without checking a code and without issuing tokens. It throws Conflict
    /// when a user with that email, phone or login already exists.
    /// </summary>
    public ChatUserShort RegisterUser(CheckCodeRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.CustomerId == 0)
            request.CustomerId = 1;

        // Same phone parsing and email fallback as AddUser. The email, or the phone in its place,
        // is required here even when a login is supplied.
        var phone = request.Phone?.Trim(_trimChars).ParsePhone()?.NormalizePhone();
        if (!string.IsNullOrEmpty(request.Phone) && phone == null)
            throw new ApiException(ApiStatusCode.BadRequest, $"Wrong phone number format {request.Phone}");
        var email = request.Email;
        if (string.IsNullOrEmpty(email))
            email = phone;

        ArgumentValidation.ThrowIfNullOrEmpty(request.UserPassword, "request.UserPassword");
        ArgumentValidation.ThrowIfNullOrEmpty(email, "request.Phone or request.Email");
        if (string.IsNullOrEmpty(request.Login)) request.Login = email;

        var userByEmail = _userRepository.GetByEmail(email);
        if (userByEmail == null && !string.IsNullOrEmpty(phone))
            userByEmail = _userRepository.GetByPhone(phone);
        if (userByEmail == null)
        {
            userByEmail = _userRepository.Get(request.Login);
            if (string.IsNullOrEmpty(request.Login)) request.Login = email;
        }

        if (userByEmail == null)
        {
            // Only the created user is used. The device that CreateUser may save for
            // request.DeviceId is discarded.
            userByEmail = CreateUser(MapAddUserRequest(request), phone).Item1;
        }
        else
        {
            throw new ApiException(ApiStatusCode.Conflict, $"User already exists: {userByEmail.Id}, login:{email}");
        }

        // The short view includes the user's pending confirm requests and customer, as every user
        // response in this class does.
        var notApproved = _confirmRequestsRepository.GetByUserId(userByEmail.Id);
        var customer = _customerRepository.GetById(userByEmail.CustomerId);
        return userByEmail.MapShort(notApproved, customer);
    }

    /// <summary>
    /// Confirms a code and then either creates a new user with tokens or signs in the existing one
    /// on this device. A wrong code throws before any user lookup or change.
    /// </summary>
    public AuthResponse CheckCode(CheckCodeRequest request)
    {
        if (request == null)
            throw new ApiException(ApiStatusCode.BadRequest);
        if (request.CustomerId == 0)
            request.CustomerId = 1;

        var phone = request.Phone?.Trim(_trimChars).ParsePhone()?.NormalizePhone();
        // Only a null Email falls back to the phone. An empty Email stays empty and is rejected by
        // the email check below.
        var email = request.Email ?? phone;
        var code = request.Code;
        var deviceId = request.DeviceId;

        ArgumentValidation.ThrowIfNullOrEmpty(request.UserPassword, "request.UserPassword");
        ArgumentValidation.ThrowIfNullOrEmpty(deviceId, "request.DeviceId");
        ArgumentValidation.ThrowIfNullOrEmpty(email, "request.Phone or request.Email");

        var response = new AuthResponse();

        // The code is checked under the email, or the phone when Email is null.
        if (!CheckingCode(deviceId, email, code))
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Bad code confirm phone");
        }

        if (string.IsNullOrEmpty(request.Login)) request.Login = email;
        var userByEmail = _userRepository.GetByEmail(email);
        if (userByEmail == null && !string.IsNullOrEmpty(phone))
            userByEmail = _userRepository.GetByPhone(phone);
        if (userByEmail == null)
        {
            // When the requested login is already taken, the new user gets the email, or phone, as
            // login instead.
            var existLogin = _userRepository.Get(request.Login);
            if (existLogin != null)
            {
                request.Login = email;
            }
            // CreateNewUser fills response with NewUser state, the short user view and tokens.
            // deviceId was required above, so CreateUser always saves a device here.
            CreateNewUser(MapAddUserRequest(request), response, phone);
            return response;
        }

        // An existing device for this user gets its application type and push token refreshed. A
        // missing device is created later in CheckCodeGetResponse.
        var device = _deviceRepository.GetByUid(request.DeviceId, userByEmail.Id);
        if (device != null)
        {
            var app = request.Application;
            device.Type = app.GetAppType();
            device.DevicePushToken = request.PushToken;
            _deviceRepository.Save(device);
        }

        var notApproved = _confirmRequestsRepository.GetByUserId(userByEmail.Id);
        var customer = _customerRepository.GetById(userByEmail.CustomerId);
        response.User = userByEmail.MapShort(notApproved, customer);

        response.State = "Registered";

        // Password is passed so that a device created in CheckCodeGetResponse gets its hash from
        // it.
        return CheckCodeGetResponse(new CheckCodeGetResponseEntity
        {
            UserPassword = request.UserPassword,
            RawPhone = request.Phone,
            Application = request.Application,
            Password = request.Password,
            Result = response,
            User = userByEmail,
            DeviceId = deviceId,
            Description = request.DeviceDescription
        });
    }

    /// <summary>
    /// Copies a code-check request into an AddUserRequest field by field, with UserType becoming
    /// Type. ExternalId and IgnorePhoneEmail stay at their defaults, so CreateUser derives the
    /// ExternalId and starts email confirmation whenever an email is set.
    /// </summary>
    private static AddUserRequest MapAddUserRequest(CheckCodeRequest request)
    {
        return new AddUserRequest()
        {
            About = request.About,
            Application = request.Application,
            Code = request.Code,
            CustomerId = request.CustomerId,
            FirstName = request.FirstName,
            Surname = request.Surname,
            MiddleName = request.MiddleName,
            DeviceDescription = request.DeviceDescription,
            DeviceId = request.DeviceId,
            Email = request.Email,
            Login = request.Login,
            UserPassword = request.UserPassword,
            Password = request.Password,
            Phone = request.Phone,
            PushToken = request.PushToken,
            UrlServerName = request.UrlServerName,
            Position = request.Position,
            BirthDate = request.BirthDate,
            DepartmentId = request.DepartmentId,
            Profile = request.Profile,
            Gender = request.Gender,
            SupervisorId = request.SupervisorId,
            FullAddress = request.FullAddress,
            OfficeAddress = request.OfficeAddress,
            AdditionalPhoneNumber = request.AdditionalPhoneNumber,
            PostIndex = request.PostIndex,
            Country = request.Country,
            Type = request.UserType,
        };
    }

    private Device AddDeviceInfo(CheckCodeRequest request, User newUser)
    {
        var app = request.Application;
        var deviceUid = request.DeviceId;
        var type = app.GetAppType();

        var device = new Device
        {
            Type = type,
            UserId = newUser.Id,
            DeviceUid = deviceUid,
            Description = request.DeviceDescription,
            Status = DeviceStatus.Active,
            DeviceModel = app,
            ClientVersion = "1.1",
            OsVersion = "empty"
        };
        _deviceRepository.Save(device);
        return device;
    }

    /// <summary>
    /// Confirms a phone code for an existing user and signs them in. It sets UserPassword only when
    /// the user has no password yet. Unlike CheckCode, it never creates a user: an unknown phone
    /// throws InvalidCredentialException.
    /// </summary>
    public AuthResponse CheckCodeWithSetUserPassword(CheckCodeWithSetUserPasswordRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var phone = request.Phone?.Trim(_trimChars).ParsePhone()?.NormalizePhone();
        var code = request.Code;
        var deviceId = request.DeviceId;

        // The phone is required and must parse. Codes for this path are checked under the phone
        // alone.
        ArgumentValidation.ThrowIfNullOrEmpty(phone, "request.Phone");
        ArgumentValidation.ThrowIfNullOrEmpty(code, "request.Code");
        ArgumentValidation.ThrowIfNullOrEmpty(request.UserPassword, "request.UserPassword");
        ArgumentValidation.ThrowIfNullOrEmpty(deviceId, "request.DeviceId");

        var response = new AuthResponse();

        if (!CheckingCode(deviceId, phone, code))
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Bad code confirm phone");
        }

        var userByPhone = _userRepository.GetByPhone(phone);
        if (userByPhone == null)
            throw new InvalidCredentialException("User not found");
        var notApproved = _confirmRequestsRepository.GetByUserId(userByPhone.Id);
        var customer = _customerRepository.GetById(userByPhone.CustomerId);
        response.User = userByPhone.MapShort(notApproved, customer);
        response.State = "Registered";

        // Password is not set here, so a device created for this sign-in gets its hash from a null
        // Password.
        return CheckCodeGetResponse(new CheckCodeGetResponseEntity
        {
            UserPassword = request.UserPassword,
            RawPhone = request.Phone,
            Application = request.Application,
            Result = response,
            User = userByPhone,
            DeviceId = deviceId,
            Description = request.DeviceDescription
        });
    }

    /// <summary>
    /// Carries the values shared by the code-check sign-in paths into CheckCodeGetResponse.
    /// Result.User is the short view already put in the response. User is the full entity whose
    /// password hash and name are read.
    /// </summary>
    class CheckCodeGetResponseEntity
    {
        public string UserPassword { get; set; }
        public string Password { get; set; }
        public string RawPhone { get; set; }
        public string Application { get; set; }
        public AuthResponse Result { get; set; }
        public User User { get; set; }
        public string DeviceId { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Final step of code sign-in. It rejects disabled devices, sets the first password, creates
    /// the device and sends a sign-in notice when the device is new, and attaches tokens to the
    /// prepared response.
    /// </summary>
    private AuthResponse CheckCodeGetResponse(CheckCodeGetResponseEntity request)
    {
        // A Disabled device for this uid stops sign-in before any password or device is written.
        var deviceExist = _deviceRepository.GetByUid(request.DeviceId, request.Result.User.Id);
        if (deviceExist is { Status: DeviceStatus.Disabled })
            throw new ApiException(ApiStatusCode.BadRequest, "Device is blocked");

        // The user is reloaded by id, and its CustomerId, Contact.ExternalId and Culture are used
        // below.
        var user = _userRepository.Get(request.Result.User.Id);
        if (user == null)
            throw new ApiException(ApiStatusCode.NotFound, "user not found");

        // The password is set only when one was sent and the user has no hash yet. A user who
        // already has a hash keeps it unchanged. The new password must pass the customer's
        // password rules before it is hashed.
        if (request.UserPassword != null && string.IsNullOrEmpty(request.User.PasswordHash))
        {
            PasswordHelper.EnsurePasswordForCustomer(request.UserPassword, user.CustomerId, _customerSettingsService, _messageSettingsService);
            var hash = _passwordService.GetHash(request.UserPassword, user.Contact.ExternalId);
            _userRepository.UpdatePassword(request.User.Id, hash);
        }

        if (deviceExist == null)
        {
            var type = request.Application.GetAppType();

            deviceExist = new Device
            {
                Type = type,
                UserId = request.Result.User.Id,
                DeviceUid = request.DeviceId,
                Status = DeviceStatus.Active,
                PasswordHash = _passwordService.GetHash(request.Password, user.Contact.ExternalId),
                CreatedAt = DateTime.UtcNow,
                Description = request.Description,
                DeviceModel = type.ToString(),
                ClientVersion = "1.1",
                OsVersion = "empty"
            };
            _deviceRepository.Save(deviceExist);
            // The notification is sent only for a newly created device. It goes to the email in
            // the short view and carries the raw phone, application with description, and the
            // user's name.
            var emailMessage = _emailBuilder.GetMessage(new GetMessageEntity
            {
                Type = MessageSettingsType.NotificationSignInAnEmail,
                Email = request.Result.User.Email,
                Culture = user.Culture,
                Param = new object[] { request.RawPhone, $"{request.Application} {request.Description}", request.User.Name },
            });
            // The builder may return no message, and then nothing is queued.
            if (emailMessage != null)
                _mqService.Send<SendEmailMessage>(emailMessage);
        }

        // Tokens are always issued through LoginSms for the full user and the found or new device.
        request.Result.Tokens = _authTokenService.LoginSms(request.User, deviceExist);

        return request.Result;
    }

    /// <summary>
    /// Creates a user and writes NewUser state, the short user view and LoginSms tokens into
    /// result. The login argument is the normalized phone and is passed on to CreateUser.
    /// </summary>
    private void CreateNewUser(AddUserRequest request, AuthResponse result, string login)
    {
        result.State = "NewUser";

        var resultTuple = CreateUser(request, login);
        var newUser = resultTuple.Item1;

        var customer = _customerRepository.GetById(newUser.CustomerId);
        var chatUserShort = newUser.MapShort(_confirmRequestsRepository.GetByUserId(newUser.Id), customer);
        result.User = chatUserShort;
        result.Tokens = _authTokenService.LoginSms(newUser, resultTuple.Item2);
    }

    /// <summary>
    /// Builds and saves a new user with its contact, copies the directory pattern, optionally saves
    /// a device and starts email confirmation. It returns the saved user and the device, or null
    /// for the device when request.DeviceId is empty.
    /// </summary>
    private Tuple<User, Device> CreateUser(AddUserRequest request, string normalizePhone)
    {
        if (request.UserPassword != null)
        {
            // A null password skips the policy check, and the user is then saved with an empty
            // hash.
            PasswordHelper.EnsurePasswordForCustomer(request.UserPassword, request.CustomerId, _customerSettingsService, _messageSettingsService);
        }

        _logger.LogWarning("Create new user :{RequestLogin}", request.Login ?? request.Email);
        var user = GetNewChatUserData(normalizePhone, string.Empty, request.Type);
        user.Email = request.Email;
        // Login falls back from the requested login to the phone, then to the email. Only null
        // values fall through, so an empty string login is kept.
        user.Login = request.Login ?? normalizePhone ?? request.Email;
        user.CustomerId = request.CustomerId;
        // ExternalId is derived when missing. For Email "" and Login "u1", the first step gives ""
        // because ?? only skips null, and the second step replaces it with "u1".
        if (string.IsNullOrEmpty(request.ExternalId))
            request.ExternalId = user.Email ?? user.Login;
        if (string.IsNullOrEmpty(request.ExternalId))
            request.ExternalId = user.Login;

        // The user hash and the device hash below both use the final ExternalId, which is also
        // stored on the contact.
        user.PasswordHash = request.UserPassword != null ? _passwordService.GetHash(request.UserPassword, request.ExternalId) : string.Empty;
        user.Gender = request.Gender;
        user.Type = request.Type;

        var contactAdditional = new ContactAdditional()
        {
            Profile = request.Profile,
            PostIndex = request.PostIndex,
            Country = request.Country,
            AdditionalPhoneNumber = request.AdditionalPhoneNumber,
            Gender = request.Gender,
        };
        // FullAddress is copied into the additional data only when it has a value. It is also
        // stored as the contact's AddressId.
        if (request.FullAddress.HasValue)
            contactAdditional.FullAddress = request.FullAddress;
        // At this point user.Name is still empty. The name is rebuilt from the contact's name
        // parts right after, via GetFullName.
        user.Contact = new Contact
        {
            FullName = user.Name,
            FirstName = request.FirstName,
            Notes = request.About,
            MiddleName = request.MiddleName,
            Surname = request.Surname,
            PhoneNumber = normalizePhone,
            Login = user.Contact?.Login ?? user.Login,
            ExternalId = request.ExternalId,
            Email = request.Email,
            Type = UserType.User,
            BirthDate = request.BirthDate,
            AddressId = request.FullAddress,
            Json = JsonConvert.SerializeObject(contactAdditional)
        };
        user.Name = user.Contact.GetFullName();

        // SaveUsers returns the saved contact and user. Only the returned user has the id used for
        // the pattern copy, device and email change below.
        var (contact, newUser) = _userService.SaveUsers(user);
        Device device = null;

        // Runs once the user has an id, and before any device or email step.
        _directoryService.CopyPattern(newUser);
        _logger.LogWarning("New user CopyPattern :{NewUserId}", newUser.Id);
        if (!string.IsNullOrEmpty(request.DeviceId))
        {
            var type = request.Application.GetAppType();

            device = new Device()
            {
                Type = type,
                UserId = newUser.Id,
                DeviceUid = request.DeviceId,
                Description = request.DeviceDescription,
                Status = DeviceStatus.Active,
                CreatedAt = DateTime.UtcNow,
                PasswordHash = _passwordService.GetHash(request.Password, request.ExternalId),
                DeviceModel = type.ToString(),
                ClientVersion = "1.1",
                OsVersion = "empty"
            };
            _deviceRepository.Save(device);
        }

        // Starts email confirmation for the new address without checking pending requests or
        // existing owners of that email. It is skipped when IgnorePhoneEmail is set.
        if (!string.IsNullOrEmpty(request.Email) && !request.IgnorePhoneEmail)
        {
            _userManager.ChangeEmail(new ChangeEmailEntity
            {
                NewEmail = request.Email,
                UserId = newUser.Id,
                UrlServerName = request.UrlServerName,
                Type = (int)newUser.Type,
                CheckConfirmRequests = false,
                SkipCheckExists = true
            });
        }

        return new Tuple<User, Device>(newUser, device);
    }

    /// <summary>
    /// A new user is Active, with an empty name, the given login and hash, and the given type. The
    /// callers fill in the remaining fields.
    /// </summary>
    private static User GetNewChatUserData(string login, string userPasswordHash, UserType type = UserType.Device)
    {
        var user = new User
        {
            Name = string.Empty,
            Login = login,
            Status = UserStatus.Active,
            PasswordHash = userPasswordHash,
            Type = type,
        };
        return user;
    }

    #region GetRefreshToken

    /// <summary>
    /// Refreshes tokens for a device of the token's user. Invalid input gives a response with only
    /// State set rather than an exception, except for the required-field checks.
    /// </summary>
    public AuthResponse GetRefreshToken(RefreshTokenData request)
    {
        ArgumentNullException.ThrowIfNull(request);

        ArgumentValidation.ThrowIfNullOrEmpty(request.Token, "request.Token");
        ArgumentValidation.ThrowIfNullOrEmpty(request.DeviceId, "request.DeviceId");
        ArgumentValidation.ThrowIfNullOrEmpty(request.RefreshToken, "request.RefreshToken");
        // A missing version becomes an empty string, since it is written to the device's
        // ClientVersion below.
        request.CurrentApplicationVersion ??= string.Empty;
        var response = new AuthResponse();

        var user = _userManager.GetByToken(request.Token);
        if (user == null)
        {
            response.State = "Token not valid";

            return response;
        }

        #region Проверка устройства

        var device = _deviceRepository.GetByUid(request.DeviceId, user.Id);

        // Only an Active device with this uid for this user may refresh.
        if (device == null || device.Status != DeviceStatus.Active)
        {
            response.State = "User devices not found";

            return response;
        }

        #endregion

        var tokenResult = _authTokenService.GetAuthTokenRefresh(new GetAuthTokenRefreshData
        {
            AuthToken = request.Token, RefreshToken = request.RefreshToken, UserId = user.Id
        });

        // A null result means the token pair was rejected. The device is then left unchanged.
        if (tokenResult == null)
        {
            response.State = "Token and RefreshToken not valid";

            return response;
        }

        var appType = (request.ApplicationType ?? string.Empty).GetAppType();

        // A missing PushId keeps the stored push token. Version, description and application type
        // are always overwritten.
        var pushToken = string.IsNullOrEmpty(request.PushId) ? device.DevicePushToken : request.PushId;
        device.DevicePushToken = pushToken;
        device.ClientVersion = request.CurrentApplicationVersion;
        device.Description = request.DeviceDescription;
        device.Type = appType;
        _deviceRepository.Save(device);
        response.State = "Registered";
        response.Tokens = tokenResult;

        var customer = _customerRepository.GetById(user.CustomerId);
        response.User = user.MapShort(_confirmRequestsRepository.GetByUserId(user.Id), customer);
        return response;
    }

    #endregion

    /// <summary>
    /// Password sign-in through IAuthTokenService.Login. It builds the short user view, copies the
    /// directory pattern and returns the tokens with the user entity removed.
    /// </summary>
    public AuthResponse Login(ILoginCredentials credentials)
    {
        ArgumentNullException.ThrowIfNull(credentials);

        ArgumentValidation.ThrowIfNull(credentials.Login, nameof(credentials.Login));
        ArgumentValidation.ThrowIfNull(credentials.DeviceId, nameof(credentials.DeviceId));
        if (credentials.Password == null && credentials.PasswordHash == null)
        {
            // Reached only when both are null, so this always throws, naming Password.
            ArgumentValidation.ThrowIfNull(credentials.Password, nameof(credentials.Password));
        }

        var response = new AuthResponse();
        // An empty application type is replaced by the literal "empty" before login.
        if (string.IsNullOrEmpty(credentials.ApplicationType)) credentials.ApplicationType = "empty";
        var tokenResult = _authTokenService.Login(credentials);
        if (!tokenResult.UserId.HasValue)
            throw new AuthenticationException("User not found");
        // UserId is checked first because the pending requests are looked up by it.
        var notApproved = _confirmRequestsRepository.GetByUserId(tokenResult.UserId.Value);

        var customer = _customerRepository.GetById(tokenResult.User.CustomerId);
        response.User = tokenResult.User.MapShort(notApproved, customer);
        _directoryService.CopyPattern(tokenResult.User);
        // The entity is cleared only after MapShort and CopyPattern have used it, so the returned
        // tokens no longer carry the full user.
        tokenResult.User = null;
        response.Tokens = tokenResult;
        response.State = "Login";

        return response;
    }

    /// <summary>
    /// Sets a new password from a reset code. It returns ExpiredLink for a missing, expired or
    /// mismatched request, and throws when the user is gone or the password breaks the customer's
    /// rules.
    /// </summary>
    public ChangePasswordStatus CheckCodeWithSetPasswordByUser(CheckCodeWithSetUserPasswordRequest request)
    {
        //Num204 Analysis Status, Not Fix Required: Null dereference is not possible because the ThrowIfNull method will perform the check with the ThrowHelper.ThrowArgumentNullException
        ArgumentNullException.ThrowIfNull(request);

        var code = request.Code;
        ArgumentValidation.ThrowIfNullOrEmpty(code, "request.Code");
        ArgumentValidation.ThrowIfNullOrEmpty(request.UserPassword, "request.UserPassword");

        // The first read, with false as its last argument, finds the request and user so the
        // password can be validated before GetAndDelete runs.
        var confirmRequest = _confirmRequestsRepository.GetByKey("ResetPaswordByUser", code, false);
        // A request with no Expired value counts as not expired on this path.
        if (confirmRequest == null || (confirmRequest.Expired != null && confirmRequest.Expired.Value < DateTime.UtcNow))
        {
            return ChangePasswordStatus.ExpiredLink;
        }

        var user = _userRepository.Get(confirmRequest.UserId) ??
            throw new ApiException(ApiStatusCode.NotFound, "user not found");
        // A rejected password throws here, before GetAndDelete is reached.
        PasswordHelper.EnsurePasswordForCustomer(request.UserPassword, user.CustomerId, _customerSettingsService, _messageSettingsService);

        // The request is fetched again through GetAndDelete. It must still exist, belong to the
        // same user and be unexpired before the password changes.
        confirmRequest = _confirmRequestsRepository.GetAndDelete("ResetPaswordByUser", code);
        if (confirmRequest == null || confirmRequest.UserId != user.Id || (confirmRequest.Expired != null && confirmRequest.Expired.Value < DateTime.UtcNow))
        {
            return ChangePasswordStatus.ExpiredLink;
        }

        var hash = _passwordService.GetHash(request.UserPassword, user.Contact.ExternalId);
        _userRepository.UpdatePassword(confirmRequest.UserId, hash);

        return ChangePasswordStatus.Changed;
    }

    /// <summary>
    /// Reports whether a reset code is active and which password rules apply to its user's
    /// customer.
    /// </summary>
    public ResetPasswordData CheckCodeSetPassword(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            throw new ApiException(ApiStatusCode.BadRequest, 51012, "Empty Code");
        }

        var confirmRequest = _confirmRequestsRepository.GetByKey("ResetPaswordByUser", code, false);
        // Active only when Expired has a value later than now. Unlike
        // CheckCodeWithSetPasswordByUser, a request with no Expired value counts as inactive here.
        var checkCodeResponse = new ResetPasswordData { IsActive = confirmRequest is { Expired: { } } && confirmRequest.Expired > DateTime.UtcNow };
        if (!checkCodeResponse.IsActive)
        {
            return checkCodeResponse;
        }

        if (confirmRequest != null)
        {
            var user = _userService.GetByIds(new List<long> { confirmRequest.UserId }, false).FirstOrDefault() ??
                throw new ApiException(ApiStatusCode.BadRequest, 51001, "User not found");
            // These defaults apply when the customer has no PasswordSecurity settings: minimum
            // length 8, with special characters and capital letters required.
            checkCodeResponse.MinLength = 8;
            checkCodeResponse.UseSpecialCharacters = true;
            checkCodeResponse.UseCapitalLetters = true;

            // The customer's settings replace all the flags at once. Missing nullable flags become
            // false.
            var security = _customerSettingsService.Get(user.CustomerId)?.PasswordSecurity;

            if (security != null)
            {
                checkCodeResponse.MinLength = security.MinLength;
                checkCodeResponse.UseCapitalLetters = security.UseCapitalLetters;
                checkCodeResponse.UseDigital = security.UseDigital;
                checkCodeResponse.UseSpecialCharacters = security.UseSpecialCharacters;
                checkCodeResponse.UseLowLetter = security.UseLowLetter ?? false;
                checkCodeResponse.UseAllowedSpecialCharacters = security.UseAllowedSpecialCharacters ?? false;
            }
        }

        return checkCodeResponse;
    }

    /// <summary>
    /// Returns only the response part of MultiLoginWithContext and drops the impersonation info.
    /// </summary>
    public AuthResponse MultiLogin(ILoginCredentials credentials)
    {
        return MultiLoginWithContext(credentials).Response;
    }

    /// <summary>
    /// Same flow as Login but through MultiLoginWithContext, and without the argument checks or the
    /// ApplicationType default. The impersonation info from the token service is returned next to
    /// the response.
    /// </summary>
    public MultiLoginResult MultiLoginWithContext(ILoginCredentials credentials)
    {
        var response = new AuthResponse();

        var tokenLoginResult = _authTokenService.MultiLoginWithContext(credentials);
        var tokenResult = tokenLoginResult.Token;

        if (!tokenResult.UserId.HasValue)
            throw new AuthenticationException("User not found");
        var notApproved = _confirmRequestsRepository.GetByUserId(tokenResult.UserId.Value);

        var customer = _customerRepository.GetById(tokenResult.User.CustomerId);
        response.User = tokenResult.User.MapShort(notApproved, customer);
        _directoryService.CopyPattern(tokenResult.User);
        // As in Login, the entity is removed from the tokens after it has been mapped and used for
        // CopyPattern.
        tokenResult.User = null;
        response.Tokens = tokenResult;
        response.State = "Login";

        return new MultiLoginResult
        {
            Response = response,
            Impersonation = tokenLoginResult.Impersonation,
        };
    }
}
