/*
 * Declares reading a setting by key as a raw string, as an int with a fallback, or as a JSON-read
 * class object.
 */
namespace Storage.Server.Services.Settings
{
    public interface ISettingsService
    {
        string GetValue(string key);
        int GetInt(string key, int defaultValue);
        T GetJson<T>(string key) where T : class;
    }
}
