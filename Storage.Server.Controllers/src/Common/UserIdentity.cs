/*
 * Represents the authenticated caller from an access token and the user already loaded for it. The
 * constructor rejects a missing user with an Unauthorized ApiException, stores the ApiContext on
 * the user and the token text on the ApiContext, and fixes the authentication type to "Jwt".
 * Authentication state and UserId come from the token. The device is loaded lazily from the device
 * repository on first access and then cached.
 */
namespace Storage.Server.Controllers.Common
{
    using System;
    using System.Security.Principal;

    using Storage.Server.Common.Consts;
    using Storage.Server.Common.Exceptions;
    using Storage.Server.Contracts.Models;
    using Storage.Server.Dal.Auth;

    /// <summary>
    /// Identity текущего пользователя на базе access token и данных пользователя.
    /// </summary>
    public sealed class UserIdentity : IIdentity
    {
        private readonly IDeviceRepository _deviceRepository;
        private readonly string _authenticationType;
        private readonly AccessToken _accessToken;

        private User _user;
        private Device _device;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="UserIdentity"/>.
        /// </summary>
        /// <param name="accessToken">Access token пользователя.</param>
        /// <param name="user">Данные пользователя.</param>
        /// <param name="deviceRepository">Репозиторий устройств.</param>
        /// <param name="apiContext">Контекст API-запроса.</param>
        public UserIdentity(AccessToken accessToken, User user, IDeviceRepository deviceRepository, ApiContext apiContext = null)
        {
            _ = accessToken ?? throw new ArgumentNullException(nameof(accessToken));

            if (user == null)
            {
                var error = ApiStatusCode.Unauthorized;
                // The token is formatted into the message, along with the caller's IP when an
                // ApiContext was given.
                throw new ApiException(error, $"Not found user for access token: {accessToken};ipAddress:{apiContext?.Ip}");
            }

            _authenticationType = "Jwt";
            _accessToken = accessToken;

            _user = user;
            // Mutates the passed User: its ApiContext is overwritten, with null when none was
            // given.
            _user.ApiContext = apiContext;
            if (apiContext != null)
            {
                apiContext.Token = accessToken.Token;
            }

            _deviceRepository = deviceRepository;
        }

        public string AuthenticationType
        {
            get
            {
                return _authenticationType;
            }
        }

        /// <summary>
        /// Признак того, что identity аутентифицирован.
        /// </summary>
        public bool IsAuthenticated
        {
            get
            {
                // Only an Active token counts as authenticated; other statuses return false even
                // though the user was found.
                if (_accessToken == null)
                {
                    return false;
                }

                return _accessToken.Status == AccessTokenStatus.Active;
            }
        }

        /// <summary>
        /// Системный идентификатор пользователя
        /// </summary>
        public long UserId
        {
            get
            {
                // Read from the token rather than from the User object.
                return _accessToken.UserId;
            }
        }

        /// <summary>
        /// Логин пользователя.
        /// </summary>
        public string Name
        {
            get
            {
                return User?.Name;
            }
        }

        /// <summary>
        /// Данные пользователя.
        /// </summary>
        public User User
        {
            get
            {
                return _user;
            }
        }

        /// <summary>
        /// Данные устройства пользователя.
        /// </summary>
        public Device Device
        {
            get
            {
                // Loads once per instance when the token names a device. A null result from the
                // repository is not cached, so later reads query again; without a DeviceId no
                // query runs.
                if (_device == null && _accessToken?.DeviceId != null)
                {
                    _device = _deviceRepository.GetById(_accessToken.DeviceId.Value);
                }

                return _device;
            }
        }

        /// <summary>
        /// Системный идентификатор устройства пользователя
        /// </summary>
        public long? DeviceId
        {
            get
            {
                // Avoids a repository call: before the device is loaded the token's DeviceId is
                // returned directly, and afterwards the loaded device's Id.
                if (_device == null && _accessToken?.DeviceId != null)
                {
                    return _accessToken?.DeviceId;
                }

                return _device?.Id;
            }
        }

        /// <summary>
        /// Access token текущей сессии.
        /// </summary>
        public AccessToken AccessToken
        {
            get
            {
                return _accessToken;
            }
        }
    }
}
