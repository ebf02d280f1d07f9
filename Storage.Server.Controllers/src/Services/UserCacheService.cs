/*
 * Drops cached data for a user: the whole device-settings cache is emptied, and the user cache
 * entry for the given id is set to null.
 */
using Storage.Server.Controllers.Models.Settings;
using Storage.Server.Services;
using Storage.Server.Services.Users;

namespace Storage.Server.Controllers.Services
{
    public sealed class UserCacheService : IUserCacheService
    {
        #region Dependency injection

        private readonly ICache<string, DeviceSettingsResponse> _cacheDevices;
        private readonly ICache<long, Contracts.Models.User> _cacheUser;

        public UserCacheService(ICache<string, DeviceSettingsResponse> cacheDevices,
            ICache<long, Contracts.Models.User> cacheUser)
        {
            _cacheDevices = cacheDevices;
            _cacheUser = cacheUser;
        }

        #endregion

        #region Public methods

        public void Clear(long userId)
        {
            // The device cache is keyed by the user id and the host, so it is cleared whole.
            _cacheDevices.Clear();
            // Only this user's entry is overwritten; other cached users are left as they are.
            _cacheUser.SetValue(userId, null);
        }

        #endregion
    }
}
