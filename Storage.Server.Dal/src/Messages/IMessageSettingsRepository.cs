using System.Collections.Generic;
using Storage.Server.Common;

namespace Storage.Server.Dal.Messages;

/// <summary>
/// Localized message texts stored by key and language.
/// </summary>
public interface IMessageSettingsRepository
{
    IEnumerable<MessageSettingsData> Get(string key);

    /// <summary>
    /// The stored text for the key, or def when there is none.
    /// </summary>
    string GetDefault(string key, string def);

    List<MessageSettingsData> Get(IEnumerable<string> keys);

    IEnumerable<MessageSettingsData> GetAll();

    void Save(MessageSettingsData data);

    void Delete(string key, string lang);
}
