/*
 * Serves string, integer and JSON settings from an in-memory snapshot of every stored setting,
 * rebuilt at most about once a minute. Readers take the current snapshot without locking. An
 * expired snapshot sends one thread to reload under a lock, while others wait and then reuse its
 * result. A failed reload logs an error and keeps the old values for another minute.
 */
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Dal.Settings;
using Storage.Server.Dal.Settings.Entities;
using Storage.Server.Services.Settings;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Storage.Server.Services.Impl.Settings;

public sealed class SettingsService : ISettingsService
{
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(1);
    private readonly object _reloadLock = new();
    private readonly ISettingsRepository _settingsRepository;
    private readonly ISystemClock _clock;
    private readonly ILogger<SettingsService> _logger;
    /// <summary>
    /// Starts empty and already expired, so the first read triggers a load. The field is volatile
    /// so that a newly assigned snapshot is seen by other threads.
    /// </summary>
    private volatile Snapshot _snapshot = new(new Dictionary<string, Setting>(), DateTimeOffset.MinValue);

    public SettingsService(ISettingsRepository settingsRepository, ISystemClock clock, ILogger<SettingsService> logger)
    {
        _settingsRepository = settingsRepository;
        _clock = clock;
        _logger = logger;
    }

    public string GetValue(string key)
    {
        return Get(key)?.Value;
    }

    public int GetInt(string key, int defaultValue)
    {
        // Missing keys, non-numeric text and out-of-range values such as "3000000000" all return
        // defaultValue. Invariant culture keeps parsing independent of the server locale.
        return int.TryParse(GetValue(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : defaultValue;
    }

    public T GetJson<T>(string key) where T : class
    {
        // Returns null for a missing key, for blank JSON, or for JSON that fails to deserialize.
        // Only the last case is logged.
        var json = Get(key)?.JsonValue;

        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
        catch (JsonException exception)
        {
            _logger.LogWarning(exception, "Setting {Key} contains invalid JSON", key);
            return null;
        }
    }

    private Setting Get(string key)
    {
        ArgumentNullException.ThrowIfNull(key);

        return GetSnapshot().Settings.TryGetValue(key, out var setting)
            ? setting
            : null;
    }

    private Snapshot GetSnapshot()
    {
        var snapshot = _snapshot;

        if (snapshot.ExpiresAt > _clock.UtcNow)
        {
            return snapshot;
        }

        lock (_reloadLock)
        {
            snapshot = _snapshot;

            // Checked again inside the lock because another thread may have reloaded while this
            // one waited.
            if (snapshot.ExpiresAt > _clock.UtcNow)
            {
                return snapshot;
            }

            var expiresAt = _clock.UtcNow.Add(CacheDuration);

            try
            {
                // Null or empty keys are dropped, and lookups are case-sensitive. Duplicate keys
                // make ToDictionary throw, which takes the catch path below.
                var settings = _settingsRepository.GetAll()
                    .Where(x => !string.IsNullOrEmpty(x.Key))
                    .ToDictionary(x => x.Key, StringComparer.Ordinal);
                snapshot = new Snapshot(settings, expiresAt);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Cannot load settings, previous values are used");
                // Keeps the previous settings but moves the expiry forward, so while loading keeps
                // failing the repository is retried at most once per minute.
                snapshot = snapshot with
                {
                    ExpiresAt = expiresAt
                };
            }

            _snapshot = snapshot;
            return snapshot;
        }
    }

    private sealed record Snapshot(IReadOnlyDictionary<string, Setting> Settings, DateTimeOffset ExpiresAt);
}
