/*
 * Keeps the last reported status for each SMTP server key in an in-memory cache for two minutes.
 * Each entry has size 1, so the cache holds at most 100 keys. IsUnavailable returns true only
 * while an unexpired Unavailable entry exists. Dispose releases the cache.
 */
using System;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace Storage.Server.Services.Impl.Emails.Tasks;

#nullable enable

public sealed class SmtpServerStatusCache: IDisposable
{
    private static readonly TimeSpan StatusLifetime = TimeSpan.FromMinutes(2);

    private readonly MemoryCache _cache;
    private readonly ILogger<SmtpServerStatusCache> _logger;
    private const int SizeLimit = 100;

    public SmtpServerStatusCache(ILogger<SmtpServerStatusCache> logger)
    {
        _logger = logger;
        _cache = new MemoryCache(new MemoryCacheOptions
        {
            ExpirationScanFrequency = TimeSpan.FromSeconds(5),
            SizeLimit = SizeLimit
        });
    }

    public bool IsUnavailable(string serverKey)
    {
        if (string.IsNullOrEmpty(serverKey))
        {
            return false;
        }
        // A missing or expired entry counts as available, as does any status other than
        // Unavailable.
        return _cache.TryGetValue(serverKey, out ServerStatus status) && status == ServerStatus.Unavailable;
    }

    public void SetStatus(string serverKey, ServerStatus status)
    {
        if (string.IsNullOrEmpty(serverKey))
        {
            return;
        }
        if (_logger.IsEnabled(LogLevel.Trace))
        {
            _logger.LogTrace("SMTP server {Key} status {Status}", serverKey, status);
        }
        // Absolute expiry means each SetStatus call replaces the entry and starts a new two-minute
        // window.
        var options = new MemoryCacheEntryOptions()
            .SetSize(1)
            .SetPriority(CacheItemPriority.Normal)
            .SetAbsoluteExpiration(StatusLifetime);
        _cache.Set(serverKey, status, options);
    }

    public void Dispose()
    {
        _cache.Dispose();
    }
}
