/*
 * Keeps a process-wide in-memory map from file id to uploader IP, with each entry expiring two
 * hours after registration. Registering the same id again replaces the IP and restarts the expiry.
 * Expired entries are removed only when looked up or during the overflow purge.
 */
using System;
using System.Collections.Concurrent;

namespace Storage.Server.Controllers.Common;

internal static class SupportUploadTracker
{
  private sealed record UploadEntry(string Ip, DateTime ExpiresAt);

  private const int MaxEntries = 10_000;
  private static readonly ConcurrentDictionary<long, UploadEntry> Uploads = new();
  private static readonly TimeSpan Ttl = TimeSpan.FromHours(2);

  public static void Register(long fileId, string ip)
  {
    if (string.IsNullOrEmpty(ip)) return;
    var now = DateTime.UtcNow;
    // Фоллбэк: при переполнении сначала чистим просроченные; если всё ещё переполнено —
    // молча игнорируем регистрацию (не блокируем основной flow).
    if (Uploads.Count >= MaxEntries)
    {
      RemoveExpired(now);
      if (Uploads.Count >= MaxEntries) return;
    }
    Uploads[fileId] = new UploadEntry(ip, now + Ttl);
  }

  public static bool IsUploadedFrom(long fileId, string ip)
  {
    // An empty IP never matches, and after expiry the entry is dropped; the IP comparison is exact
    // and case-sensitive.
    if (string.IsNullOrEmpty(ip) || !Uploads.TryGetValue(fileId, out var entry)) return false;
    if (entry.ExpiresAt <= DateTime.UtcNow)
    {
      Uploads.TryRemove(fileId, out _);
      return false;
    }
    return string.Equals(entry.Ip, ip, StringComparison.Ordinal);
  }

  private static void RemoveExpired(DateTime now)
  {
    foreach (var kv in Uploads)
    {
      if (kv.Value.ExpiresAt <= now) Uploads.TryRemove(kv.Key, out _);
    }
  }
}
