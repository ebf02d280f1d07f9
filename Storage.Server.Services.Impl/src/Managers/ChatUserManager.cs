/*
 * Manages a chat user's account: changing the primary and additional email, updating the profile,
 * confirming email and password-reset codes, undoing an email change, and looking users up. The
 * confirmation flows share one confirm-requests store. A password reset adds a record named
 * "ResetPasword", keyed by a SHA-1 hash and holding the generated password; ConfirmPassword later
 * takes and deletes that record to set the password. Email confirmation reads "Email" records and
 * clears them once handled. When another contact already holds a confirmed address, that contact's
 * email is blanked and its event and address-book links move to the user's contact.
 */
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Common.Validation;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Addresses;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Events;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Chats;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Impl.Contacts;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.Messages;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.Managers;

/// <summary>
/// Takes 16 dependencies through the primary constructor; 14 are copied into fields, while the
/// relations repository and the relation manager are used directly as captured parameters in
/// SetApprovedByContactList.
/// </summary>
public sealed class ChatUserManager(
    IUserRepository userRepository,
    IMessageSettingsService messageSettingsService,
    IConfirmRequestsRepository confirmRequestsRepository,
    IContactService contactService,
    ICustomerRepository customerRepository,
    IRabbitMqService mqService,
    IPasswordService passwordService,
    IUserService userService,
    IAccessTokenRepository tokenRepository,
    IEmailBuilder emailBuilder,
    ILogger<ChatUserManager> logger,
    IEmailNotifyService emailNotifyService,
    IUserAddressBookRepository userAddressBookRepository,
    IEventRepository eventRepository,
    IChatUserRelationsRepository relationsRepository,
    IUserRelationManager userRelationManager)
    : IChatUserManager
{
    private readonly IUserRepository _userRepository = userRepository;
    private readonly IMessageSettingsService _messageSettingsService = messageSettingsService;
    private readonly IConfirmRequestsRepository _confirmRequestsRepository = confirmRequestsRepository;
    private readonly IContactService _contactService = contactService;
    private readonly ICustomerRepository _customerRepository = customerRepository;
    private readonly IRabbitMqService _mqService = mqService;
    private readonly IPasswordService _passwordService = passwordService;
    private readonly IUserService _userService = userService;
    private readonly IAccessTokenRepository _tokenRepository = tokenRepository;
    private readonly IEmailBuilder _emailBuilder = emailBuilder;
    private readonly ILogger _logger = logger;
    private readonly IEmailNotifyService _emailNotifyService = emailNotifyService;
    private readonly IUserAddressBookRepository _userAddressBookRepository = userAddressBookRepository;
    private readonly IEventRepository _eventRepository = eventRepository;

    /// <summary>
    /// Read again from message settings on every access, with a built-in fallback when the key is
    /// missing; every confirm response template is formatted with this value as placeholder {0}.
    /// </summary>
    private string UrlWebSite => _messageSettingsService.GetByKey("UrlWebSite") ?? "https://disk.example/";

    /// <summary>
    /// Проверка прав на смену электронной почты
    /// </summary>
    private bool CheckAccessToChangeEmail(string oldEmail, string newEmail, long userId, bool canThrow = true)
    {
        // Grants the change only when no old email is set. Otherwise it logs the refusal, then
        // either throws EntityAlreadyExistsException or returns false, depending on canThrow.
        if (string.IsNullOrEmpty(oldEmail))
        {
            return true;
        }

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Email cannot be changed <{NewEmail}> for UserId {UserId}  because email is set <{OldEmail}>", newEmail, userId,
                oldEmail);
        }

        if (canThrow)
        {
            throw new EntityAlreadyExistsException("Email_cannot_be_changed");
        }

        return false;
    }

    /// <summary>
    /// Смена Email
    /// </summary>
    public void ChangeEmail(ChangeEmailEntity request)
    {
        // A null request throws at once; every later step reads request fields without further
        // null checks.
        ArgumentNullException.ThrowIfNull(request);
        // Loads the user through the list-based GetByIds with one id; FirstOrDefault yields null
        // for an unknown id, which is reported as API error 51017.
        var user = _userService.GetByIds(new List<long> { request.UserId }).FirstOrDefault();
        if (user == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, 51017, "UserIsNotExists");
        }

        // An admin sending a blank email clears the contact's address and its confirmed flag, then
        // stops. This path does no parsing, no uniqueness check, no merge and publishes no profile
        // event.
        if (string.IsNullOrWhiteSpace(request.NewEmail) && request.IsAdmin)
        {
            user.Contact.Email = string.Empty;
            user.Contact.IsConfirmed = false;
            _userService.Save([user.Contact]);
            return;
        }

        // The parsed form is what gets stored and compared from here on; a null or empty parse
        // result is treated as an invalid address.
        var newEmailParsed = request.NewEmail?.ParseEmail();

        if (string.IsNullOrEmpty(newEmailParsed))
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Email not valid <{RequestNewEmail}> for UserId {RequestUserId}", request.NewEmail,
                    request.UserId);
            }

            throw new ArgumentNullException("Email_not_valid");
        }

        if (string.Equals(request.OldEmail, newEmailParsed, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Another user holding the address blocks the change unless SkipCheckExists is set; the
        // same user already holding it passes.
        var emailToLower = request.NewEmail.ToLowerInvariantLocal();
        var userByEmail = _userService.GetByEmail(emailToLower);
        if (!request.SkipCheckExists && userByEmail != null && request.UserId != userByEmail.Id)
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("The e-mail box is already taken <{RequestNewEmail}> for UserId {RequestUserId}", request.NewEmail,
                    request.UserId);
            }

            throw new ApiException(ApiStatusCode.BadRequest, 54015, "EmailExists");
        }

        // When asked, a pending "Email" confirm request for the same address ends the call
        // silently, so a second confirmation is not started for an address already awaiting one.
        if (request.CheckConfirmRequests)
        {
            var foundRequests = _confirmRequestsRepository.GetByUserId(request.UserId);
            if (foundRequests.Any(x => string.Equals(x.Type, "Email", StringComparison.OrdinalIgnoreCase) &&
                                       string.Equals(x.Value.ToLowerInvariantLocal(), emailToLower,
                                           StringComparison.OrdinalIgnoreCase)))
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation(
                        "Canceled operation sending request change email. Exists confirm request <{RequestNewEmail}> for UserId {RequestUserId}",
                        request.NewEmail, request.UserId);
                }

                return;
            }
        }

        // Looked up before the user's contact is overwritten, so a hit here may be a different
        // contact that already holds the address; it is used only in the admin merge below.
        var contactExist = _contactService.GetByEmail(newEmailParsed);
        var isAdmin = request.IsAdmin;
        // Captured before the non-admin branch overwrites user.Email, so the published event
        // carries the previous address.
        var sendMessageOldEmail = user.Email;
        // The contact is written directly for admins, or when no old email was given. Admins mark
        // it confirmed; others leave it unconfirmed. A non-admin replacing an existing email
        // leaves the contact as it was.
        if (isAdmin || string.IsNullOrEmpty(request.OldEmail))
        {
            user.Contact.Email = newEmailParsed;
            user.Contact.IsConfirmed = isAdmin;
            _userService.Save([user.Contact]);
        }

        // For non-admins the new address is placed on the in-memory user and passed with it to
        // SendEmailConfirmation; the user is not saved in this branch.
        if (!isAdmin)
        {
            user.Email = newEmailParsed;

            _emailNotifyService.SendEmailConfirmation(user);
        }

        // Only admin changes merge a contact found by the new address into the user's contact;
        // UnionContactByEmail does nothing if that contact is the user's own.
        if (isAdmin && contactExist != null)
        {
            UnionContactByEmail(user.Contact.Id, contactExist);
        }

        // In SaaS mode an admin change also derives the login from the new email and saves the
        // user; the non-short-circuit & evaluates IsSaas even when isAdmin is false.
        if (MessageSettingsHelper.IsSaas(_messageSettingsService) & isAdmin)
        {
            user.Login = MessageSettingsHelper.SaasLoginResolve(request.NewEmail);
            _userService.Update(user);
        }

        var profileChangedEvent = new PagesUserProfileChangedMessage
        {
            UserId = user.Id,
            OldEmail = sendMessageOldEmail,
            NewEmail = newEmailParsed,
            ChangedAtUtc = DateTime.UtcNow,
            CustomerId = user.CustomerId
        };

        // The email change is already saved by this point, so a failed publish is only logged as a
        // warning and does not undo or fail the call.
        try
        {
            // Публикуем событие синхронизации профиля в pages.
            _mqService.Publish(profileChangedEvent);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Не удалось отправить событие синхронизации профиля pages для пользователя {UserId}: {Exception}", user.Id, ex);
        }
    }

    /// <summary>
    /// Обновить профиль пользователя
    /// </summary>
    public bool UpdateProfile(UpdateProfileData request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var user = request.User;
        var profileData = request.NewProfile;
        // A null NewProfile returns false before any field is touched; a non-null one always ends
        // in true unless a call throws.
        if (profileData == null)
        {
            return false;
        }

        // The email is compared case-sensitively here, while ChangeEmail then ignores case-only
        // differences. An exception from ChangeEmail, such as an address already taken, aborts the
        // update before any other profile field changes.
        if (!string.IsNullOrEmpty(profileData.Email) && !string.Equals(profileData.Email, user.Email, StringComparison.Ordinal))
        {
            ChangeEmail(new ChangeEmailEntity
            {
                UserId = user.Id,
                NewEmail = profileData.Email,
                OldEmail = user.Email,
                UrlServerName = request.UrlServerName,
                Type = (int)request.User.Type,
                CheckConfirmRequests = true
            });
        }

        var allowPrivilegedChanges = request.AllowPrivilegedChanges;

        // Customer, login, status and ExternalId are applied only when privileged changes are
        // allowed; all other fields are applied for every caller.
        if (allowPrivilegedChanges)
        {
            if (request.NewProfile.CustomerId.HasValue)
            {
                user.CustomerId = request.NewProfile.CustomerId.Value;
            }

            if (!string.IsNullOrWhiteSpace(request.NewProfile.Login))
            {
                user.Login = request.NewProfile.Login;
            }

            // Status is copied as sent, even if it is the default value, whereas a blank Login
            // keeps the current login.
            user.Status = profileData.Status;
        }

        user.Gender = request.NewProfile.Gender;

        var contact = user.Contact;
        if (contact != null)
        {
            // Names use ?? and keep their stored value when omitted. Notes, BirthDate, PhoneNumber
            // and Address are assigned outright, so a null clears them. For example, FirstName
            // null keeps "Ann", while PhoneNumber null erases the stored phone.
            contact.FirstName = profileData.FirstName ?? contact.FirstName;
            contact.Surname = profileData.Surname ?? contact.Surname;
            contact.MiddleName = profileData.MiddleName ?? contact.MiddleName;
            contact.Notes = profileData.About;
            contact.BirthDate = profileData.BirthDate;

            if (allowPrivilegedChanges)
            {
                contact.ExternalId = profileData.ExternalId ?? contact.ExternalId;
            }

            contact.PhoneNumber = profileData.PhoneNumber;
            contact.Address = profileData.Address;
            // The display name is rebuilt from the contact after the name parts above are updated.
            user.Name = contact.GetFullName();
            ContactAdditional? additional = null;
            // The extra fields live as JSON on the contact. They are read, modified and written
            // back, so keys not set here, such as AdditionalEmail from ChangeAdditionalEmail, are
            // kept.
            if (!string.IsNullOrEmpty(contact.Json))
            {
                additional = JsonConvert.DeserializeObject<ContactAdditional>(contact.Json);
            }

            additional ??= new ContactAdditional();
            additional.Position = profileData.Position;
            additional.Profile = profileData.Profile;
            additional.AdditionalPhoneNumber = profileData.AdditionalPhoneNumber;
            additional.Gender = profileData.Gender;
            additional.PostIndex = profileData.PostIndex;
            additional.Country = profileData.Country;

            if (allowPrivilegedChanges)
            {
                // The company title is copied from the customer record; it becomes null when no
                // customer has that id.
                if (request.NewProfile.CustomerId.HasValue)
                {
                    user.CustomerId = request.NewProfile.CustomerId.Value;
                    additional.Company = _customerRepository.GetById(user.CustomerId)?.Title;
                }
            }

            contact.Json = JsonConvert.SerializeObject(additional);

            // The contact is saved first, then the user is updated, even when the user has no
            // contact.
            _userService.Save([contact]);
        }

        _userService.Update(user);
        return true;
    }

    /// <summary>
    /// Подтверждение Email
    /// </summary>
    public string ConfirmEmail(string code, string serverUrl)
    {
        // Maps the code to a message-settings key, then formats that key's template with the
        // website URL; a missing template yields an empty string.
        var messageSettingsType = GetConfirmEmailResult(code);
        var param1 = _messageSettingsService.GetByKey(messageSettingsType) ?? string.Empty;
        return string.Format(CultureInfo.InvariantCulture, param1, UrlWebSite);
    }

    public string UndoChangeEmail(string code)
    {
        // Same pattern as ConfirmEmail, using the undo-change flow to choose the response key.
        var messageSettingsType = GetUndoChangeEmail(code);
        var param1 = _messageSettingsService.GetByKey(messageSettingsType) ?? string.Empty;
        return string.Format(CultureInfo.InvariantCulture, param1, UrlWebSite);
    }

    public void ConfirmUpdateUserProfileFromContact(long userId, bool approve)
    {
        // GetAndDelete removes the pending "UserData" request whether or not it is approved, so a
        // rejection simply discards it.
        var request = _confirmRequestsRepository.GetAndDelete("UserData", userId);

        if (request == null || !approve)
        {
            return;
        }

        // Only the Name from the stored request is applied to the user; a record that deserializes
        // to null changes nothing.
        var entity = JsonConvert.DeserializeObject<ConfirmRequestUserDataEntity>(request.Value);
        if (entity == null)
        {
            return;
        }

        var user = _userRepository.Get(userId);
        if (user != null)
        {
            user.Name = entity.Name;
            _userService.Update(user);
        }
    }

    private string GetUndoChangeEmail(string code)
    {
        // An "UndoChangeEmail" record keyed by the code holds a JSON
        // SendMessageUndoChangeEmailEntity; a missing record or a missing OldEmail gives the
        // NotFound response key.
        var model = _confirmRequestsRepository.GetByKey("UndoChangeEmail", code);
        if (model == null)
        {
            return "ResponseConfirmEmail|NotFound";
        }

        var message = JsonConvert.DeserializeObject<SendMessageUndoChangeEmailEntity>(model.Value);

        if (string.IsNullOrEmpty(message?.OldEmail))
        {
            return "ResponseConfirmEmail|NotFound";
        }

        var user = _userRepository.Get(model.UserId);
        if (user == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, $"User not found UserId:{model.UserId}");
        }

        //вход возможен только с последним email
        if (!CheckAccessToChangeEmail(user.Email, message.OldEmail, message.UserId, false))
        {
            // Called with canThrow false and the user's current email as the old value, so the
            // undo goes on only when that email is empty. Otherwise it answers NotFound and the
            // record is kept.
            return "ResponseConfirmEmail|NotFound";
        }

        // Copies the user's email back onto the contact, then clears the record so the code works
        // only once.
        if (user.ContactId.HasValue)
        {
            var contact = _contactService.GetById(user.ContactId.Value);
            contact.Email = user.Email;
            _userService.Save([contact]);
        }

        _confirmRequestsRepository.Clear("UndoChangeEmail", code);

        return "ResponseUndoChangeEmail|Undo";
    }

    /// <summary>
    /// Подтверждение email
    /// </summary>
    private string GetConfirmEmailResult(string code)
    {
        // The record's Value holds the address being confirmed; an empty value means the code is
        // unknown.
        var model = _confirmRequestsRepository.GetByKey("Email", code);

        string? email = model?.Value;
        //код не найден, не валидный
        if (string.IsNullOrEmpty(email))
        {
            return "ResponseConfirmEmail|NotFound";
        }

        var existContact = _contactService.GetByEmail(email);
        // An address held by a contact linked to a different user clears the record, so the same
        // code cannot be retried, and answers NotFound. Contacts with no user, or with the same
        // user, fall through.
        if (existContact != null)
        {
            if (existContact.UserId.HasValue)
            {
                if (existContact.UserId.Value != model!.UserId)
                {
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("The e-mail box is already taken <{NewEmail}> for UserId {MessageUserId}", email, model.UserId);
                    }
                    _confirmRequestsRepository.Clear("Email", code);
                    return "ResponseConfirmEmail|NotFound";
                }
            }
        }

        // model is non-null here, because a null model gives an empty email, which returned above.
        var user = _userRepository.Get(model!.UserId);
        if (user == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, $"User not found UserId:{model.UserId}");
        }

        // Finds a contact holding the address, falling back to a phone lookup with the same
        // string.
        var contact = _contactService.GetByEmail(email) ?? _contactService.GetByPhone(email);

        //Обновление контакта
        if (user.ContactId.HasValue)
        {
            // The user's own contact takes the address and is marked confirmed.
            existContact = _contactService.GetById(user.ContactId.Value);
            existContact.Email = email;
            existContact.IsConfirmed = true;
            _userService.Save([existContact]);
            // A found contact is merged only if it is not a DisciplineTemplate and has no user.
            // The user's ContactId is then repointed to it, and a DeleteContactMessage is
            // published with the updated id.
            if (contact != null && contact.Type != UserType.DisciplineTemplate)
            {
                //объединение контакта по почте

                if (!contact.UserId.HasValue)
                {
                    _contactService.Union(contact.Id, user.ContactId.Value);
                    user.ContactId = contact.Id;
                    contact.UserId = existContact.UserId;
                    _mqService.Publish(new DeleteContactMessage() { Ids = new List<long>() { user.ContactId.Value } });
                }
            }
        }

        _confirmRequestsRepository.Clear("Email", code);

        // The result key depends on whether the user has an email yet: empty gives "Registred",
        // otherwise "Confirmed".
        return string.IsNullOrEmpty(user.Email) ? "ResponseConfirmEmail|Registred" : "ResponseConfirmEmail|Confirmed";
    }

    public string ConfirmPassword(string code)
    {
        // GetAndDelete makes reset codes single-use; the value is the plain password that
        // AddConfirmationResetPassword stored with the code.
        var getAndDelete = _confirmRequestsRepository.GetAndDelete("ResetPasword", code);
        string? value = getAndDelete?.Value;
        if (string.IsNullOrEmpty(value))
        {
            var stringSha1Hash = _messageSettingsService.GetByKey("ResponseConfirmPassword|CodeNotFound") ?? string.Empty;
            return string.Format(CultureInfo.InvariantCulture, stringSha1Hash, UrlWebSite);
        }

        // A user who no longer exists gets the same CodeNotFound response as an unknown code.
        var user = _userRepository.Get(getAndDelete!.UserId);
        if (user == null)
        {
            var stringSha1Hash = _messageSettingsService.GetByKey("ResponseConfirmPassword|CodeNotFound") ?? string.Empty;
            return string.Format(CultureInfo.InvariantCulture, stringSha1Hash, UrlWebSite);
        }

        // The stored password is hashed with the contact's ExternalId as the second argument and
        // saved for the user.
        _userRepository.UpdatePassword(getAndDelete.UserId, _passwordService.GetHash(value, user.Contact.ExternalId));
        // The new-password email, with login, password and website URL, goes out only when the
        // user has an email and the builder returns a message.
        if (!string.IsNullOrEmpty(user.Email))
        {
            var message = _emailBuilder.GetMessage(new GetMessageEntity
            {
                Type = MessageSettingsType.EmailNewPasswordConfirmation,
                Email = user.Email,
                Culture = user.Culture,
                Param = new object[] { user.Login, value, UrlWebSite }
            });
            if (message != null)
            {
                _mqService.Publish(message);
            }
        }

        var param1 = _messageSettingsService.GetByKey("ResponseConfirmPassword|Changed") ?? string.Empty;

        return string.Format(CultureInfo.InvariantCulture, param1, UrlWebSite);
    }

    public void ResetPassword(User user, string? server)
    {
        ArgumentNullException.ThrowIfNull(user);

        // Email takes priority over phone; a user with neither gets InvalidDataException.
        if (!string.IsNullOrEmpty(user.Email))
        {
            ResetPassword(user.Email, user.Id, server);
            return;
        }

        if (!string.IsNullOrEmpty(user.Contact?.PhoneNumber))
        {
            ResetPasswordByPhone(user.Contact?.PhoneNumber, user.Id, server);
            return;
        }

        throw new InvalidDataException("User does contains any contact information");
    }

    /// <summary>
    /// Получить пользователя по токену
    /// </summary>
    /// <param name="token">токен</param>
    public User? GetByToken(string token)
    {
        var tokenModel = _tokenRepository.Get(token);

        // An unknown token gives null rather than an error.
        return tokenModel == null ? null : _userRepository.Get(tokenModel.UserId);
    }

    public User? GetByLogin(string login)
    {
        return _userRepository.Get(login);
    }

    /// <summary>
    /// Контакты пользователя из импортированного списка, у которых он сам есть в контактах, становятся подтвержденными через контакт лист
    /// </summary>
    public void SetApprovedByContactList(User user)
    {
        // Only imported relations that point at a user are considered. The relation manager
        // decides which of those users count as approved. For example, imported relations to users
        // 5 and 7 with approved ids {7} update only the contact id of the relation to user 7.
        var relations = relationsRepository.Get(user.Id)
            .Where(x => x.UserId.HasValue && x.State == ChatUserRelationState.Imported)
            .ToList();
        var approvedUserIds = userRelationManager.GetUsersApprovedByContactList(new GetApprovedByContactListRequest
        {
            OwnerUser = user,
            ImportedUserIds = relations.Select(x => x.UserId).ToList()
        });
        var contactIds = relations.Where(x => approvedUserIds.Contains(x.UserId!.Value)).Select(x => x.ContactId).ToList();
        // UpdateState is skipped when nothing qualifies.
        if (contactIds.FastAny())
        {
            relationsRepository.UpdateState(user.Id, contactIds, ChatUserRelationState.ApprovedByContactList);
        }
    }

    /// <summary>
    /// Получить пользователя по Id
    /// </summary>
    /// <param name="id">Id пользователя</param>
    public User? Get(long id)
    {
        return _userRepository.Get(id);
    }

    /// <summary>
    /// Сброс пароля к тенанту на почту
    /// </summary>
    private void ResetPassword(string email, long userId, string? server)
    {
        // Null or empty input throws; an address that fails parsing gives a BadRequest.
        ArgumentValidation.ThrowIfNullOrEmpty(email, "request.Email");

        var parsedEmail = email.ParseEmail();

        if (string.IsNullOrEmpty(parsedEmail))
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Email not valid");
        }

        // The code hashes the user id, the raw email and a fresh GUID, so every reset request gets
        // a different code.
        var hashChangePhone = $"{userId}|{email}|{Guid.NewGuid()}".GetSha1Hash();
        var password = GetPassword();
        // The confirm record holding the password is written before the user is loaded.
        var resetPasswordPath = AddConfirmationResetPassword(userId, server!, hashChangePhone, password);

        var user = _userRepository.Get(userId);
        if (user == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"User not found {userId}");
        }

        // The email template receives the confirmation link, the user's name and the new password,
        // in that order.
        var message = _emailBuilder.GetMessage(new GetMessageEntity
        {
            Type = MessageSettingsType.LoginChange,
            Email = parsedEmail,
            Culture = user.Culture,
            Param = new object[] { resetPasswordPath, user.Name, password }
        });

        if (message != null)
        {
            _mqService.Send(message);
        }
    }

    /// <summary>
    /// Сброс пароля к тенанту на телефон
    /// </summary>
    private void ResetPasswordByPhone(string phone, long userId, string? server)
    {
        ArgumentValidation.ThrowIfNullOrEmpty(phone, "request.phone");

        // The normalized phone is used only to validate; the raw phone string is what the SMS is
        // sent to.
        if (string.IsNullOrEmpty(phone.NormalizePhone()))
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Email not valid");
        }

        // The code is built as in the email reset, with the phone in place of the email.
        var hashChangePhone = $"{userId}|{phone}|{Guid.NewGuid()}".GetSha1Hash();
        var password = GetPassword();
        var resetPasswordPath = AddConfirmationResetPassword(userId, server!, hashChangePhone, password);

        var user = _userRepository.Get(userId);

        // The SMS text carries the login, the new password and the confirmation link.
        _mqService.Send(new SendSmsMessage
        {
            ParsedPhone = phone,
            TextMessage =
                $"{user?.Login}, your new password is '{password}' if you click on the link:{resetPasswordPath}"
        });
    }

    /// <summary>
    /// Подтверждение сброса пароля
    /// </summary>
    private string AddConfirmationResetPassword(long userId, string server, string hashChangePhone,
        string password)
    {
        // Stores the generated password under the name "ResetPasword" and the hash;
        // ConfirmPassword later finds it by that name and the code taken from the link.
        _confirmRequestsRepository.Add(new ConfirmRequestsAdd
        {
            UserId = userId,
            NameKey = "ResetPasword",
            HashKey = hashChangePhone,
            Value = password
        });

        // The link is built from server (ApiUrl, which ends in "/api"); a null server gives a relative path starting with "/v2".
        return $"{server}/v2/Confirm/Password?code=" + hashChangePhone;
    }

    private static string GetPassword()
    {
        // Eight bytes from the cryptographic random number generator become 16 lowercase hex
        // characters; for example bytes 0A 1B … give "0a1b…".
        var bytes = RandomNumberGenerator.GetBytes(8);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public bool ConfirmEmailByForm(string code, string serverUrl)
    {
        // Follows the same lookup and ownership checks as GetConfirmEmailResult, but returns a
        // bool, logs unknown codes as errors, and handles merging differently.
        var model = _confirmRequestsRepository.GetByKey("Email", code);

        string? email = model?.Value;
        //код не найден, не валидный
        if (string.IsNullOrEmpty(email))
        {
            _logger.LogError("Email confirm with code {Code} not founded", code);
            return false;
        }

        var existContact = _contactService.GetByEmail(email);
        if (existContact != null)
        {
            if (existContact.UserId.HasValue)
            {
                if (existContact.UserId.Value != model!.UserId)
                {
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("The e-mail box is already taken <{NewEmail}> for UserId {MessageUserId}", email, model.UserId);
                    }

                    _confirmRequestsRepository.Clear("Email", code);
                    return false;
                }
            }
        }

        var user = _userRepository.Get(model!.UserId);
        if (user == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, $"User not found userId:{model.UserId}");
        }

        var contact = _contactService.GetByEmail(email) ?? _contactService.GetByPhone(email);

        //Обновление контакта
        if (user.ContactId.HasValue)
        {
            existContact = _contactService.GetById(user.ContactId.Value);
            existContact.Email = email;
            existContact.IsConfirmed = true;
            // In SaaS mode the login derived from the email is set on both the contact and the
            // user, and the user is saved first.
            if (MessageSettingsHelper.IsSaas(_messageSettingsService))
            {
                var login = MessageSettingsHelper.SaasLoginResolve(email);
                existContact.Login = login;
                user.Login = login;
                _userService.SaveUsers(user);
            }

            _userService.Save([existContact]);
        }

        // Any contact found by address or phone is merged, with no type or ownership filter;
        // UnionContactByEmail skips it when it is the user's own contact.
        if (contact != null)
        {
            //объединение контакта по почте
            UnionContactByEmail(user.Contact.Id, contact);
        }

        _confirmRequestsRepository.Clear("Email", code);
        return true;
    }

    public void ChangeAdditionalEmail(string? email, User? user)
    {
        if (user == null)
        {
            // A null user fails with code 51017 and an empty message.
            throw new ApiException(ApiStatusCode.BadRequest, 51017,
                "");
        }

        // A blank or null email is accepted and clears the additional address; a non-blank one
        // must parse. The raw input, not the parsed form, is stored.
        if (!string.IsNullOrWhiteSpace(email) && string.IsNullOrWhiteSpace(email.ParseEmail()))
        {
            throw new ApiException(ApiStatusCode.BadRequest, 54016, "InvalidEmail");
        }

        // The additional address may not match the primary one, ignoring case.
        if (!string.IsNullOrWhiteSpace(user.Email) &&
            !string.IsNullOrWhiteSpace(email) &&
            string.Equals(user.Email, email, StringComparison.OrdinalIgnoreCase))
        {
            throw new ApiException(ApiStatusCode.BadRequest, 54018, "AdditionalEmailEqualsEmail");
        }

        ContactAdditional? additional = null;
        // The contact's JSON extras are read, changed and written back, so Position, Company and
        // the other extra fields survive.
        if (!string.IsNullOrEmpty(user.Contact.Json))
        {
            additional = JsonConvert.DeserializeObject<ContactAdditional>(user.Contact.Json);
        }

        additional ??= new ContactAdditional();
        additional.AdditionalEmail = email;
        user.Contact.Json = JsonConvert.SerializeObject(additional);
        _userService.Save([user.Contact]);
    }

    private void UnionContactByEmail(long contactId, Contact contact)
    {
        // No-op for a null contact or for the target contact itself. Otherwise the other contact
        // gives up its address, and its event participations and address-book links are moved to
        // contactId.
        if (contact != null && contact.Id != contactId)
        {
            contact.Email = string.Empty;
            _contactService.Save([contact]);
            _eventRepository.UpdateParticipantContacts(contact.Id, contactId);
            _userAddressBookRepository.UpdateLinks(contact.Id, contactId);
        }
    }

    /// <summary>
    /// Запрос на отмену смены Email
    /// </summary>
    private class SendMessageUndoChangeEmailEntity
    {
        /// <summary>
        /// Сервер
        /// </summary>
        public string UrlServerName { get; set; } = null!;

        /// <summary>
        /// Id пользователя
        /// </summary>
        public long UserId { get; set; }

        /// <summary>
        /// Новый Email
        /// </summary>
        public string? NewEmail { get; set; }

        /// <summary>
        /// Старый Email
        /// </summary>
        public string? OldEmail { get; set; }

        /// <summary>
        /// Полное имя
        /// </summary>
        public string UserName { get; set; } = null!;

        /// <summary>
        /// Тип пользователя для таблицы настроек
        /// </summary>
        public int Type { get; set; }
    }
}
