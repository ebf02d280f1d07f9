using System.Collections.Concurrent;
using Storage.Server.Common;

namespace Storage.Server.Services.Impl.Messages;

/// <summary>
/// Messages container.
/// </summary>
internal class MessageSettingsContainer
{
    /// <summary>
    /// Cache object container.
    /// </summary>
    private readonly ConcurrentDictionary<string, MessageSettingsData> _dictionary;

    /// <summary>
    /// Default constructor.
    /// </summary>
    internal MessageSettingsContainer()
    {
        _dictionary = new ConcurrentDictionary<string, MessageSettingsData>();
    }

    /// <summary>
    /// Clear.
    /// </summary>
    internal void Clear()
    {
        _dictionary.Clear();
    }

    /// <summary>
    /// Delete data.
    /// </summary>
    /// <param name="key">Key.</param>
    internal void Delete(string key)
    {
        // Removing a key that is not present does nothing.
        _dictionary.TryRemove(key, out _);
    }

    /// <summary>
    /// Get data.
    /// </summary>
    /// <param name="key">Key.</param>
    /// <returns>Result.</returns>
    internal MessageSettingsData? this[string key]
    {
        get
        {
            // An empty or null key always reads as missing, so lookups never throw on it.
            if (string.IsNullOrEmpty(key))
                return null;

            return _dictionary.TryGetValue(key, out MessageSettingsData? messageSettingsData) ? messageSettingsData : null;
        }
        // Storing null is allowed and later reads as missing, the same as an absent key.
        set => _dictionary[key] = value!;
    }
}
