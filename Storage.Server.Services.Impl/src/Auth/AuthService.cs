/*
 * Authenticates users by login and password or by an existing token, and issues access tokens
 * paired with refresh tokens. It also handles refresh, logout and disabling of those tokens.
 * Password login checks the user, the password hash, the user's status and application rights,
 * then registers or updates the caller's device. It writes a user-action record for each failure
 * and for the successful login. Token creation branches on customer session settings: without them
 * a standalone token is stored, and with them a session with an absolute deadline is stored
 * together with the token under a concurrency limit. Refresh, logout and disable each pick one of
 * three storage paths (session, connection or plain token), depending on how the token is bound.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Auth.Entities;
using Storage.Server.Dal.UserActions;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Auth.Exceptions;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities.CustomerSetting;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.Users;

// ReSharper disable PossibleInvalidOperationException
// ReSharper disable ReplaceSlicingWithRangeIndexer
namespace Storage.Server.Services.Impl.Auth;

using Models = Storage.Server.Contracts.Models;
using AccessDeniedException = Storage.Server.Services.Auth.Exceptions.AccessDeniedException;

public sealed class AuthService : IAuthService
{
    private readonly IConnectionRepository _connectionRepository;
    private readonly IAccessTokenRepository _accessTokenRepository;
    private readonly IUserSessionRepository _sessionRepository;
    private readonly IUserRepository _userRepository;
    private readonly IAdminService _adminService;
    private readonly ILogger _logger;
    private readonly IPasswordService _passwordService;
    private readonly IDeviceRepository _deviceRepository;
    private readonly IUserActionService _userActionService;
    private readonly IAccessRightsService _accessRightsService;
    private readonly ICustomerSettingsService _customerSettingsService;

    public AuthService(IAccessTokenRepository accessTokenRepository, IUserRepository userRepository, IAdminService adminService, ILogger<AuthService> logger, IPasswordService passwordService, IDeviceRepository deviceRepository, IUserActionService userActionService, IAccessRightsService accessRightsService, ICustomerSettingsService customerSettingsService, IUserSessionRepository sessionRepository, IConnectionRepository connectionRepository)
    {
        _connectionRepository = connectionRepository;
        _accessTokenRepository = accessTokenRepository;
        _sessionRepository = sessionRepository ?? throw new ArgumentNullException(nameof(sessionRepository));
        _userRepository = userRepository;
        _adminService = adminService;
        _logger = logger;
        _passwordService = passwordService;
        _deviceRepository = deviceRepository;
        _userActionService = userActionService;
        _accessRightsService = accessRightsService;
        _customerSettingsService = customerSettingsService;
    }

    public Models.AccessToken Login(Models.Application application, string login, string password)
    {
        // Delegates with no device, so nothing is registered and the action is described as a
        // login without a device.
        return Login(application, login, password, null);
    }

    public Models.AccessToken Login(Models.Application application, string login, string password, Models.Device device)
    {
        ArgumentNullException.ThrowIfNull(application);
            
        // Throws before any device or token work if the credentials, the user's status or the
        // application rights fail.
        Models.User user = LoginUser(application, login, password);

        string description;
        bool isNewDevice = false;
        UserActionType deviceAction = UserActionType.UserLogin;
        if (device != null)
        {
            // Binds the incoming device to the authenticated user before it is looked up or saved.
            device.UserId = user.Id;
            List<Models.Device> userDevices = _deviceRepository.GetDevices(user.Id);
            // A user with no devices yet gets FirstLoginFromDevice. Otherwise the action stays
            // UserLogin, even when this particular device is new.
            deviceAction = userDevices.FastAny() ? UserActionType.UserLogin : UserActionType.FirstLoginFromDevice;
            // Devices are matched by DeviceUid among this user's own devices only.
            Models.Device userDevice = userDevices.Find(d => d.DeviceUid == device.DeviceUid);
            if (userDevice == null)
            {
                isNewDevice = true;
                device = _deviceRepository.Save(device);
            }
            else
            {
                // A disabled device blocks the login entirely, and the failure is recorded before
                // the exception is thrown.
                if (userDevice.Status == Models.DeviceStatus.Disabled)
                {
                    description = $"Устройство {userDevice.DeviceModel} ({userDevice.OsVersion}) с идентификатором \"{userDevice.DeviceUid}\" отключено";
                    LogUserActions(user, UserActionType.AuthError, description, new { Device = userDevice });
                    throw new DeviceDisabledException(userDevice);
                }
                else
                {
                    device.Id = userDevice.Id;
                    device.Status = Models.DeviceStatus.Active;
                    // The stored device is written back only when a listed field differs. Because
                    // the incoming status was just forced to Active, a stored device with any
                    // other status is reactivated and saved.
                    if (userDevice.Status != device.Status || userDevice.Type != device.Type 
                        || userDevice.ClientVersion != device.ClientVersion || userDevice.DeviceModel != device.DeviceModel 
                        || userDevice.OsVersion != device.OsVersion || userDevice.DevicePushToken != device.DevicePushToken)
                    {
                        userDevice.Status = Models.DeviceStatus.Active;
                        userDevice.Type = device.Type;
                        userDevice.ClientVersion = device.ClientVersion;
                        userDevice.DeviceModel = device.DeviceModel;
                        userDevice.OsVersion = device.OsVersion;
                        userDevice.DevicePushToken = device.DevicePushToken;
                        _deviceRepository.Save(userDevice);
                    }
                    // From here on the stored record, with its Id, stands for the device in the
                    // token and in the log.
                    device = userDevice;
                }
            }
            // Runs for both new and known devices, after the current one has been saved or
            // matched.
            _deviceRepository.MarkOtherDevicesAsInactive(device);
        }

        Models.AccessToken token = CreateToken(application, user, device);
        // IsNewDevice is true only when the DeviceUid had no match among this user's devices.
        token.IsNewDevice = isNewDevice;

        description = "Вход в приложение \"" + application.Name + "\" без устройства";
        if (device != null)
        {
            description = $"Вход в приложение \"{application.Name}\" с устройства {device.DeviceModel} ({device.OsVersion}) с идентификатором \"{device.DeviceUid}\"";
        }
        LogUserActions(user, deviceAction, description, new { Application = application, Token = token, Device = device });

        return token;
    }

    private Models.User LoginUser(Models.Application application, string login, string password)
    {
        if (_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug("Попытка входа пользователя {Login}", login);
        }

        // Each failure below writes an AuthError action and then throws its own exception, in this
        // order: unknown login, wrong password, blocked or disabled user, no rights to the
        // application.
        Models.User user = _userRepository.Get(login);
        if (user == null)
        {
            string msg = "Пользователь \"" + login + "\" не найден";
            LogUserActions(null, UserActionType.AuthError, msg, new { Login = login });
            throw new UserNotFoundException(login);
        }
            
        // The hash is computed with the user's contact ExternalId as the second input and must
        // equal the stored hash exactly. An empty computed hash is refused even if the stored hash
        // is also empty.
        string passwordHash = _passwordService.GetHash(password, user.Contact!.ExternalId);
        if (string.IsNullOrEmpty(passwordHash) || user.PasswordHash != passwordHash)
        {
            string msg = "Неверный пароль";
            LogUserActions(user, UserActionType.AuthError, msg, new { User = user });
            throw new InvalidLoginOrPasswordException(user);
        }
            
        // Status is checked only after the password, so a wrong password on a blocked account
        // reports the password error.
        if (user.Status is Models.UserStatus.Blocked or Models.UserStatus.Disabled)
        {
            string msg = "Пользователь отключён";
            LogUserActions(user, UserActionType.AuthError, msg, new { User = user });
            throw new UserDisabledException(user);
        }
            
        if (!_accessRightsService.HasRights(application.Id, user, EntityTypes.Application, AccessType.None))
        {
            string msg = "Нет доступа к приложению \"" + application.Name + "\"";
            LogUserActions(user, UserActionType.AuthError, msg, new { Application = application, User = user });
            throw new AccessDeniedException(user, msg);
        }
            
        return user;
    }

    private void LogUserActions(Models.User user, UserActionType action, string description, object data)
    {
        _userActionService.Save(new List<UserActionData>
        {
            new()
            {
                // Actions with no user, such as an unknown login, are saved with user id -1. Each
                // call writes one record stamped with the current UTC time.
                UserId = user?.Id ?? -1,
                Type = action,
                Date = DateTime.UtcNow,
                Description = description,
                Obj = data
            }
        });
    }

    /// <summary>
    /// Validates an existing token string. Not found, an unacceptable status, a passed expiry and
    /// an inactive bound session each throw. A Refreshed token inside its grace window passes the
    /// status check but must still be before ExpiredAt.
    /// </summary>
    public Models.AccessToken Login(string token)
    {
        Models.AccessToken accessToken = _accessTokenRepository.Get(token);
        if (accessToken == null)
        {
            // A null token is reported as an empty string.
            throw new TokenNotFoundException(token ?? "");
        }

        DateTime now = DateTime.UtcNow;
        if (!AccessTokenValidity.IsStatusAcceptable(accessToken, now))
        {
            throw new InvalidTokenException(accessToken.Status, token);
        }

        // IsSessionActive also copies the session's absolute deadline onto the token that is
        // returned.
        if (accessToken.ExpiredAt <= now || !IsSessionActive(accessToken, now))
        {
            throw new TokenExpiredException();
        }

        return accessToken;
    }

    /// <summary>
    /// An empty or whitespace ip makes the session take its creation IP from the user's ApiContext.
    /// </summary>
    public Models.AccessToken CreateToken(Models.Application application, Models.User user, Models.Device device, string ip = "", string serviceName = "")
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(application);

        // Customer id 0 yields null settings. Null settings, or settings without a Sessions
        // section, take the standalone path below.
        CustomerSettingDataModel? settings = GetSessionSettingsForAuthentication(user.CustomerId);
        DateTime startedAt = DateTime.UtcNow;
        if (settings?.Sessions == null)
        {
            // The standalone token lasts SessionDuration minutes when settings exist and one day
            // otherwise, with no absolute cap and no session row.
            Models.AccessToken legacyToken = BuildAccessToken(
                user,
                application.Id,
                device?.Id,
                Models.AccessTokenStatus.Active,
                startedAt,
                null,
                settings,
                ip,
                serviceName);
            long? legacyTokenIdResult = _accessTokenRepository.Add(legacyToken);
            _userRepository.UpdateLoginDate(user.Id, DateTime.UtcNow);
            legacyToken.Id = legacyTokenIdResult!.Value;
            return legacyToken;
        }

        // The session deadline is the start time plus AbsoluteTimeout minutes, so 480 gives start
        // + 8 hours. No token built for this session is allowed to outlive it.
        Models.UserSession session = new()
        {
            UserId = user.Id,
            CustomerId = user.CustomerId,
            ApplicationId = application.Id,
            DeviceId = device?.Id,
            StartedAt = startedAt,
            AbsoluteExpiresAt = startedAt.AddMinutes(settings.Sessions.AbsoluteTimeout),
            Status = Models.UserSessionStatus.Active,
            CreatedIp = string.IsNullOrWhiteSpace(ip) ? user.ApiContext?.Ip : ip,
            SystemName = serviceName
        };

        // BuildAccessToken caps the token's expiry at the session deadline, so SessionDuration 60
        // with AbsoluteTimeout 45 gives a 45-minute token.
        Models.AccessToken token = BuildAccessToken(
            user,
            application.Id,
            device?.Id,
            Models.AccessTokenStatus.Active,
            startedAt,
            session.AbsoluteExpiresAt,
            settings,
            ip,
            serviceName);
        token.SessionAbsoluteExpiresAt = session.AbsoluteExpiresAt;

        long tokenIdResult;
        try
        {
            // The repository stores the session and the token together and enforces MaxConcurrent.
            // It signals the limit with MaximumSessionCountReachedException, which is mapped here
            // to a Conflict ApiException.
            tokenIdResult = _sessionRepository.AddSessionToken(session, token, settings.Sessions.MaxConcurrent);
        }
        catch (MaximumSessionCountReachedException)
        {
            _logger.LogWarning("Достигнут лимит одновременных сессий пользователя {UserId} организации {CustomerId}", user.Id, user.CustomerId);
            throw new ApiException(ApiStatusCode.Conflict, 52009, "Maximum concurrent sessions reached");
        }

        // The login date is updated only after the token has been stored, so a rejected session
        // leaves it unchanged.
        _userRepository.UpdateLoginDate(user.Id, DateTime.UtcNow);
        token.Id = tokenIdResult!;
        return token;
    }

    private CustomerSettingDataModel? GetSessionSettingsForAuthentication(int customerId)
    {
        // For customer id 0 no settings are read, and callers fall back to their defaults.
        if (customerId == 0)
        {
            return null;
        }

        CustomerSettingDataModel settings = _customerSettingsService.Get(customerId);
        try
        {
            // Stored session settings are validated every time a token is issued. An invalid set
            // is logged and surfaced as an internal server error in place of the validator's own
            // ApiException.
            UserSessionSettingsValidator.Validate(settings.Sessions, settings.SessionDuration);
        }
        catch (ApiException exception)
        {
            _logger.LogError(exception, "Повреждены настройки сессий организации {CustomerId}", customerId);
            throw new ApiException(ApiStatusCode.InternalServerError, 51013, "Некорректная серверная конфигурация сессий");
        }

        return settings;
    }

    /// <summary>
    /// Only an Active token can be refreshed. A Refreshed token in its grace window is rejected
    /// here, even though Login accepts it.
    /// </summary>
    public Models.AccessToken RefreshToken(string token, string refreshToken)
    {
        Models.AccessToken accessToken = _accessTokenRepository.Get(token);
        if (accessToken == null)
        {
            throw new TokenNotFoundException();
        }

        if (accessToken.Status != Models.AccessTokenStatus.Active)
        {
            throw new InvalidTokenException(accessToken.Status, token);
        }

        DateTime now = DateTime.UtcNow;
        Models.UserSession? session = _sessionRepository.GetSessionByTokenId(accessToken.Id);
        // A token issued with a session deadline whose session row is gone is treated as expired,
        // not as a standalone token.
        if (accessToken.SessionAbsoluteExpiresAt.HasValue && session == null)
        {
            throw new TokenExpiredException();
        }

        // The session must be active, before its deadline, and bound to the same user, application
        // and device as the token.
        if (session != null &&
            (session.Status != Models.UserSessionStatus.Active ||
             session.AbsoluteExpiresAt <= now ||
             session.UserId != accessToken.UserId ||
             session.ApplicationId != accessToken.ApplicationId ||
             session.DeviceId != accessToken.DeviceId))
        {
            throw new TokenExpiredException();
        }

        // User checks run before the refresh token is compared, so a deleted, blocked or disabled
        // user is reported even when the refresh token is wrong.
        Models.User user = _userRepository.Get(accessToken.UserId, null);
        if (user is null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"User not found {accessToken.UserId}");
        }

        if (user.Status == Models.UserStatus.Deleted)
        {
            throw new UserNotFoundException(user.Login);
        }

        if (user.Status is Models.UserStatus.Blocked or Models.UserStatus.Disabled)
        {
            throw new UserDisabledException(user);
        }
            
        // The refresh token must be non-blank and match exactly. Otherwise the call ends with the
        // InvalidTokenException below.
        if (!string.IsNullOrWhiteSpace(refreshToken) && accessToken.RefreshToken == refreshToken)
        {
            // Settings are reread so the new token uses the current SessionDuration, still capped
            // at the unchanged session deadline. With 10 minutes left and SessionDuration 60, the
            // new token lasts 10 minutes.
            CustomerSettingDataModel? settings = GetSessionSettingsForAuthentication(user.CustomerId);
            Models.AccessToken newToken = BuildAccessToken(
                user,
                accessToken.ApplicationId,
                accessToken.DeviceId,
                Models.AccessTokenStatus.Active,
                now,
                session?.AbsoluteExpiresAt,
                settings,
                accessToken.Ip,
                accessToken.SystemName);
            newToken.SessionAbsoluteExpiresAt = session?.AbsoluteExpiresAt;
            // Source, ConnectionId and Timestamp are copied from the old token, and the copied
            // Source replaces the one the builder derived.
            newToken.Source = accessToken.Source;
            newToken.ConnectionId = accessToken.ConnectionId;
            newToken.Timestamp = accessToken.Timestamp;
            // There are three rotation paths. Session-bound tokens rotate within their session,
            // tokens with CanManageAsSession rotate through the connection repository, and the
            // rest are updated directly. Each path is given an old-token expiry of now plus 30
            // seconds.
            long? result;
            if (session != null)
            {
                result = _sessionRepository.RotateToken(
                    accessToken,
                    newToken,
                    now,
                    session.Id,
                    AccessTokenValidity.GetRefreshedExpiration(now));
            }
            else if (accessToken.CanManageAsSession)
            {
                result = _connectionRepository.RotateConnectionToken(
                    accessToken,
                    newToken,
                    AccessTokenValidity.GetRefreshedExpiration(now));
            }
            else
            {
                // The old token becomes Refreshed with a 30-second expiry, which
                // IsStatusAcceptable accepts until that moment.
                accessToken.Status = Models.AccessTokenStatus.Refreshed;
                accessToken.ExpiredAt = AccessTokenValidity.GetRefreshedExpiration(now);
                _accessTokenRepository.Update(accessToken);
                result = _accessTokenRepository.Add(newToken);
            }

            // A null result from any path is reported as TokenExpiredException, and the login date
            // is updated only on success.
            if (result.HasValue)
            {
                _userRepository.UpdateLoginDate(user.Id, DateTime.UtcNow);
                newToken.Id = result.Value;
                return newToken;
            }

            throw new TokenExpiredException();
        }

        throw new InvalidTokenException("Invalid RefreshToken \"" + refreshToken + "\"");
    }

    /// <summary>
    /// Connection-managed tokens revoke their connection and session-bound tokens revoke the whole
    /// session. Only standalone tokens are written back with Disabled status.
    /// </summary>
    public void Logout(string token)
    {
        Models.AccessToken accessToken = _accessTokenRepository.Get(token);
        if (accessToken == null)
        {
            // Unlike Login and RefreshToken, an unknown token here gives a BadRequest ApiException
            // rather than TokenNotFoundException.
            throw new ApiException(ApiStatusCode.BadRequest, "Token not found");
        }

        if (accessToken.CanManageAsSession)
        {
            _connectionRepository.RevokeConnections(accessToken.UserId, new[] { accessToken.Id }, null, false, true);
            return;
        }

        accessToken.Status = Models.AccessTokenStatus.Disabled;
        Models.UserSession session = _sessionRepository.GetSessionByTokenId(accessToken.Id);
        if (session != null)
        {
            _sessionRepository.RevokeSession(session.Id, DateTime.UtcNow);
            return;
        }

        // A token that carries a session deadline but has no session row is reported as expired
        // and left unchanged.
        if (accessToken.SessionAbsoluteExpiresAt.HasValue)
        {
            throw new TokenExpiredException();
        }

        _accessTokenRepository.Update(accessToken);
    }

    public void MarkActiveTokensAsExpired(long userId)
    {
        _accessTokenRepository.MarkActiveTokensAsExpired(userId);
    }

        /// <summary>
        /// Returns true for a standalone token with no session deadline. For a session-bound token,
        /// the session must be active and unexpired and must match the token's user, application
        /// and device.
        /// </summary>
        private bool IsSessionActive(Models.AccessToken token, DateTime now)
        {
            Models.UserSession session = _sessionRepository.GetSessionByTokenId(token.Id);
            if (session == null)
            {
                return !token.SessionAbsoluteExpiresAt.HasValue;
            }

            if (session.Status != Models.UserSessionStatus.Active ||
                session.UserId != token.UserId ||
                session.ApplicationId != token.ApplicationId ||
                session.DeviceId != token.DeviceId ||
                session.AbsoluteExpiresAt <= now)
            {
                return false;
            }

            // As a side effect, the token handed back to the caller carries the session's current
            // absolute deadline.
            token.SessionAbsoluteExpiresAt = session.AbsoluteExpiresAt;
            return true;
        }

        /// <summary>
        /// Builds an unsaved token with fresh GUID access and refresh strings. The caller stores it
        /// and sets its Id.
        /// </summary>
        private Models.AccessToken BuildAccessToken(
            Models.User user,
            int applicationId,
            long? deviceId,
            Models.AccessTokenStatus status,
            DateTime now,
            DateTime? absoluteExpiresAt,
            CustomerSettingDataModel? settings,
            string ip = null,
            string systemName = "")
        {
            // Lifetime is SessionDuration minutes when settings exist and one day otherwise, then
            // clipped to absoluteExpiresAt. For example, now 10:00, duration 120 and deadline
            // 11:00 give 11:00.
            DateTime expiredAt = settings != null
                ? now.AddMinutes(settings.SessionDuration)
                : now.AddDays(1);
            if (absoluteExpiresAt.HasValue && expiredAt > absoluteExpiresAt.Value)
            {
                expiredAt = absoluteExpiresAt.Value;
            }

            // The ApiContext token source is read once and then reset to Unknown on the shared
            // user object. A second token built for the same user therefore gets Legacy unless the
            // source is set again.
            Models.AccessTokenSource tokenSource = user.ApiContext?.TokenSource ?? Models.AccessTokenSource.Unknown;
            if (user.ApiContext != null)
            {
                user.ApiContext.TokenSource = Models.AccessTokenSource.Unknown;
            }

            // Ip holds the whole serialized ApiContext when one exists, and the plain ip argument
            // only otherwise.
            return new Models.AccessToken
            {
                UserId = user.Id,
                Source = tokenSource == Models.AccessTokenSource.Unknown ? Models.AccessTokenSource.Legacy : tokenSource,
                ApplicationId = applicationId,
                DeviceId = deviceId,
                Status = status,
                Token = Guid.NewGuid().ToString(),
                RefreshToken = Guid.NewGuid().ToString(),
                ExpiredAt = expiredAt,
                Ip = user.ApiContext != null ? JsonConvert.SerializeObject(user.ApiContext) : ip,
                SystemName = systemName
            };
        }

    public void DisableToken(long tokenId, Models.User user)
    {
            DisableTokenInternal(tokenId, user, false);
        }

    /// <summary>
    /// Skips the ownership and admin check, so any token id can be disabled on behalf of the given
    /// user.
    /// </summary>
    public void DisableTokenWithoutCheckRights(long tokenId, Models.User user)
    {
            DisableTokenInternal(tokenId, user, true);
        }

    private void DisableTokenInternal(long tokenId, Models.User user, bool allowOtherUserToken)
    {
        ArgumentNullException.ThrowIfNull(user);

        // An unknown token id is ignored without error.
        Models.AccessToken token = _accessTokenRepository.Get(tokenId);
        if (token == null)
        {
            return;
        }

        // Without the bypass, only an admin of the token owner's customer or the token's owner may
        // disable it.
        if (!allowOtherUserToken && token.UserId != user.Id)
        {
            // Admin rights are checked against the owner's customer, so an admin of another
            // customer is refused with NotAcceptable.
            Models.User tokenOwner = _userRepository.Get(token.UserId, null);
            if (tokenOwner == null || !_adminService.IsAdmin(user, tokenOwner.CustomerId))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable);
            }
        }

        // Connection-managed tokens are revoked through their connection and skip the status and
        // expiry changes below.
        if (token.CanManageAsSession)
        {
            _connectionRepository.RevokeConnections(token.UserId, new[] { token.Id }, null, false, true);
            return;
        }

        // Status and expiry are set first, so the session revocation time equals the token's new
        // ExpiredAt.
        token.Status = Models.AccessTokenStatus.Disabled;
        token.ExpiredAt = DateTime.UtcNow;
        Models.UserSession session = _sessionRepository.GetSessionByTokenId(token.Id);
        if (session != null)
        {
            _sessionRepository.RevokeSession(session.Id, token.ExpiredAt);
            return;
        }

        // As in Logout, a token with a session deadline but no session row is reported as expired.
        if (token.SessionAbsoluteExpiresAt.HasValue)
        {
            throw new TokenExpiredException();
        }

        _accessTokenRepository.Update(token);
    }

    public IEnumerable<Models.AccessToken> GetActiveTokens(long userId)
    {
        return _accessTokenRepository.GetActiveTokens(userId);
    }
}
