using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Models.Settings;

namespace Storage.Server.Controllers.Services
{
    /// <summary>
    /// Contract for device settings that are read and saved for the current identity.
    /// </summary>
    public interface ILocalSettingsService
    {
        /// <summary>получить общие настройки</summary>
        /// <param name="currentIdentity">Параметр строки</param>
        /// <param name="host">Хост</param>
        DeviceSettingsResponse GetCommonSettings(UserIdentity currentIdentity, string host);

        /// <summary>Сохранить</summary>
        /// <param name="request">Запрос</param>
        /// <param name="currentIdentity">Параметр строки</param>
        /// <returns>Результат сохранения</returns>
        bool Save(DeviceSettingsResponse request, UserIdentity currentIdentity);

        /// <summary>сохранить пользовательские настройки</summary>
        /// <param name="user">пользователь</param>
        /// <param name="value">признак отображения общих настроек</param>
        void SaveCommonSettings(User user, bool value);
    }
}
