/*
 * Authenticates application users and manages their access tokens. A password login first runs
 * LoginUser's checks, then registers or updates the calling device if one is given, issues a token
 * through CreateToken and BuildAccessToken, and records a user action. Each failed login check
 * records an error action before it throws. The token methods (login by token, refresh, logout,
 * disable) load a token from the repository, validate it, and write status changes back. A token
 * lasts for the customer's session duration when the user has a nonzero CustomerId, otherwise one
 * day.
 */
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Auth.Exceptions;
using Storage.Server.Services.Settings;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.Users;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Storage.Server.Services.Impl.Auth;

public sealed class AuthService : IAuthService
{
    private readonly IAccessTokenRepository _accessTokenRepository;
    private readonly IUserRepository _userRepository;
    private readonly IAdminService _adminService;
    private readonly ILogger _logger;
    private readonly IPasswordService _passwordService;
    private readonly IDeviceRepository _deviceRepository;
    private readonly IUserActionService _userActionService;
    private readonly IAccessRightsService _accessRightsService;
    private readonly ICustomerSettingsService _customerSettingsService;

    public AuthService(IAccessTokenRepository accessTokenRepository, IUserRepository userRepository, IAdminService adminService, ILogger<AuthService> logger, IPasswordService passwordService, IDeviceRepository deviceRepository, IUserActionService userActionService, IAccessRightsService accessRightsService, ICustomerSettingsService customerSettingsService)
    {
        _accessTokenRepository = accessTokenRepository;
        _userRepository = userRepository;
        _adminService = adminService;
        _logger = logger;
        _passwordService = passwordService;
        _deviceRepository = deviceRepository;
        _userActionService = userActionService;
        _accessRightsService = accessRightsService;
        _customerSettingsService = customerSettingsService;
    }

    public AccessToken Login(Application application, string login, string password)
    {
        return Login(application, login, password, null);
    }

    /// <summary>
    /// Password login, with or without a device. The action type is UserFirstLogin only when a
    /// device is given and the user has no stored devices yet. With a null device it stays
    /// UserLogin and no device records are touched.
    /// </summary>
    public AccessToken Login(Application application, string login, string password, Device device)
    {
        ArgumentNullException.ThrowIfNull(application, nameof(application));

        var user = LoginUser(application, login, password);

        string logMessage;
        var isNewDevice = false;
        var action = UserActionType.UserLogin;
        if (device is not null)
        {
            // The device is tagged with the user before it is saved or compared, so a new device
            // is stored under this user.
            device.UserId = user.Id;
            var devices = _deviceRepository.GetDevices(user.Id);
            action = devices.FastAny() ? UserActionType.UserLogin : UserActionType.UserFirstLogin;
            // Matching is by DeviceUid only, among this user's devices. The same hardware under
            // another user is treated as a new device here.
            var exDevice = devices.Find(d => d.DeviceUid == device.DeviceUid);
            if (exDevice is null)
            {
                isNewDevice = true;
                device = _deviceRepository.Save(device);
            }
            else
            {
                // A disabled device blocks the whole login, even though the password and rights
                // checks have already passed.
                if (exDevice.Status == DeviceStatus.Disabled)
                {
                    logMessage = $"Устройство {exDevice.DeviceModel} ({exDevice.OsVersion}) с идентификатором \"{exDevice.DeviceUid}\" отключено";
                    LogUserActions(user, UserActionType.UserLoginError, logMessage, new { Device = exDevice });
                    throw new DeviceDisabledException(exDevice);
                }

                device.Id = exDevice.Id;
                // Status is set to Active before the comparison. A stored device that was inactive
                // therefore always differs and is written back as Active.
                device.Status = DeviceStatus.Active;
                // The stored row is saved only when at least one tracked field changed, which
                // avoids a write on every repeat login.
                if (exDevice.Status != device.Status ||
                    exDevice.Type != device.Type ||
                    exDevice.ClientVersion != device.ClientVersion ||
                    exDevice.DeviceModel != device.DeviceModel ||
                    exDevice.OsVersion != device.OsVersion ||
                    exDevice.DevicePushToken != device.DevicePushToken)
                {
                    exDevice.Status = DeviceStatus.Active;
                    exDevice.Type = device.Type;
                    exDevice.ClientVersion = device.ClientVersion;
                    exDevice.DeviceModel = device.DeviceModel;
                    exDevice.OsVersion = device.OsVersion;
                    exDevice.DevicePushToken = device.DevicePushToken;
                    _deviceRepository.Save(exDevice);
                }

                // From here on the stored entity, with its Id and updated fields, stands in for
                // the incoming device. The token and the log message then refer to it.
                device = exDevice;
            }
            // This runs for new and existing devices alike, after the current device has been
            // saved.
            _deviceRepository.MarkOtherDevicesAsInactive(device);
        }

        // If the repository returns no id, CreateToken returns null and the next line would fail
        // on it. The login action is logged only after a token exists.
        var accessToken = CreateToken(application, user, device);
        accessToken.IsNewDevice = isNewDevice;
        logMessage = $"Вход в приложение \"{application.Name}\" без устройства";
        if (device is not null)
        {
            logMessage = $"Вход в приложение \"{application.Name}\" с устройства {device.DeviceModel} ({device.OsVersion}) с идентификатором \"{device.DeviceUid}\"";
        }
        LogUserActions(user, action, logMessage, new { Application = application, AccessToken = accessToken, Device = device });
        return accessToken;
    }

    /// <summary>
    /// Checks run in a fixed order: user exists, password matches, user not disabled, access to the
    /// application. A disabled user who gives a wrong password therefore gets
    /// InvalidLoginOrPasswordException, not UserDisabledException. Every failure is logged as
    /// UserLoginError before it throws.
    /// </summary>
    private User LoginUser(Application application, string login, string password)
    {
        if (_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug("Попытка входа пользователя {Login}", login);
        }

        var user = _userRepository.Get(login);
        string errorMessage;
        if (user is null)
        {
            errorMessage = "Пользователь \"" + login + "\" не найден";
            LogUserActions(null, UserActionType.UserLoginError, errorMessage, new { Login = login });
            throw new UserNotFoundException(login);
        }

        // The hash is computed from the password together with the contact's ExternalId. The
        // stored PasswordHash must have been made the same way for the comparison below to match.
        var hashedPassword = _passwordService.GetHash(password, user.Contact.ExternalId);

        if (user.PasswordHash != hashedPassword)
        {
            errorMessage = "Неверный пароль";
            LogUserActions(user, UserActionType.UserLoginError, errorMessage, new { User = user });
            throw new InvalidLoginOrPasswordException(user);
        }

        if (user.Status is UserStatus.Disabled)
        {
            errorMessage = "Пользователь отключён";
            LogUserActions(user, UserActionType.UserLoginError, errorMessage, new { User = user });
            throw new UserDisabledException(user);
        }

        if (!_accessRightsService.HasRights(application.Id, user, EntityTypes.Application))
        {
            errorMessage = "Нет доступа к приложению \"" + application.Name + "\"";
            LogUserActions(user, UserActionType.UserLoginError, errorMessage, new { Application = application, User = user });
            throw new AccessDeniedException(user, errorMessage);
        }

        return user;
    }

    /// <summary>
    /// Saves a single user-action record stamped with the current UTC time. When no user is known,
    /// as with an unknown login, UserId is set to -1.
    /// </summary>
    private void LogUserActions(User user, UserActionType action, string description, object? data)
    {
        _userActionService.Save([new UserActionData
        {
            UserId = user?.Id ?? -1,
            Type = action,
            Date = DateTime.UtcNow,
            Description = description,
            Obj = data
        }]);
    }

    /// <summary>
    /// Validates an existing token in this order: it exists, it has not expired, it is Active. An
    /// expired token throws TokenExpiredException whatever its status. A token disabled through
    /// DisableTokenInternal has its ExpiredAt set to that moment, so it fails the expiry check.
    /// </summary>
    public AccessToken Login(string token)
    {
        var accessToken = _accessTokenRepository.Get(token);
        if (accessToken is null)
        {
            throw new TokenNotFoundException(token ?? "");
        }

        if (accessToken.ExpiredAt < DateTime.UtcNow)
        {
            throw new TokenExpiredException();
        }

        if (accessToken.Status != AccessTokenStatus.Active)
        {
            throw new InvalidTokenException(accessToken.Status, token);
        }

        return accessToken;
    }

    /// <summary>
    /// Builds and stores a new Active token and updates the user's login date only if the store
    /// returns an id. Otherwise it returns null. The optional ip and serviceName are passed through
    /// to BuildAccessToken.
    /// </summary>
    public AccessToken CreateToken(Application application, User user, Device device, string ip = "", string serviceName = "")
    {
        ArgumentNullException.ThrowIfNull(user, nameof(user));
        ArgumentNullException.ThrowIfNull(application, nameof(application));

        var accessToken = BuildAccessToken(user, application.Id, device?.Id, AccessTokenStatus.Active, ip, serviceName);
        var id = _accessTokenRepository.Add(accessToken);
        if (id.HasValue)
        {
            _userRepository.UpdateLoginDate(user.Id, DateTime.UtcNow);
            accessToken.Id = id.Value;
            return accessToken;
        }

        return null;
    }

    /// <summary>
    /// Exchanges a valid refresh token for a new token pair. ExpiredAt is not checked here, so an
    /// Active token past its expiry can still be refreshed. A user with status NotValid is reported
    /// as not found.
    /// </summary>
    public AccessToken? RefreshToken(string token, string refreshToken)
    {
        var accessToken = _accessTokenRepository.Get(token);
        if (accessToken is null)
        {
            throw new TokenNotFoundException();
        }

        if (accessToken.Status != AccessTokenStatus.Active)
        {
            throw new InvalidTokenException(accessToken.Status, token);
        }

        var user = _userRepository.Get(accessToken.UserId);
        if (user is null)
        {
            throw new ApiException(ApiStatusCode.UserNotFound, $"User not found {accessToken.UserId}");
        }
        if (user.Status is UserStatus.Disabled)
        {
            throw new UserDisabledException(user);
        }
        if (user.Status is UserStatus.NotValid)
        {
            throw new UserNotFoundException(user.Login);
        }

        // A blank refresh token never matches, even if the stored one is blank too.
        if (!string.IsNullOrWhiteSpace(refreshToken) && accessToken.RefreshToken == refreshToken)
        {
            // The old token is made Inactive and saved before the new one is added. This makes
            // each refresh token single-use. If the add yields no id, the method returns null with
            // the old token already inactive.
            accessToken.Status = AccessTokenStatus.Inactive;
            _accessTokenRepository.Update(accessToken);

            // The new token keeps the old token's application and device. Ip and system name take
            // their defaults (null and "") unless the user has an ApiContext.
            var newAccessToken = BuildAccessToken(user, accessToken.ApplicationId, accessToken.DeviceId, AccessTokenStatus.Active);
            var id = _accessTokenRepository.Add(newAccessToken);
            if (id.HasValue)
            {
                _userRepository.UpdateLoginDate(user.Id, DateTime.UtcNow);
                newAccessToken.Id = id.Value;
                return newAccessToken;
            }
        }
        else
        {
            throw new InvalidTokenException("Invalid RefreshToken \"" + refreshToken + "\"");
        }

        return null;
    }

    /// <summary>
    /// Logout only changes the status to Disabled and leaves ExpiredAt untouched, unlike
    /// DisableTokenInternal.
    /// </summary>
    public void Logout(string token)
    {
        var accessToken = _accessTokenRepository.Get(token);
        if (accessToken is null)
        {
            throw new ApiException(ApiStatusCode.InvalidRequest, "Token not found");
        }

        accessToken.Status = AccessTokenStatus.Disabled;
        _accessTokenRepository.Update(accessToken);
    }

    public void MarkActiveTokensAsExpired(long userId)
    {
        _accessTokenRepository.MarkActiveTokensAsExpired(userId);
    }

    /// <summary>
    /// Creates an in-memory token; it does not save it. Token and RefreshToken are independent new
    /// GUIDs. The Ip field holds the user's ApiContext serialized to JSON when present, otherwise
    /// the ip argument.
    /// </summary>
    private AccessToken BuildAccessToken(User user, int applicationId, long? deviceId, AccessTokenStatus status, string? ip = null, string systemName = "")
    {
        var expiredAt = DateTime.UtcNow.AddDays(1);
        // Example: with a nonzero CustomerId and a SessionDuration of 30, the token expires 30
        // minutes from now instead of one day. The setting is read every time a token is built.
        if (user.CustomerId != 0)
        {
            var setting = _customerSettingsService.Get(user.CustomerId);
            expiredAt = DateTime.UtcNow.AddMinutes(setting.SessionDuration);
        }

        return new AccessToken
        {
            UserId = user.Id,
            ApplicationId = applicationId,
            DeviceId = deviceId,
            Status = status,
            Token = Guid.NewGuid().ToString(),
            RefreshToken = Guid.NewGuid().ToString(),
            ExpiredAt = expiredAt,
            Ip = user.ApiContext is not null ? JsonConvert.SerializeObject(user.ApiContext) : ip,
            SystemName = systemName,
        };
    }

    /// <summary>
    /// Disabling another user's token requires admin rights over that owner's customer.
    /// </summary>
    public void DisableToken(long tokenId, User user)
    {
        DisableTokenInternal(tokenId, user, false);
    }

    /// <summary>
    /// Skips the ownership and admin check, so any token id can be disabled.
    /// </summary>
    public void DisableTokenWithoutCheckRights(long tokenId, User user)
    {
        DisableTokenInternal(tokenId, user, true);
    }

    private void DisableTokenInternal(long tokenId, User user, bool allowOtherUserToken)
    {
        ArgumentNullException.ThrowIfNull(user, nameof(user));

        // An unknown token id is silently ignored rather than reported as an error.
        var accessToken = _accessTokenRepository.Get(tokenId);
        if (accessToken is null)
        {
            return;
        }

        // Callers may disable another user's token only when the caller is an admin for the
        // token owner's customer; the "WithoutCheckRights" path skips this check entirely.
        if (!allowOtherUserToken && accessToken.UserId != user.Id)
        {
            var owner = _userRepository.Get(accessToken.UserId);
            if (owner is null || !_adminService.IsAdmin(user, owner.CustomerId))
            {
                throw new ApiException(ApiStatusCode.AccessDeniedToResource);
            }
        }

        accessToken.Status = AccessTokenStatus.Disabled;
        // Setting ExpiredAt to now, as well as the status, makes the token fail the expiry check
        // in Login(string) too.
        accessToken.ExpiredAt = DateTime.UtcNow;
        _accessTokenRepository.Update(accessToken);
    }

    public IEnumerable<AccessToken> GetActiveTokens(long userId)
    {
        return _accessTokenRepository.GetActiveTokens(userId);
    }
}
