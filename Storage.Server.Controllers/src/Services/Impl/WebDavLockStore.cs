/*
 * Keeps WebDAV locks in a process-wide in-memory dictionary keyed by a normalized path, and
 * decides whether another user holds a lock on a path, either directly or through an ancestor
 * locked with infinity depth. Lock and Refresh both run that conflict check before storing an
 * entry, while Unlock and RemoveTree delete entries. Expired entries are skipped by lookups but
 * are only purged when Lock runs and the store has reached the cleanup threshold. ParseTimeout and
 * ExtractToken turn raw header text into the values the other methods take.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Storage.Server.Controllers.Services.Impl;

/// <summary>
/// WebDAV opaque lock tokens for the LOCK / UNLOCK verbs. A lock on a path held by one user
/// blocks other users from locking that path; locks carry a timeout and are removed on
/// explicit UNLOCK. Holder identity is stored, but another user presenting the lock token
/// may also unlock.
/// Single key per path; infinity locks also cover descendants via an ancestor lookup.
/// </summary>
public static class WebDavLockStore
{
    /// <summary>
    /// Used when the Timeout header is missing or no alternative in it parses.
    /// </summary>
    public const int DefaultTimeoutSeconds = 600;
    /// <summary>
    /// One day; "Infinite" maps to this value, and larger second counts are clamped to it.
    /// </summary>
    public const int MaxTimeoutSeconds = 86400;

    /// <summary>
    /// Keys are already lowercased by GetKey, so ordinal comparison still matches paths
    /// case-insensitively; only one lock can exist per key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, WebDavLockInfo> Locks = new(StringComparer.Ordinal);

    /// <summary>
    /// Cleanup returns at once while the store holds fewer entries than this.
    /// </summary>
    private const int CleanupThreshold = 10000;

    /// <summary>
    /// Returns the first active lock held by a different user: the lock on the exact path is
    /// checked first, then ancestors from nearest upward. Locks held by the same user never count
    /// as a conflict.
    /// </summary>
    public static WebDavLockInfo GetLockedByOther(string path, long userId)
    {
        foreach (var lockInfo in GetActiveLocks(path))
        {
            if (lockInfo.UserId != userId)
            {
                return lockInfo;
            }
        }
        return null;
    }

    public static WebDavLockInfo Lock(string path, long userId, int timeoutSeconds, string depth, string owner)
    {
        Cleanup();
        if (GetLockedByOther(path, userId) != null)
        {
            return null;
        }
        var info = new WebDavLockInfo
        {
            Token = $"urn:uuid:{Guid.NewGuid()}",
            Path = path,
            UserId = userId,
            Depth = depth,
            Owner = owner,
            TimeoutSeconds = timeoutSeconds,
            ExpiresAt = DateTime.UtcNow.AddSeconds(timeoutSeconds)
        };
        // Overwrites any entry at this key, such as an expired lock or the caller's own earlier
        // lock, and issues a fresh token.
        Locks[GetKey(path)] = info;
        return info;
    }

    public static WebDavLockInfo Refresh(string path, string token, long userId, int timeoutSeconds)
    {
        var key = GetKey(path);
        // An active lock on the exact path held by the caller is extended in place, and its stored
        // token becomes the one passed in.
        if (Locks.TryGetValue(key, out var existing) && existing.ExpiresAt > DateTime.UtcNow)
        {
            if (existing.UserId != userId)
            {
                return null;
            }
            existing.Token = token;
            existing.TimeoutSeconds = timeoutSeconds;
            existing.ExpiresAt = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            return existing;
        }
        // With no active lock on the exact path, a new depth-0 lock with the given token is
        // created unless another user's lock covers the path.
        if (GetLockedByOther(path, userId) != null)
        {
            return null;
        }
        var info = new WebDavLockInfo
        {
            Token = token,
            Path = path,
            UserId = userId,
            Depth = "0",
            TimeoutSeconds = timeoutSeconds,
            ExpiresAt = DateTime.UtcNow.AddSeconds(timeoutSeconds)
        };
        Locks[key] = info;
        return info;
    }

    /// <returns>true when unlocked or there was no lock; false when forbidden</returns>
    public static bool Unlock(string path, string token, long userId)
    {
        var key = GetKey(path);
        if (!Locks.TryGetValue(key, out var existing))
        {
            return true;
        }
        // Removal is refused only when all three hold: the holder is a different user, the lock
        // has not expired, and the token differs ignoring case. An expired lock or a matching
        // token lets anyone remove it.
        if (existing.UserId != userId && existing.ExpiresAt > DateTime.UtcNow &&
            !string.Equals(existing.Token, token, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        Locks.TryRemove(key, out _);
        return true;
    }

    public static void RemoveTree(string path)
    {
        var key = GetKey(path);
        // The trailing slash keeps "docs/foo" from removing "docs/foobar".
        var prefix = key + "/";
        foreach (var locked in Locks.Keys)
        {
            if (locked == key || locked.StartsWith(prefix, StringComparison.Ordinal))
            {
                Locks.TryRemove(locked, out _);
            }
        }
    }

    /// <summary>
    /// Parse "Second-600" / "Infinite" from the Timeout header (comma separated alternatives,
    /// client may send a list; the first we understand wins).
    /// </summary>
    public static int ParseTimeout(string timeout)
    {
        if (string.IsNullOrWhiteSpace(timeout))
        {
            return DefaultTimeoutSeconds;
        }
        // Alternatives are tried in order, e.g. "Second-30, Infinite" gives 30, "Infinite,
        // Second-30" gives 86400, and "Second-0" is skipped.
        foreach (var part in timeout.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (part.Equals("Infinite", StringComparison.OrdinalIgnoreCase))
            {
                return MaxTimeoutSeconds;
            }
            if (part.StartsWith("Second-", StringComparison.OrdinalIgnoreCase) &&
                long.TryParse(part.AsSpan("Second-".Length), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var seconds) &&
                seconds > 0)
            {
                return (int)Math.Min(seconds, MaxTimeoutSeconds);
            }
        }
        return DefaultTimeoutSeconds;
    }

    /// <summary>
    /// Extract the token from the If header, e.g. "(&lt;urn:uuid:...&gt;)".
    /// </summary>
    public static string ExtractToken(string headerValue)
    {
        if (string.IsNullOrWhiteSpace(headerValue))
        {
            return null;
        }
        // A "<urn:" token is preferred even when an opaquelocktoken appears earlier;
        // "(<urn:uuid:x>)" yields "urn:uuid:x".
        var start = headerValue.IndexOf("<urn:", StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            start = headerValue.IndexOf("<opaquelocktoken:", StringComparison.OrdinalIgnoreCase);
        }
        if (start < 0)
        {
            return null;
        }
        var end = headerValue.IndexOf('>', start);
        // IndexOf returns -1 when no closing bracket follows, which fails this check.
        if (end <= start)
        {
            return null;
        }
        return headerValue.Substring(start + 1, end - start - 1);
    }

    private static IEnumerable<WebDavLockInfo> GetActiveLocks(string path)
    {
        var now = DateTime.UtcNow;
        var key = GetKey(path);
        // The lock on the path itself counts whatever its depth.
        if (Locks.TryGetValue(key, out var direct) && direct.ExpiresAt > now)
        {
            yield return direct;
        }
        // ancestors: docs/foo locked with Depth: infinity protects docs/foo/bar
        var ancestorKey = key;
        var sep = ancestorKey.LastIndexOf('/');
        // For "a/b/c" this checks "a/b" and then "a"; the loop ends once no separator remains
        // after the first character.
        while (sep > 0)
        {
            ancestorKey = ancestorKey.Substring(0, sep);
            if (Locks.TryGetValue(ancestorKey, out var ancestor) &&
                ancestor.ExpiresAt > now &&
                string.Equals(ancestor.Depth, "infinity", StringComparison.OrdinalIgnoreCase))
            {
                yield return ancestor;
            }
            sep = ancestorKey.LastIndexOf('/');
        }
    }

    private static string GetKey(string path)
    {
        // "/Docs/Foo/" becomes "docs/foo", and null becomes an empty key.
        return (path ?? string.Empty).Trim('/').ToLowerInvariant();
    }

    private static void Cleanup()
    {
        if (Locks.Count < CleanupThreshold)
        {
            return;
        }
        var now = DateTime.UtcNow;
        foreach (var pair in Locks)
        {
            if (pair.Value.ExpiresAt <= now)
            {
                Locks.TryRemove(pair.Key, out _);
            }
        }
    }
}

/// <summary>
/// Refresh mutates the stored instance directly, so any holder of a returned object sees later
/// changes.
/// </summary>
public sealed class WebDavLockInfo
{
    public string Token { get; set; }
    public string Path { get; set; }
    public long UserId { get; set; }
    public string Depth { get; set; }
    public string Owner { get; set; }
    public int TimeoutSeconds { get; set; }
    public DateTime ExpiresAt { get; set; }
}
