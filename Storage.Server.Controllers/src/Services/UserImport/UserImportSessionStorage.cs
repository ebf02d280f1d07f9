/*
 * Keeps per-import preview and confirm state in process memory: the parsed rows and settings,
 * passwords entered per row, password fingerprints captured at confirmation, and the confirmation
 * result. The storage keys sessions by import id and checks expiry lazily on Find, Save and
 * GetOrAdd. An expired session is replaced by a tombstone for 30 minutes, so lookups can report
 * Expired rather than NotFound during that window. Whenever a session is dropped, whether by
 * expiry or by Remove, its passwords are wiped, and so are the password-column cells of its rows.
 */
using System.Collections.Concurrent;
using Storage.Server.Contracts.UserImport;
using Storage.Server.Controllers.Models.V1.UserImport;

namespace Storage.Server.Controllers.Services.UserImport;

/// <summary>
/// Состояние preview/confirm импорта. Полный разобранный файл находится только в памяти процесса.
/// </summary>
internal sealed class UserImportSession
{
    private readonly Dictionary<string, string> _passwords =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Holds row ids whose password was explicitly removed; SetPassword takes a row back out of
    /// this set.
    /// </summary>
    private readonly HashSet<string> _clearedPasswordRowIds =
        new(StringComparer.Ordinal);
    private readonly HashSet<int> _passwordSourceColumnIndexes = new();
    private readonly Dictionary<string, UserImportPasswordFingerprint> _confirmedPasswordFingerprints =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Guards the password map, the cleared-row set, the password column set and the row cells
    /// overwritten in ClearPasswords.
    /// </summary>
    private readonly object _passwordSync = new();

    internal string ImportId { get; init; } = null!;

    internal UserImportMode Mode { get; init; }

    internal long OwnerUserId { get; init; }

    internal int CustomerId { get; init; }

    internal string FileName { get; init; } = null!;

    internal UserImportSettingsDto Settings { get; init; } = null!;

    internal IReadOnlyList<string> Headers { get; init; } =
        Array.Empty<string>();

    internal IReadOnlyList<UserImportCsvRow> Rows { get; init; } =
        Array.Empty<UserImportCsvRow>();

    internal DateTime CreatedAtUtc { get; init; }

    internal DateTime ExpiresAtUtc { get; init; }

    internal bool IsConfirmed { get; set; }

    internal string? ConfirmFingerprint { get; set; }

    internal UserImportConfirmResponse? ConfirmResponse { get; set; }

    /// <summary>
    /// An empty password is ignored rather than stored, so clearing a password has to go through
    /// RemovePassword.
    /// </summary>
    internal void SetPassword(string rowId, string password)
    {
        if (string.IsNullOrEmpty(rowId) || string.IsNullOrEmpty(password))
        {
            return;
        }

        lock (_passwordSync)
        {
            _passwords[rowId] = password;
            _clearedPasswordRowIds.Remove(rowId);
        }
    }

    internal bool TryGetPassword(string rowId, out string? password)
    {
        lock (_passwordSync)
        {
            return _passwords.TryGetValue(rowId, out password);
        }
    }

    /// <summary>
    /// Marks the row as cleared, so IsPasswordCleared can tell an explicit removal apart from a
    /// password that was never set.
    /// </summary>
    internal void RemovePassword(string rowId)
    {
        if (string.IsNullOrEmpty(rowId))
        {
            return;
        }

        lock (_passwordSync)
        {
            _passwords.Remove(rowId);
            _clearedPasswordRowIds.Add(rowId);
        }
    }

    internal bool IsPasswordCleared(string rowId)
    {
        lock (_passwordSync)
        {
            return _clearedPasswordRowIds.Contains(rowId);
        }
    }

    /// <summary>
    /// Replaces the whole snapshot. Hash arrays are copied so later changes to the caller's arrays
    /// do not affect the stored values; a null hash stays null.
    /// </summary>
    internal void SaveConfirmedPasswordFingerprints(
        IReadOnlyDictionary<string, UserImportPasswordFingerprint> fingerprints)
    {
        _confirmedPasswordFingerprints.Clear();
        foreach (var item in fingerprints)
        {
            _confirmedPasswordFingerprints[item.Key] = new UserImportPasswordFingerprint(
                item.Value.State,
                item.Value.Hash?.ToArray());
        }
    }

    internal bool TryGetConfirmedPasswordFingerprint(
        string rowId,
        out UserImportPasswordFingerprint fingerprint)
    {
        return _confirmedPasswordFingerprints.TryGetValue(rowId, out fingerprint);
    }

    /// <summary>
    /// Negative indexes are ignored, and repeated indexes collapse into one entry.
    /// </summary>
    internal void MarkPasswordSourceColumn(int columnIndex)
    {
        if (columnIndex < 0)
        {
            return;
        }

        lock (_passwordSync)
        {
            _passwordSourceColumnIndexes.Add(columnIndex);
        }
    }

    /// <summary>
    /// Empties the password map and sets the cells at every marked column to null in each row
    /// backed by a string array, skipping indexes past a row's length. The cleared-row set is left
    /// as it is.
    /// </summary>
    internal void ClearPasswords()
    {
        lock (_passwordSync)
        {
            _passwords.Clear();

            foreach (var row in Rows)
            {
                if (row.Values is not string[] values)
                {
                    continue;
                }

                foreach (var index in _passwordSourceColumnIndexes
                             .Where(x => x < values.Length))
                {
                    values[index] = null!;
                }
            }
        }
    }

    /// <summary>
    /// A single slot allows only one holder at a time.
    /// </summary>
    internal SemaphoreSlim ConfirmLock { get; } = new(1, 1);
}

/// <summary>
/// Реализация хранилища сессий. Истекшие сессии освобождаются при обращениях.
/// </summary>
internal sealed class InMemoryUserImportSessionStorage : IUserImportSessionStorage
{
    private readonly ConcurrentDictionary<string, UserImportSession> _sessions =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Maps an import id to the time until which Find still reports Expired for it.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _expiredSessions =
        new(StringComparer.Ordinal);
    private const int ExpiredTombstoneMinutes = 30;

    /// <summary>
    /// Replaces any session with the same id. Cleanup skips that id, so the session being replaced
    /// is not tombstoned.
    /// </summary>
    public void Save(UserImportSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        CleanupExpired(exceptImportId: session.ImportId);
        _sessions[session.ImportId] = session;
    }

    /// <summary>
    /// If a session with this id already exists, that session wins, so callers must work with the
    /// returned instance.
    /// </summary>
    public UserImportSession GetOrAdd(UserImportSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        CleanupExpired(exceptImportId: session.ImportId);
        return _sessions.GetOrAdd(session.ImportId, session);
    }

    /// <summary>
    /// For example, a session that expires at 10:00 and is looked up at 10:05 is removed, its
    /// passwords are wiped, and it is tombstoned until 10:35, so the call returns Expired. The same
    /// lookup at 10:40 returns NotFound.
    /// </summary>
    public UserImportSessionLookupStatus Find(
        string importId,
        out UserImportSession session)
    {
        session = null!;
        if (string.IsNullOrWhiteSpace(importId)
            || !_sessions.TryGetValue(importId, out var storedSession))
        {
            if (!string.IsNullOrWhiteSpace(importId)
                && _expiredSessions.TryGetValue(importId, out var expiredAt)
                && expiredAt > DateTime.UtcNow)
            {
                return UserImportSessionLookupStatus.Expired;
            }

            return UserImportSessionLookupStatus.NotFound;
        }

        // A session counts as expired at exactly its expiry time.
        if (storedSession.ExpiresAtUtc <= DateTime.UtcNow)
        {
            storedSession.ClearPasswords();
            _sessions.TryRemove(importId, out _);
            _expiredSessions[importId] = DateTime.UtcNow.AddMinutes(ExpiredTombstoneMinutes);
            return UserImportSessionLookupStatus.Expired;
        }

        session = storedSession;
        return UserImportSessionLookupStatus.Found;
    }

    /// <summary>
    /// Also drops the tombstone, so later lookups of the id return NotFound instead of Expired.
    /// </summary>
    public void Remove(string importId)
    {
        if (!string.IsNullOrWhiteSpace(importId)
            && _sessions.TryRemove(importId, out var session))
        {
            session.ClearPasswords();
        }

        if (!string.IsNullOrWhiteSpace(importId))
        {
            _expiredSessions.TryRemove(importId, out _);
        }
    }

    /// <summary>
    /// Runs on every Save and GetOrAdd; it removes sessions past expiry, tombstones them, and then
    /// drops tombstones whose time has passed.
    /// </summary>
    private void CleanupExpired(string exceptImportId)
    {
        var now = DateTime.UtcNow;

        foreach (var item in _sessions.Where(x =>
            x.Key != exceptImportId && x.Value.ExpiresAtUtc <= now))
        {
            if (_sessions.TryRemove(item.Key, out var session))
            {
                session.ClearPasswords();
                _expiredSessions[item.Key] = now.AddMinutes(ExpiredTombstoneMinutes);
            }
        }

        foreach (var item in _expiredSessions.Where(x => x.Value <= now))
        {
            _expiredSessions.TryRemove(item.Key, out _);
        }
    }
}
