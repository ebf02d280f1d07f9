/*
 * Keeps import sessions in process memory under ordinal import ids, alongside a second map of
 * tombstones that records when each expired session stops being reported. Save and GetOrAdd first
 * sweep every other expired session into the tombstone map, then store. Find answers Found,
 * Expired or NotFound, and turns an expired live entry into a tombstone as it reads it. A
 * tombstone lasts 30 minutes, so within that window a lookup of an expired id answers Expired
 * rather than NotFound.
 */
using System.Collections.Concurrent;

namespace Storage.Server.Controllers.Services.UserImport;

internal sealed class InMemoryUserImportSessionStorage : IUserImportSessionStorage
{
    private const int ExpiredTombstoneMinutes = 30;
    private readonly ConcurrentDictionary<string, UserImportSession> _sessions = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, DateTime> _expiredSessions = new(StringComparer.Ordinal);

    public void Save(UserImportSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The incoming id is excluded from the sweep, so re-saving a session never tombstones the
        // session being saved.
        CleanupExpired(session.ImportId);
        _sessions[session.ImportId] = session;
    }

    public UserImportSession GetOrAdd(UserImportSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        CleanupExpired(session.ImportId);
        // If a session with this id is already stored, that stored session is returned and the
        // argument is discarded.
        return _sessions.GetOrAdd(session.ImportId, session);
    }

    public UserImportSessionLookupStatus Find(string? importId, out UserImportSession? session)
    {
        session = null;
        if (string.IsNullOrWhiteSpace(importId) || _sessions.TryGetValue(importId, out var foundSession) == false)
        {
            if (string.IsNullOrWhiteSpace(importId) == false &&
                _expiredSessions.TryGetValue(importId, out var tombstone) &&
                tombstone > DateTime.UtcNow)
                return UserImportSessionLookupStatus.Expired;

            return UserImportSessionLookupStatus.NotFound;
        }

        if (foundSession.ExpiresAtUtc <= DateTime.UtcNow)
        {
            _sessions.TryRemove(importId, out _);
            // An expired hit is moved to the tombstone map with a fresh 30-minute window, so
            // repeat lookups keep returning Expired until the window passes.
            _expiredSessions[importId] = DateTime.UtcNow.AddMinutes(ExpiredTombstoneMinutes);
            return UserImportSessionLookupStatus.Expired;
        }

        session = foundSession;
        return UserImportSessionLookupStatus.Found;
    }

    public void Remove(string? importId)
    {
        if (string.IsNullOrWhiteSpace(importId) == false)
            _sessions.TryRemove(importId, out _);
        if (string.IsNullOrWhiteSpace(importId) == false)
            _expiredSessions.TryRemove(importId, out _);
    }

    private void CleanupExpired(string? exceptImportId)
    {
        var now = DateTime.UtcNow;
        foreach (var item in _sessions.Where(x => x.Key != exceptImportId && x.Value.ExpiresAtUtc <= now))
        {
            if (_sessions.TryRemove(item.Key, out _))
                _expiredSessions[item.Key] = now.AddMinutes(ExpiredTombstoneMinutes);
        }

        // Drop tombstones whose window has passed so the dictionary stays bounded
        // by the number of recently expired imports.
        foreach (var item in _expiredSessions.Where(x => x.Value <= now))
            _expiredSessions.TryRemove(item.Key, out _);
    }
}
