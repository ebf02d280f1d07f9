/*
 * Runs user-profile operations for an HTTP API: admin creation of users with roles, quota,
 * positions, avatar and linked mailbox; avatar upload, delete and read; profile edits; filter
 * catalogs for user lists; and safe delete or block of users. Every public method takes the caller
 * as a User and checks customer scope before touching data. Heavy work is handed off: avatar
 * storage, avatar deletion, profile propagation, user deletion and data migration go out as
 * messages. A UserTask is saved before publishing so its id can be returned and later polled
 * through the status methods. Default filters are built one by one, each inside its own try, so a
 * failing source drops only its filter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages.UserData;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Services;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Contracts.V2.Users;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Models.V2.Profile;
using Storage.Server.Controllers.Models.V2.UserInfo;
using Storage.Server.Controllers.Services.Entities;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserQuotas;
using Storage.Server.Dal.Users;
using Storage.Server.Services;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Common;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Emails;
using Storage.Server.Services.FileStorages;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.Impl;
using Storage.Server.Services.Impl.FileStorages;
using Storage.Server.Services.Impl.Profiles;
using Storage.Server.Services.Messages;
using Storage.Server.Services.Users;

namespace Storage.Server.Controllers.Services.Impl;

/// <summary>
/// Stateless apart from injected dependencies and one settings flag read in the constructor, so one
/// instance can serve many requests as long as those dependencies allow it.
/// </summary>
public sealed class LocalProfileService : ILocalProfileService
{
    #region Constants

    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes; UploadAvatarAsync rejects a length of 10,485,761 and
    /// accepts exactly 10,485,760.
    /// </summary>
    private const long AvatarMaxSizeBytes = 10 * 1024 * 1024;

    /// <summary>
    /// The allowlist is matched against the output of ResolveContentType, which is already
    /// lower-cased, and the comparer ignores case as well. The same set is joined into the
    /// rejection message, so adding a type here also changes that text.
    /// </summary>
    private static readonly HashSet<string> AllowedAvatarContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "image/jpeg",
        "image/png",
        "image/webp",
    };

    #endregion

    #region Constructors

    /// <summary>
    /// Only securitySettings is checked for null here; every other dependency is stored as passed.
    /// </summary>
    public LocalProfileService(
        IChatUserManager userManager,
        IRabbitMqService rabbitMqService,
        IMessageSettingsService messageSettingsService,
        IAvatarManager avatarManager,
        IAdminService adminService,
        IUserService userService,
        IRoleService roleService,
        ITaskRepository taskRepository,
        ISingleRmqBus bus,
        IFileRepository fileRepository,
        ILoggerFactory loggerFactory,
        IUserPositionsService userPositionsService,
        IUserFiltersService userFiltersService,
        ICustomersService customersService,
        ISecuritySettings securitySettings,
        IExternalStorageFactory storageFactory,
        IUserQuotasRepository userQuotasRepository,
        IRegistrationService registrationService,
        IEmailService emailService,
        IAuthTokenService authTokenService,
        IRoleFiltersService roleFiltersService,
        ICustomerScopeAccessService customerScopeAccessService)
    {
        ArgumentNullException.ThrowIfNull(securitySettings);
        _avatarManager = avatarManager;
        _adminService = adminService;
        _userService = userService;
        _rabbitMqService = rabbitMqService;
        _messageSettingsService = messageSettingsService;
        _userManager = userManager;
        _roleService = roleService;
        _taskRepository = taskRepository;
        _bus = bus;
        _fileRepository = fileRepository;
        _userPositionsService = userPositionsService;
        _userFiltersService = userFiltersService;
        _customersService = customersService;
        _storageFactory = storageFactory;
        _userQuotasRepository = userQuotasRepository;
        _registrationService = registrationService;
        _emailService = emailService;
        _authTokenService = authTokenService;
        _roleFiltersService = roleFiltersService;
        _customerScopeAccessService = customerScopeAccessService;
        // The class is sealed, so GetType() always yields LocalProfileService as the logger
        // category.
        _logger = loggerFactory.CreateLogger(GetType());
        // Read once at construction; later changes to securitySettings are not seen by this
        // instance.
        _canLikeSearch = securitySettings.CanLikeSearch;
    }

    #endregion

    #region Methods

    #region Public methods

    /// <summary>
    /// Creates a user on behalf of an admin and fills in roles, quota, positions, avatar and one
    /// linked mailbox in that order. The request object is also the output: empty Roles and
    /// Positions become empty collections and UserId receives the new id.
    /// </summary>
    public async Task AddProfileAsync(
        FullUserInfoModel request,
        HttpContext context,
        User? currentUser)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(currentUser);

        var requestHttp = context.Request;

        if (request == null)
        {
            throw new ApiException(ApiStatusCode.Bad, "Request can not be null");
        }

        // IsAdmin only asks whether the caller has scope over their own customer; the target
        // customer is checked separately below.
        if (!IsAdmin(currentUser))
        {
            throw new ApiException(ApiStatusCode.Restrict, (int) LocalizationCode.NoRights, "NoRights");
        }

        if (request.DataStorageQuota == null)
        {
            throw new ApiException(ApiStatusCode.Bad, "request.DataStorageQuota");
        }

        if (request.GeneralInformation == null)
        {
            throw new ApiException(ApiStatusCode.Bad, "request.GeneralInformation");
        }

        if (request.GeneralInformation.Customer == null)
        {
            throw new ApiException(ApiStatusCode.Bad, "request.GeneralInformation.Customer");
        }

        // Customer.Id is cast to int for the scope check and again for CustomerId below, so both
        // use the same narrowed value.
        if (!_customerScopeAccessService.HasAccess(currentUser, (int) request.GeneralInformation.Customer.Id))
        {
            throw new ApiException(ApiStatusCode.Restrict, (int) LocalizationCode.NoRights, "NoRights");
        }

        // Login is copied into both Login and ExternalId. A missing AdditionalInformation or
        // Gender becomes Gender 0 through the ?? 0 fallback, and UrlServerName comes from
        // GetServerUrl, so the configured ApiUrl setting wins over the request host.
        var info = new AddAdminUserRequest
        {
            CustomerId = (int) request.GeneralInformation.Customer.Id,
            Password = request.Password,
            FirstName = request.GeneralInformation.FirstName,
            Surname = request.GeneralInformation.Surname,
            MiddleName = request.GeneralInformation.MiddleName,
            Email = request.GeneralInformation.Email,
            Phone = request.GeneralInformation.MobilePhone,
            UrlServerName = GetServerUrl(requestHttp),
            BirthDate = request.AdditionalInformation?.BirthDate,
            Profile = request.AdditionalInformation?.InternetAddress,
            Address = request.AdditionalInformation?.FullAddress?.Name,
            Gender = (Gender) (request.AdditionalInformation?.Gender ?? 0),
            PostIndex = request.AdditionalInformation?.PostIndex,
            Country = request.AdditionalInformation?.Country,
            Login = request.GeneralInformation.Login,
            UserType = request.GeneralInformation.UserType,
            UserStatus = request.GeneralInformation.Status,
            AdditionalPhoneNumber = request.AdditionalInformation?.PhoneNumber,
            ExternalId = request.GeneralInformation.Login
        };

        // Duplicate check: email is looked up first, and login is only looked up when no user owns
        // that email. Either hit rejects the request before anything is written.
        User? existUserByEmail = null;
        var existUserByLogin = false;
        if (!string.IsNullOrEmpty(info.Email))
        {
            existUserByEmail = _userService.GetByEmail(info.Email);
        }

        if (existUserByEmail == null && !string.IsNullOrEmpty(info.Login))
        {
            existUserByLogin = _userService.Get(info.Login) != null;
        }

        if (existUserByEmail != null || existUserByLogin)
        {
            throw new ApiException(ApiStatusCode.Bad, "Пользователь существует");
        }

        // The new user is reloaded by id so later steps work with the stored entity, including its
        // Id and ContactId, rather than the registration result.
        var resultSaveUser = _registrationService.AddUserByAdmin(info);

        var savedUser = _userService.Get(resultSaveUser.Id, false);

        // Roles are applied only when some are given; otherwise the request list is set to empty
        // so the caller sees [] instead of null.
        if (request.GeneralInformation.Roles.FastAny())
        {
            _roleService.UpdateRoles([.. request.GeneralInformation.Roles.Select(x => x.Id)], savedUser, currentUser);
        }
        else
        {
            request.GeneralInformation.Roles = [];
        }

        // DataStorageQuota was checked for null above, so its Id can be used directly here.
        _userQuotasRepository.SetUserQuota(request.DataStorageQuota.Id, savedUser.Id);

        if (request.GeneralInformation.Positions.FastAny())
        {
            // Each position is rebound to the new user's id before saving, whatever UserId the
            // client sent.
            var setItems = request.GeneralInformation.Positions
                .Select(x => new UserPositionItem
                {
                    Id = x.Id,
                    Position = x.Position,
                    UserId = savedUser.Id,
                    ParentUserId = x.ParentUserId
                })
                .ToArray();

            _userPositionsService.UpdatePositions(setItems, savedUser.Id);

        }
        else
        {
            request.GeneralInformation.Positions = new List<PositionInfoModel>();
        }

        // The pattern "is > 0" is false for null, 0 and negative ids, so only a positive AvatarId
        // goes on to the file lookup.
        if (request.AvatarId is > 0)
        {
            // The default storage is asked for with the request's abort token, so a cancelled
            // request stops before any avatar work starts.
            var storage = await _storageFactory.GetDefaultAsync(context.RequestAborted).ConfigureAwait(false);
            if (storage == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, "Default storage not found");
            }

            // AvatarId names a file record already uploaded to the default storage; its bytes are
            // read from the DocDefault storage by the record's ExternalId.
            var fileEntity = _fileRepository.Get(request.AvatarId.Value);
            var stream = storage.GetStream(new PersistStorageRequest
            {
                ExternalId = fileEntity.ExternalId,
                StorageName = FileStorageConsts.DocDefault
            });

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Upload avatar. Strem Length {StreamLength}", stream.Length);
            }

            // Requires the reloaded user to carry a ContactId, because the avatar is attached to
            // both the contact and the user.
            await UploadAvatarInternal(savedUser.ContactId!.Value, savedUser.Id, fileEntity.Name, fileEntity.MimeType, fileEntity.Size, 
                    stream, context.RequestAborted, currentUser)
                .ConfigureAwait(false);

            // Runs whether or not UploadAvatarInternal accepted the image. UploadAvatarInternal
            // stores its own copy before returning, so the temporary record and its bytes can be
            // removed afterwards.
            _fileRepository.Delete(request.AvatarId.Value);
            storage.Delete(new PersistStorageRequest { ExternalId = fileEntity.ExternalId });

        }

        // Only the first linked mailbox is saved; any further entries are ignored. Its UserId is
        // also written back onto the request item.
        var email = request.LinkedEmails?.FirstOrDefault();
        if (email != null)
        {
            email.UserId = savedUser.Id;
            var userEmail = new UserEmail
            {
                UserId = savedUser.Id,
                Email = email.Email,
                Login = email.Login,
                Password = email.Password,
                EmailServer = email.EmailServer == null ? null : new EmailServer { Id = email.EmailServer.Id }
            };

            _emailService.SaveExists(userEmail, currentUser, true);
        }

        // Written last, so a caller that reads UserId after an exception sees no id even though
        // the user may already exist.
        request.UserId = savedUser.Id;
    }

    /// <summary>
    /// Clears the stored avatar of the user that owns the given id. Contact ids are resolved
    /// through GetByContactIds, and that user is reset whenever found. User ids are reset only when
    /// HasAvatar is true. Any other AvatarType does nothing. GetAvatar calls this when the avatar
    /// record is missing.
    /// </summary>
    private void ResetAvatar(long id, AvatarType type)
    {
        User? temp = null;
        switch (type)
        {
            case AvatarType.Contact:
                temp = _userService.GetByContactIds(new List<long> { id }, false).FirstOrDefault();
                if(temp != null) _userService.UpdateAvatar(temp, null);
                break;
            case AvatarType.User:
                temp = _userService.Get(id, false);
                if (temp is { HasAvatar: true })
                {
                    _userService.UpdateAvatar(temp, null);
                }
                break;
        }
    }

    /// <summary>
    /// Returns the ApiUrl message setting. When that setting has no value, it returns the request
    /// host in URI form, for example "example.org:8443".
    /// </summary>
    public string GetServerUrl(HttpRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return _messageSettingsService.GetDefault(MessageKeys.ApiUrl, request.Host.ToUriComponent());
    }

    /// <summary>
    /// Turns a raw userId query value into a positive id. Blank, "undefined" and "null" fall back
    /// to defaultUserId. "  42 " gives 42 and "+7" gives 7, because NumberStyles.Integer allows
    /// surrounding spaces and a leading sign. "0", "-5", "abc", "1.5" and values beyond
    /// long.MaxValue give false with errorMessage set.
    /// </summary>
    private static bool TryResolveUserId(string? userIdRaw, long defaultUserId, out long userId, out string? errorMessage)
    {
        errorMessage = null;

        if (string.IsNullOrWhiteSpace(userIdRaw))
        {
            userId = defaultUserId;
            return true;
        }

        var normalized = userIdRaw.Trim();

        // Часть клиентов присылает буквально "undefined" или "null" как строку —
        // трактуем так же, как пустое значение.
        if (string.Equals(normalized, "undefined", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "null", StringComparison.OrdinalIgnoreCase))
        {
            userId = defaultUserId;
            return true;
        }

        // The invariant culture keeps parsing independent of the server's locale settings.
        if (!long.TryParse(normalized,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out userId) || userId <= 0)
        {
            errorMessage = "Некорректный параметр userId. Ожидается целое число больше 0.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Stores an avatar image and queues its processing. It builds the message for the contact and
    /// the user, re-checks the content type from the bytes, saves the stream to storage, records a
    /// pending UserTask owned by the caller, and publishes. It returns null only when the type is
    /// not accepted or type detection throws. Storage failures throw an ApiException instead.
    /// </summary>
    private async Task<UserTask?> UploadAvatarInternal(
        long contactId, 
        long userId, 
        string fileName, 
        string contentType,
        long length,
        Stream memoryStream, 
        CancellationToken cancellationToken,
        User currentUser)
    {
        // The contact entity goes first; the save below reads ExtId from this first entity.
        var entities = new List<PersistAvatarEntity>();

        var entity = new PersistAvatarEntity
        {
            Id = contactId,
            Type = AvatarType.Contact
        };

        entities.Add(entity);

        entities.Add(new PersistAvatarEntity
        {
            Id = userId,
            Type = AvatarType.User
        });

        // HtmlDecode turns a name like "a&amp;b.png" into "a&b.png". CurrentUserId carries the
        // target user's id, while the UserTask below is owned by currentUser.
        var message = new PersistAvatarImageMessage
        {
            Entities = entities,
            FileName = WebUtility.HtmlDecode(fileName),
            MimeType = contentType,
            CurrentUserId = userId,
            ContentLength = length
        };

        // Only content-type detection sits inside this try; storage and publishing errors below
        // propagate to the caller.
        try
        {
            // The three branches accept exactly the same values as AllowedAvatarContentTypes. A
            // declared "image/jpg" that sniffs as nothing still passes, because
            // NormalizeContentType maps it to "image/jpeg".
            var resolvedContentType = ResolveContentType(contentType, memoryStream);
            var isValidContentType = false;
            if (resolvedContentType == "image/jpeg")
            {
                // image/jpeg
                isValidContentType = true;
            }
            else if (resolvedContentType == "image/png")
            {
                // image/png
                isValidContentType = true;
            }
            else if (resolvedContentType == "image/webp")
            {
                // image/webp
                isValidContentType = true;
            }

            if (!isValidContentType)
            {
                _logger.LogError("Некорректный тип файла {MimeType} при загрузке аватара. UserId:{UserId}",
                    resolvedContentType, userId);
                return null;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Upload avatar error,{ExMessage}", ex.Message);
            return null;
        }

        // Puts the stream back at its start so Save reads the whole file, whatever earlier reads
        // or copies left behind.
        memoryStream.Position = 0;

        var fileId = entity.ExtId ?? "";

        // Storage is resolved with a null user; a null result is turned into an ApiException
        // before anything is saved.
        var storageTask = _storageFactory.GetByUserAsync(null, cancellationToken).ConfigureAwait(false);
        var persistFileStorageService = await storageTask
            ?? throw new ApiException(ApiStatusCode.Error, 
                (int) LocalizationCode.ExternalStorageNotConfigured,
                "Default storage is not initialized");

        // Saved the way the other avatar publishers save (under the first entity's ExtId, a new id when
        // it is empty); the handler reads the file back by the id the save returns.
        var savedId = persistFileStorageService.Save(new PersistStorageRequest
        {
            ExternalId = fileId,
            Stream = memoryStream
        });

        // Checked after Save, so when this throws the bytes may already be stored while no task or
        // message exists.
        if (!persistFileStorageService.StorageId.HasValue)
        {
            throw new ApiException(ApiStatusCode.Error, 
                (int) LocalizationCode.EmptyParameter,
                "Default storage is not initialized");
        }
        message.FileStorageId = savedId;
        // Opens the saved file by its returned id and disposes it at once; if opening throws, the
        // exception propagates before any task is saved or message published.
        using (persistFileStorageService.GetStream(new PersistStorageRequest {ExternalId = savedId}))
        {
        }

        // The task is saved before publishing, so the message carries a persisted task whose id
        // the caller can track.
        var userTask = new UserTask
        {
            Status = UserTaskStatus.Pending,
            UserId = currentUser.Id,
            Type = UserTaskType.UpdatePhoto
        };

        _taskRepository.Save(userTask);
        message.UserTask = userTask;
        _rabbitMqService.Publish(message);

        return userTask;
    }

    /// <summary>
    /// Picks the effective content type. Bytes sniffed by FileMimeType win over the declared
    /// header, so a declared "image/png" whose bytes detect as JPEG yields "image/jpeg". A null or
    /// non-seekable stream, or an empty detection result, falls back to the normalized declared
    /// type. The position is reset before and after sniffing, so callers can read or save the
    /// stream from the start.
    /// </summary>
    private static string ResolveContentType(string? contentType, Stream? stream)
    {
        var normalized = NormalizeContentType(contentType);
        if (stream == null)
        {
            return normalized;
        }

        if (!stream.CanSeek)
        {
            return normalized;
        }

        stream.Position = 0;
        var detected = FileMimeType.GetContentType(stream);
        stream.Position = 0;

        return string.IsNullOrWhiteSpace(detected)
            ? normalized
            : detected.ToLowerInvariantLocal();
    }

    /// <summary>
    /// Strips parameters, trims and lower-cases the declared type, and maps the non-standard
    /// "image/jpg" to "image/jpeg". For example "Image/JPG; q=1" gives "image/jpeg". Blank input
    /// gives an empty string, which matches no allowed type. A ';' at index 0 is not treated as a
    /// separator, so ";x" stays ";x".
    /// </summary>
    private static string NormalizeContentType(string? contentType)
    {
        if (string.IsNullOrWhiteSpace(contentType))
        {
            return string.Empty;
        }

        var separatorIndex = contentType.IndexOf(';');
        var mediaType = separatorIndex > 0 ? contentType[..separatorIndex] : contentType;

        mediaType = mediaType.Trim().ToLowerInvariantLocal();
        if (string.Equals(mediaType, "image/jpg", StringComparison.OrdinalIgnoreCase))
        {
            mediaType = "image/jpeg";
        }

        return mediaType;
    }

    /// <summary>
    /// Copies the editable profile fields. Roles become a list of ids, or null when the request has
    /// none, and City is reduced to its id.
    /// </summary>
    private static UpdateProfileRequest MapUpdateProfile(ProfileUser user)
    {
        var req = new UpdateProfileRequest
        {
            FirstName = user.FirstName,
            Surname = user.Surname,
            MiddleName = user.MiddleName,
            Email = user.Email,
            Position = user.Position,
            Name = user.Name,
            BirthDate = user.BirthDate,
            Roles = user?.Roles?.Select(x => x.Id).ToList(),
            CityId = user?.City?.Id,
            Profile = user?.Profile
        };

        return req;
    }

    /// <summary>
    /// Queues removal of a user's avatar from the user and, when present, the linked contact.
    /// Access is checked with the customers service by target user id. The caller's own User object
    /// is reused when they target themselves, to avoid a lookup.
    /// </summary>
    public void DeleteAvatar(long userId, User? currentUser)
    {
        ArgumentNullException.ThrowIfNull(currentUser);
        if (!_customersService.HasAccess(currentUser, userId))
        {
            throw new ApiException(ApiStatusCode.Restrict, $"User {userId} does not has rights");
        }

        var user = (currentUser.Id == userId) ? currentUser : _userService.Get(userId, false);
        if (user == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, "User not found");
        }

        var entities = new List<PersistAvatarEntity>();
        entities.Add(new PersistAvatarEntity { Id = user.Id, Type = AvatarType.User });

        if (user.ContactId != null)
        {
            entities.Add(new PersistAvatarEntity { Id = user.ContactId.Value, Type = AvatarType.Contact });
        }

        var message = new DeleteAvatarImageMessage
        {
            Entities = entities
        };

        // The user cache is reset before publishing; the stored image itself is removed by the
        // consumer of DeleteAvatarImageMessage.
        _userService.ResetCache(userId);
        _rabbitMqService.Publish(message);
    }

    /// <summary>
    /// Accepts an avatar either as a bound FormFile or, when none was bound, by reading the raw
    /// multipart body. It buffers the file in memory, then checks length, size limit, content type,
    /// scope, target user and contact in that order, and hands off to UploadAvatarInternal. It
    /// returns the pending UserTask, or throws an ApiException at the first failing check.
    /// </summary>
    public async Task<UserTask?> UploadAvatarAsync(FileModel? file, HttpContext context,
        ModelStateDictionary modelState, User? currentUser)
    {
        ArgumentNullException.ThrowIfNull(currentUser);

        if (file == null)
        {
            throw new ApiException(ApiStatusCode.Bad, "Пустой запрос");
        }

        // Resolves the target user before reading the body, so a malformed userId is rejected
        // without buffering the file.
        if (!TryResolveUserId(file.UserId, currentUser.Id, out var userId, out var userIdParseError))
        {
            throw new ApiException(ApiStatusCode.Unprocessable, userIdParseError!);
        }

        var formFileLength = 0L;
        var memoryStream = new MemoryStream();

        var contentType = string.Empty;
        var fileName = file.FileName;
        if (file.FormFile == null)
        {
            // Raw multipart path: the file's own name and MIME type are used, and the target is
            // forced back to the caller, overriding any userId parsed above.
            var result = context.Request.Multipart(modelState);
            if (result?.File == null || result.Stream == null)
            {
                throw new ApiException(ApiStatusCode.Bad, "Файл не передан");
            }

            fileName = result.File.Name;
            contentType = result.File.MimeType;
            // The length is taken from the source before copying; size limits below are checked
            // against it after the whole body is already in memoryStream.
            formFileLength = result.Stream.Length;
            await result.Stream.CopyToAsync(memoryStream, context.RequestAborted).ConfigureAwait(false);
            userId = currentUser.Id;
        }
        else
        {
            formFileLength = file.FormFile.Length;
            contentType = file.FormFile.ContentType;
            // A file name given in the model takes precedence over the name in the form part.
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = file.FormFile.FileName;
            }

            await file.FormFile.CopyToAsync(memoryStream, context.RequestAborted).ConfigureAwait(false);
        }

        // Falls back to "avatar" so the stored file and log entries always have a name.
        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = "avatar";
        }

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation(
                "Запрос загрузки аватара. UserId:{UserId};FileName:{FileName};ContentType:{ContentType};Length:{Length}",
                userId,
                fileName,
                contentType,
                formFileLength);
        }

        // Zero-length input is rejected as empty before the size limit and type checks run.
        if (formFileLength <= 0)
        {
            throw new ApiException(ApiStatusCode.Bad, "Файл пустой");
        }

        if (formFileLength > AvatarMaxSizeBytes)
        {
            throw new ApiException(ApiStatusCode.Unprocessable, $"Размер файла превышает лимит {AvatarMaxSizeBytes} байт");
        }

        // The resolved type, not the declared one, is both checked here and passed on, so a PNG
        // uploaded as "application/octet-stream" is accepted as "image/png" when detection
        // recognises it.
        var resolvedContentType = ResolveContentType(contentType, memoryStream);
        if (!AllowedAvatarContentTypes.Contains(resolvedContentType))
        {
            throw new ApiException(ApiStatusCode.Unprocessable,
                "Недопустимый тип файла '" + resolvedContentType + "'. Допустимые типы: " + string.Join(", ", AllowedAvatarContentTypes));
        }

        if (!_customersService.HasAccess(currentUser, userId))
        {
            throw new ApiException(ApiStatusCode.Restrict, (int) LocalizationCode.NoRights, "NoRights");
        }

        var user = currentUser;
        if (currentUser.Id != userId)
        {
            // Only a different target is loaded; self-uploads reuse currentUser.
            user = _userService.Get(userId, false);
        }

        if (user == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, "Пользователь не найден");
        }

        if (user.ContactId == null)
        {
            throw new ApiException(ApiStatusCode.Bad, "У пользователя нет контактной информации");
        }

        var task = await UploadAvatarInternal(user.ContactId.Value, user.Id, fileName,
                resolvedContentType, formFileLength, memoryStream, context.RequestAborted, currentUser)
            .ConfigureAwait(false);

        // A null task here means UploadAvatarInternal rejected the bytes or its type detection
        // threw.
        if (task == null)
        {
            throw new ApiException(ApiStatusCode.Unprocessable, "Неизвестный формат изображения");
        }

        // The avatar cache is cleared and the caller's user cache is reset, the latter keyed by
        // currentUser.Id rather than the target userId.
        _avatarManager.ClearCache();
        _userService.ResetCache(currentUser.Id);
        return task;
    }

    /// <summary>
    /// Updates the caller's profile or, given another positive Id, that user's profile after a
    /// scope check on the target's customer. It saves the mapped data with password checking
    /// enabled, optionally replaces roles, then publishes the same mapped data. Roles in the
    /// request are overwritten with the roles the role service returns.
    /// </summary>
    public void UpdateProfile(ProfileUser request, HttpContext context, Device? device, User? currentUser)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(currentUser);

        if (request == null)
        {
            throw new ApiException(ApiStatusCode.Bad, "Request data is empty");
        }

        // Rejects a non-empty email that ParseEmail reduces to an empty value; an empty email
        // skips the check.
        if (!string.IsNullOrEmpty(request.Email) &&
            string.IsNullOrEmpty(request.Email.ParseEmail()) &&
            !string.IsNullOrEmpty(request.Email))
        {
            throw new ApiException(ApiStatusCode.Bad, "Email not valid");
        }

        var profileUser = currentUser;
        if (request.Id > 0 && currentUser.Id != request.Id)
        {
            // The caller's device is dropped when editing another user, so device-specific
            // handling in UpdateProfile is not applied to the target.
            device = null;
            // The scope check uses the user manager's record for CustomerId, while the profile to
            // edit is loaded from the user service and gives 404 when missing.
            var targetUser = _userManager.Get(request.Id);
            if (!_customerScopeAccessService.HasAccess(currentUser, targetUser.CustomerId))
            {
                throw new ApiException(ApiStatusCode.Restrict, (int) LocalizationCode.NoRights, "NoRights");
            }

            profileUser = _userService.Get(request.Id, false)
                ?? throw new ApiException(ApiStatusCode.NotFound, "User not found");
        }

        var updateProfileRequest = MapUpdateProfile(request);

        var updateResult = _userManager.UpdateProfile(new UpdateProfileData
        {
            NewProfile = updateProfileRequest,
            User = profileUser,
            Device = device,
            UrlServerName = GetServerUrl(context.Request),
            IsCheckPassword = true
        });

        if (!updateResult)
        {
            throw new ApiException(ApiStatusCode.Bad, "Profile does not updated");
        }

        // Null Roles leaves roles untouched; any non-null list, including an empty one, is sent to
        // UpdateRoles.
        if (request.Roles != null)
        {
            var roles = _roleService.UpdateRoles(
                [.. request.Roles.Select(x => x.Id)], profileUser, currentUser);

            request.Roles = roles.Select(x => new CatalogValue { Id = x.Id, Name = x.Name }).ToList();
        }

        // Published only after the local update and role change succeed; a failed update throws
        // above and publishes nothing.
        _rabbitMqService.Publish(new UpdateProfileMessage
        {
            NewProfile = updateProfileRequest,
            User = profileUser,
        });
    }

    /// <summary>
    /// Returns avatar data for a contact or user id. Anonymous callers must pass a secure token
    /// that the token service validates; when currentUser is present the token is not checked.
    /// </summary>
    public AvatarData GetAvatar(long id, AvatarType type, int numPhoto, string secure, User? currentUser)
    {
        if (currentUser == null && string.IsNullOrEmpty(secure))
        {
            throw new ApiException(ApiStatusCode.Restrict);
        }

        if (currentUser == null && !string.IsNullOrEmpty(secure) && _authTokenService.GetValidToken(secure) == null)
        {
            throw new ApiException(ApiStatusCode.Restrict, "Token invalid");
        }

        var avatar = _avatarManager.GetAvatar(id, type, numPhoto);

        // A missing avatar record means the user's avatar marker is stale, so it is cleared
        // through ResetAvatar before the 404 is thrown.
        if (avatar?.Avatar == null)
        {
            _logger.LogWarning("Record not found for avatar {Id}; userId:{CurrentUserId}", [id, currentUser?.Id]);
            ResetAvatar(id, type);
            throw new ApiException(ApiStatusCode.NotFound, $"Not found Id:{id}");
        }

        // A record without a stream gives 404 but leaves the user's avatar marker as it is.
        if (avatar.Stream == null)
        {
            _logger.LogWarning("Stream not found for avatar {Id}; userId:{CurrentUserId}",[id, currentUser?.Id]);
            throw new ApiException(ApiStatusCode.NotFound, $"Stream not found {id}");
        }

        return avatar;
    }

    /// <summary>
    /// Returns one page of filter items for the requested filter type, limited to the customers the
    /// caller can access. Paged types pass Count, Offset and Query through and also get a total
    /// count. User has a fixed total of 2, and RoleType, UserType and EmailStatus leave TotalCount
    /// at its default. An unlisted type returns an empty response.
    /// </summary>
    public ProfileFiltersResponse GetFilters(FilterRequestCondition? request, User? currentUser)
    {
        ArgumentNullException.ThrowIfNull(currentUser);

        if (request == null)
        {
            throw new ApiException(ApiStatusCode.Bad, "Request is null or empty");
        }

        var response = new ProfileFiltersResponse();
        var customerIds = _customerScopeAccessService.GetAccessibleCustomerIds(currentUser);

        switch (request.Type)
        {
            case FilterType.Role:
                response.FilterItems = _userFiltersService
                    .GetRolesFilter(customerIds, request.Count, request.Offset, request.Query).ToList();
                response.TotalCount = _userFiltersService
                    .GetRolesFilterCount(customerIds, request.Query);
                break;
            case FilterType.User:
                response.FilterItems = _userFiltersService.GetUserStatusFilter(customerIds, currentUser.Culture).ToList();
                response.TotalCount = 2;
                break;
            case FilterType.Customer:
                response.FilterItems = _userFiltersService
                    .GetCustomerFilter(customerIds, request.Count, request.Offset, request.Query).ToList();
                response.TotalCount = _userFiltersService
                    .GetCustomerFilterCount(customerIds, request.Query);
                break;
            case FilterType.Position:
                response.FilterItems = _userFiltersService
                    .GetPositionFilter(customerIds, request.Count, request.Offset, request.Query).ToList();
                response.TotalCount = _userFiltersService
                    .GetPositionFilterCount(customerIds, request.Query);
                break;
            case FilterType.Supervisor:
                // The async service calls in this switch are waited on with .Result, so this
                // method blocks its thread until they finish, and failures arrive wrapped in
                // AggregateException.
                response.FilterItems = _userFiltersService
                    .GetSupervisorFilter(customerIds, request.Count, request.Offset, request.Query).Result.ToList();
                response.TotalCount = _userFiltersService
                    .GetSupervisorFilterCount(customerIds, request.Query);
                break;
            case FilterType.RoleType:
                response.FilterItems = _roleFiltersService.GetRoleTypeFilter(customerIds, true).ToList();
                break;
            case FilterType.UserType:
                response.FilterItems = _userFiltersService.GetUserTypeFilter(customerIds, currentUser.Culture).Result.ToList();
                break;
            case FilterType.EmailStatus:
                response.FilterItems = _userFiltersService.GetEmailStatusFilterAsync(customerIds, currentUser.Culture).Result.ToList();
                break;
            case FilterType.Quota:
                // For Quota the count is fetched before the page of items, and its argument order
                // (query first) differs from the items call.
                response.TotalCount = _userFiltersService.GetQuotaFilterCountAsync(request.Query, customerIds).Result;
                response.FilterItems = _userFiltersService
                    .GetQuotaFilterAsync(customerIds, request.Count, request.Offset, request.Query, currentUser.Culture).Result.ToList();
                break;
        }

        return response;
    }

    /// <summary>
    /// True when the caller has scope over their own customer, as decided by the customer scope
    /// access service.
    /// </summary>
    private bool IsAdmin(User currentUser)
    {
        return _customerScopeAccessService.HasAccess(currentUser, currentUser.CustomerId);
    }

    /// <summary>
    /// Starts a tracked deletion per requested user and returns each task id together with an
    /// optional migration batch id. All requested and transfer users are loaded together and
    /// scope-checked, and super admins and the caller are refused. Nothing is saved until every
    /// check passes. For example {UserId 5, Transfer [7, 8]} with {UserId 6} loads 5, 6, 7 and 8;
    /// user 5's data goes to 7 (8 is ignored) and user 6 is deleted directly.
    /// </summary>
    public List<SafeDeleteUserTaskResult> SafeDeleteUsers(SafeDeleteUsersRequest? request, User? currentUser)
    {
        ArgumentNullException.ThrowIfNull(currentUser);
        var apiContext = currentUser.ApiContext;
        if (request == null)
        {
            throw new ApiException(ApiStatusCode.Bad, (int) LocalizationCode.EmptyParameter, "EmptyParameter");
        }


        // Transfer targets are included so the scope check also covers the users that will receive
        // data.
        var userIds = request.Users.Select(x => x.UserId).ToList();
        userIds.AddRange(request.Users.Where(x => x.TransferUserId != null).SelectMany(x => x.TransferUserId));
        userIds = userIds.Distinct().ToList();

        var users = _userService.GetByIds(userIds, false);
        if (users.Any(x => !_customerScopeAccessService.HasAccess(currentUser, x.CustomerId)))
        {
            throw new ApiException(ApiStatusCode.Restrict, (int) LocalizationCode.NoRights, "NoRights");
        }

        var deleteIds = request.Users.Select(x => x.UserId).ToList();
        var deleteUsers = users.Where(x => deleteIds.Contains(x.Id)).ToList();
        if (deleteUsers.Any(x => x.IsSuperAdmin()))
        {
            throw new ApiException(ApiStatusCode.Restrict, (int) LocalizationCode.SkipDelSuperAdminUser, "NoRights");
        }

        if (deleteUsers.Any(x => x.Id == currentUser.Id))
        {
            throw new ApiException(ApiStatusCode.Restrict, (int) LocalizationCode.SkipDeleteOrBlockCurrentUser, "NoRights");
        }

        var result = new List<SafeDeleteUserTaskResult>();
        if (request.Users.FastAny())
        {
            foreach (var option in request.Users)
            {
                // The delete task is saved first so both the direct delete message and the
                // migration pair can refer to its id.
                var task = _taskRepository.Save(new UserTask
                {
                    UserId = option.UserId,
                    Type = UserTaskType.SafeDeleteUser,
                    Status = UserTaskStatus.Pending
                });

               var transferUserId = option.TransferUserId.FastAny() ? option.TransferUserId.First() : (long?) null;

                long? batchTaskId = null;
                if (transferUserId.HasValue)
                {
                    // With a transfer target no DeleteUserMessage is sent here; the migration
                    // message links to this task through NextUserTaskId.
                    batchTaskId = PublishUserDataMigration(task, option.UserId, transferUserId.Value, currentUser, apiContext);
                }
                else
                {
                    _bus.Publish(new DeleteUserMessage
                    {
                        Task = task,
                        DeleteUserId = option.UserId,
                        TransferUserId = null,
                        UserId = currentUser.Id,
                        Context = apiContext
                    });
                }

                result.Add(new SafeDeleteUserTaskResult
                {
                    TaskId = task.Id,
                    MigrationBatchTaskId = batchTaskId
                });
            }
        }

        return result;
    }

    /// <summary>
    /// Saves a Running batch task owned by the caller and publishes a single ReassignOrMerge pair
    /// from one user to another. NextUserTaskId ties the pair to the delete or block task created
    /// by the caller method. Returns the batch task id.
    /// </summary>
    private long PublishUserDataMigration(UserTask nextTask, long fromUserId, long toUserId, User currentUser, ApiContext? apiContext)
    {
        var batchTask = _taskRepository.Save(new UserTask
        {
            UserId = currentUser.Id,
            Type = UserTaskType.UserDataMigration,
            Status = UserTaskStatus.Running
        });

        _bus.Publish(new MigrateUserDataBatchMessage
        {
            BatchTaskId = batchTask.Id,
            ActorUserId = currentUser.Id,
            Context = apiContext,
            Pairs = new List<UserDataMigrationPair>
            {
                new()
                {
                    FromUserId = fromUserId,
                    ToUserId = toUserId,
                    Mode = MigrationMode.ReassignOrMerge,
                    NextUserTaskId = nextTask.Id
                }
            }
        });

        return batchTask.Id;
    }

    /// <summary>
    /// Starts a tracked block per requested user and returns the task ids. The scope rule differs
    /// from SafeDeleteUsers: every loaded user, transfer targets included, must belong to a
    /// customer the caller's roles administer through the customers service. The super-admin and
    /// self checks run first. With no transfer target the block happens synchronously; with one,
    /// only a migration is published.
    /// </summary>
    public List<long> SafeBlockUsers(SafeBlockUsersRequest? request, User? currentUser)
    {
        ArgumentNullException.ThrowIfNull(currentUser);
        if (request == null)
        {
            throw new ApiException(ApiStatusCode.Bad, (int) LocalizationCode.EmptyParameter, "EmptyParameter");
        }

        var apiContext = currentUser.ApiContext;

        var userIds = request.Users.Select(x => x.UserId).ToList();
        userIds.AddRange(request.Users.Where(x => x.TransferUserId != null).SelectMany(x => x.TransferUserId));
        userIds = userIds.Distinct().ToList();

        var users = _userService.GetByIds(userIds, false);
        var blockIds = request.Users.Select(x => x.UserId).ToList();
        var blockUsers = users.Where(x => blockIds.Contains(x.Id)).ToList();

        if (blockUsers.Any(x => x.IsSuperAdmin()))
        {
            throw new ApiException(ApiStatusCode.Restrict, (int) LocalizationCode.SkipDelSuperAdminUser, "NoRights");
        }

        if (blockUsers.Any(x => x.Id == currentUser.Id))
        {
            throw new ApiException(ApiStatusCode.Restrict, (int) LocalizationCode.SkipDeleteOrBlockCurrentUser, "NoRights");
        }

        if (users.Any(x => !_customersService.IsAdmin(currentUser.Roles, x.CustomerId)))
        {
            throw new ApiException(ApiStatusCode.Restrict, (int) LocalizationCode.NoRights, "NoRights");
        }

        var result = new List<long>();
        foreach (var option in request.Users)
        {
            var task = _taskRepository.Save(new UserTask
            {
                UserId = option.UserId,
                Type = UserTaskType.SafeBlockUser,
                Status = UserTaskStatus.Pending
            });

            // The id is recorded before the block or migration runs, so it is in the list even
            // when that step completes later.
            result.Add(task.Id);

            var transferUserId = option.TransferUserId.FastAny() ? option.TransferUserId.First() : (long?) null;
            if (transferUserId.HasValue)
            {
                PublishUserDataMigration(task, option.UserId, transferUserId.Value, currentUser, apiContext);
            }
            else
            {
                BlockUserDirectly(task, option.UserId);
            }
        }

        return result;
    }

    /// <summary>
    /// Blocks the user immediately and marks the same task Success at 100 percent, saving it a
    /// second time so pollers see a finished state.
    /// </summary>
    private void BlockUserDirectly(UserTask task, long blockUserId)
    {
        _userService.ChangeStatus(blockUserId, UserStatus.Blocked);
        task.Status = UserTaskStatus.Success;
        task.Percent = 100;
        _taskRepository.Save(task);
    }

    /// <summary>
    /// Reports the current state of block tasks by id for admins. Tasks that are Pending or Running
    /// map to None. The result has one entry per requested id, in request order.
    /// </summary>
    public List<UserBlockStatus> GetSafeBlockUsersStatus(SafeBlockUsersResponse? request, User? currentUser)
    {
        ArgumentNullException.ThrowIfNull(currentUser);
        if (request == null)
        {
            throw new ApiException(ApiStatusCode.Bad, (int) LocalizationCode.EmptyParameter, "EmptyParameter");
        }

        if (!IsAdmin(currentUser))
        {
            throw new ApiException(ApiStatusCode.Restrict, (int) LocalizationCode.NoRights, "NoRights");
        }

        var result = new List<UserBlockStatus>();
        if (request.TaskIds.FastAny())
        {
            foreach (var taskId in request.TaskIds)
            {
                var task = _taskRepository.Get(taskId);
                result.Add(new UserBlockStatus
                {
                    Status = MapSafeUserOperationStatus(task.Status),
                    UserId = task.UserId
                });
            }
        }

        return result;
    }

    /// <summary>
    /// Only Error and Success are final; every other task status, such as Pending or Running,
    /// becomes None.
    /// </summary>
    private static SafeUserOperationStatus MapSafeUserOperationStatus(UserTaskStatus status)
    {
        return status switch
        {
            UserTaskStatus.Error => SafeUserOperationStatus.Error,
            UserTaskStatus.Success => SafeUserOperationStatus.Success,
            _ => SafeUserOperationStatus.None
        };
    }

    /// <summary>
    /// Same polling as GetSafeBlockUsersStatus, applied to delete task ids and returning
    /// UserDeleteStatus entries.
    /// </summary>
    public List<UserDeleteStatus> GetSafeDeleteUsersStatus(SafeDeleteUsersResponse? request, User? currentUser)
    {
        ArgumentNullException.ThrowIfNull(currentUser);
        if (request == null)
        {
            throw new ApiException(ApiStatusCode.Bad, (int) LocalizationCode.EmptyParameter, "EmptyParameter");
        }

        if (!IsAdmin(currentUser))
        {
            throw new ApiException(ApiStatusCode.Restrict, (int) LocalizationCode.NoRights, "NoRights");
        }

        var result = new List<UserDeleteStatus>();
        if (request.TaskIds.FastAny())
        {
            foreach (var taskId in request.TaskIds)
            {
                var task = _taskRepository.Get(taskId);
                result.Add(new UserDeleteStatus
                {
                    Status = MapSafeUserOperationStatus(task.Status),
                    UserId = task.UserId
                });
            }
        }

        return result;
    }

    /// <summary>
    /// Builds the default filter set for the user list, capped to count items each. The attribute
    /// and quota lookups are started first and awaited at the end, while role, customer, position,
    /// supervisor and role-type filters are built one after another. The output order is fixed:
    /// Role, Customer, Position, Supervisor, RoleType, then User, UserType, Gender, EmailStatus,
    /// Quota, which is ten entries at most, matching the initial capacity. Any filter whose build
    /// fails is left out.
    /// </summary>
    public async Task<DefaultUserFiltersResponse> GetDefaultFiltersAsync(int count, User? currentUser)
    {
        ArgumentNullException.ThrowIfNull(currentUser);

        var ids = _customerScopeAccessService.GetAccessibleCustomerIds(currentUser);

        var attributesTask = TryGetAttributeFiltersAsync(ids, currentUser.Culture);
        var quotaTask = TryBuildFilterAsync(FilterType.Quota, () => BuildQuotaFilterAsync(ids, count, currentUser.Culture));

        var filters = new List<DefaultUserFilter>(10);

        await AddFilterAsync(filters, FilterType.Role,
            () => Task.FromResult<DefaultUserFilter?>(BuildRolesFilter(ids, count))).ConfigureAwait(false);
        await AddFilterAsync(filters, FilterType.Customer,
            () => Task.FromResult<DefaultUserFilter?>(BuildCustomerFilter(ids, count))).ConfigureAwait(false);
        await AddFilterAsync(filters, FilterType.Position,
            () => Task.FromResult<DefaultUserFilter?>(BuildPositionFilter(ids, count))).ConfigureAwait(false);
        await AddFilterAsync(filters, FilterType.Supervisor,
            () => BuildSupervisorFilterAsync(ids, count)).ConfigureAwait(false);
        await AddFilterAsync(filters, FilterType.RoleType,
            () => Task.FromResult<DefaultUserFilter?>(BuildRoleTypeFilter(ids))).ConfigureAwait(false);

        var attrs = await attributesTask.ConfigureAwait(false);
        // Attribute totals are fixed at 2 for User, 3 for Gender and 0 for EmailStatus; UserType
        // uses its item count. When the attribute lookup failed, all four are omitted.
        AddIfNotNull(filters, BuildAttributeFilter(FilterType.User, attrs?.Statuses, 2));
        AddIfNotNull(filters, BuildAttributeFilter(FilterType.UserType, attrs?.UserTypes, attrs?.UserTypes.Count ?? 0));
        AddIfNotNull(filters, BuildAttributeFilter(FilterType.Gender, attrs?.Genders, 3));
        AddIfNotNull(filters, BuildAttributeFilter(FilterType.EmailStatus, attrs?.EmailStatuses, 0));

        AddIfNotNull(filters, await quotaTask.ConfigureAwait(false));

        return new DefaultUserFiltersResponse { DefaultFilters = filters };
    }

    /// <summary>
    /// Builds one filter through TryBuildFilterAsync and appends it only when it is not null.
    /// </summary>
    private async Task AddFilterAsync(List<DefaultUserFilter> filters, FilterType type, Func<Task<DefaultUserFilter?>> build)
    {
        var filter = await TryBuildFilterAsync(type, build).ConfigureAwait(false);
        AddIfNotNull(filters, filter);
    }

    /// <summary>
    /// build() is called inside the try, so both synchronous throws from the Task.FromResult
    /// wrappers and faulted tasks are logged and turned into null.
    /// </summary>
    private async Task<DefaultUserFilter?> TryBuildFilterAsync(FilterType type, Func<Task<DefaultUserFilter?>> build)
    {
        try
        {
            return await build().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось построить фильтр {FilterType}", type);
            return null;
        }
    }

    /// <summary>
    /// Null filters are skipped, which is how a failed or absent filter disappears from the
    /// response.
    /// </summary>
    private static void AddIfNotNull(List<DefaultUserFilter> filters, DefaultUserFilter? filter)
    {
        if (filter != null)
        {
            filters.Add(filter);
        }
    }

    /// <summary>
    /// Returns null instead of throwing, so a failed attribute lookup only removes the four
    /// attribute filters.
    /// </summary>
    private async Task<UserAttributeFilters?> TryGetAttributeFiltersAsync(List<int> customerIds, string culture)
    {
        try
        {
            return await _userFiltersService.GetUserAttributeFiltersAsync(customerIds, culture).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось получить счётчики атрибутов пользователей");
            return null;
        }
    }

    /// <summary>
    /// Wraps attribute items in a filter with the given total; null items mean the lookup failed
    /// and yield no filter.
    /// </summary>
    private static DefaultUserFilter? BuildAttributeFilter(
        FilterType type,
        IReadOnlyList<CatalogValue>? items,
        int totalCount)
    {
        if (items == null)
        {
            return null;
        }

        return new DefaultUserFilter
        {
            Type = type,
            Items = items.ToList(),
            TotalCount = totalCount
        };
    }

    #endregion

    #region Other methods

    /// <summary>
    /// Count is queried first, and items are loaded only when it is positive; with zero matches
    /// Items keeps its default value. The same pattern holds for the customer, position, role-type
    /// and supervisor builders below.
    /// </summary>
    private DefaultUserFilter BuildRolesFilter(List<int> customerIds, int count)
    {
        var filter = new DefaultUserFilter { Type = FilterType.Role };
        filter.TotalCount = _userFiltersService
            .GetRolesFilterCount(customerIds, null);

        if (filter.TotalCount > 0)
        {
            filter.Items = _userFiltersService
                .GetRolesFilter(customerIds, count, 0, null).ToList();
        }

        return filter;
    }

    private DefaultUserFilter BuildCustomerFilter(List<int> customerIds, int count)
    {
        var filter = new DefaultUserFilter { Type = FilterType.Customer };
        filter.TotalCount = _userFiltersService
            .GetCustomerFilterCount(customerIds, null);

        if (filter.TotalCount > 0)
        {
            filter.Items = _userFiltersService
                .GetCustomerFilter(customerIds, count, 0, null).ToList();
        }

        return filter;
    }

    private DefaultUserFilter BuildPositionFilter(List<int> customerIds, int count)
    {
        var filter = new DefaultUserFilter { Type = FilterType.Position };
        filter.TotalCount = _userFiltersService
            .GetPositionFilterCount(customerIds, null);

        if (filter.TotalCount > 0)
        {
            filter.Items = _userFiltersService
                .GetPositionFilter(customerIds, count, 0, null).ToList();
        }

        return filter;
    }

    /// <summary>
    /// The role-type total comes from a count that takes no customer ids, while the items are
    /// restricted to the accessible customers.
    /// </summary>
    private DefaultUserFilter BuildRoleTypeFilter(List<int> customerIds)
    {
        var filter = new DefaultUserFilter { Type = FilterType.RoleType };
        filter.TotalCount = _roleFiltersService.GetRoleTypeFilterCount();

        if (filter.TotalCount > 0)
        {
            filter.Items = _roleFiltersService.GetRoleTypeFilter(customerIds, true).ToList();
        }

        return filter;
    }

    private async Task<DefaultUserFilter?> BuildSupervisorFilterAsync(List<int> customerIds, int count)
    {
        var filter = new DefaultUserFilter { Type = FilterType.Supervisor };
        filter.TotalCount = _userFiltersService
            .GetSupervisorFilterCount(customerIds, null);

        if (filter.TotalCount > 0)
        {
            var items = await _userFiltersService
                .GetSupervisorFilter(customerIds, count, 0, null).ConfigureAwait(false);
            filter.Items = items.ToList();
        }

        return filter;
    }

    /// <summary>
    /// The quota count is awaited inside the initializer; a count of 0 sets an explicit empty list,
    /// and any other value, including a negative one, loads up to count items.
    /// </summary>
    private async Task<DefaultUserFilter?> BuildQuotaFilterAsync(List<int> customerIds, int count, string culture)
    {
        var filter = new DefaultUserFilter
        {
            Type = FilterType.Quota,
            TotalCount = await _userFiltersService.GetQuotaFilterCountAsync(null, customerIds).ConfigureAwait(false)
        };

        switch (filter.TotalCount)
        {
            case 0:
                filter.Items = new List<CatalogValue>(0);
                return filter;
            default:
            {
                var items = await _userFiltersService
                    .GetQuotaFilterAsync(customerIds, count, 0, null, culture).ConfigureAwait(false);
                filter.Items = items.ToList();
                break;
            }
        }

        return filter;
    }

    #endregion

    #endregion
    #region Fields

    /// <summary>
    /// Used by UpdateProfile both to read the target's CustomerId and to save the new profile.
    /// </summary>
    private readonly IChatUserManager _userManager;
    private readonly IRabbitMqService _rabbitMqService;
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly IAvatarManager _avatarManager;
    private readonly IAdminService _adminService;
    /// <summary>
    /// Main lookup for users by id, email, login or contact, and used for status, avatar and cache
    /// changes.
    /// </summary>
    private readonly IUserService _userService;
    private readonly IRoleService _roleService;
    /// <summary>
    /// Holds the UserTask records that upload, delete and block operations return and the status
    /// methods later read back.
    /// </summary>
    private readonly ITaskRepository _taskRepository;
    private readonly IBusManager _bus;
    private readonly IFileRepository _fileRepository;
    private readonly ILogger _logger;
    private readonly IUserPositionsService _userPositionsService;
    private readonly IUserFiltersService _userFiltersService;
    private readonly IUserQuotasRepository _userQuotasRepository;
    /// <summary>
    /// Used for the per-user access checks in avatar methods and for the role-based admin check in
    /// SafeBlockUsers.
    /// </summary>
    private readonly ICustomersService _customersService;
    /// <summary>
    /// Supplies both the default storage, which holds temporary uploads, and the storage that
    /// receives avatar images.
    /// </summary>
    private readonly IExternalStorageFactory _storageFactory;
    private readonly IRegistrationService _registrationService;
    private readonly IEmailService _emailService;
    private readonly IAuthTokenService _authTokenService;
    private readonly IRoleFiltersService _roleFiltersService;
    /// <summary>
    /// Decides customer scope for most operations and lists the customer ids that bound every
    /// filter query.
    /// </summary>
    private readonly ICustomerScopeAccessService _customerScopeAccessService;
    private readonly bool _canLikeSearch;

    #endregion
}
