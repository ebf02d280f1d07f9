using Storage.Server.Services.Settings.Entities;

namespace Storage.Server.Services.Settings
{
    /// <summary>
    /// Settings are built per culture and default to "ru"; GetCacheSettings takes no culture.
    /// </summary>
    public interface ICommonSettingsService
    {
        CommonSettingsData GetSettings(string culture = "ru");
        CommonSettingsData GetCacheSettings();
        void Save(CommonSettingsDataContainer container);
        /// <summary>Перегенерирует client secret интеграции Teams и сохраняет в БД. Возвращает новый секрет и дату обновления.</summary>
        TeamClientSecretResult RegenerateTeamClientSecret();
    }
}
