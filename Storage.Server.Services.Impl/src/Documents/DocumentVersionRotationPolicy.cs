/*
 * Chooses the versions of a document to prune and returns their file ids; named versions and the
 * current version are never chosen. SelectByAge thins versions so each time bucket keeps only its
 * newest one, and the buckets widen as versions get older. SelectOverLimit removes the oldest
 * remaining regular versions until the count, minus the ids already chosen, fits the limit.
 */
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.Impl.Documents;

public static class DocumentVersionRotationPolicy
{
    /// <summary>
    /// Checked in order, and the first entry whose Age is greater than the version's age sets the
    /// bucket width. A version three hours old falls under the one-day entry and goes into an
    /// hourly bucket. MaxValue makes sure every age matches some entry.
    /// </summary>
    private static readonly (TimeSpan Age, TimeSpan Interval)[] Ranges =
    {
        (TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1)),
        (TimeSpan.FromMinutes(1), TimeSpan.FromSeconds(10)),
        (TimeSpan.FromHours(1), TimeSpan.FromMinutes(1)),
        (TimeSpan.FromDays(1), TimeSpan.FromHours(1)),
        (TimeSpan.FromDays(7), TimeSpan.FromHours(6)),
        (TimeSpan.FromDays(30), TimeSpan.FromDays(1)),
        (TimeSpan.MaxValue, TimeSpan.FromDays(7)),
    };

    public static IReadOnlyCollection<long> SelectByAge(IEnumerable<DocumentVersion> versions, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(versions);
        // Inside a bucket the newest version is kept, with the higher FileId breaking ties, and
        // all the others are selected.
        return versions
            .Where(IsRegularHistorical)
            .GroupBy(x => GetIntervalKey(x.Date, nowUtc))
            .SelectMany(interval => interval.OrderByDescending(x => x.Date).ThenByDescending(x => x.FileId).Skip(1))
            .Select(x => x.FileId)
            .ToList();
    }

    public static IReadOnlyCollection<long> SelectOverLimit(
        IReadOnlyCollection<DocumentVersion> versions,
        IReadOnlyCollection<long> alreadySelected,
        int limit)
    {
        ArgumentNullException.ThrowIfNull(versions);
        ArgumentNullException.ThrowIfNull(alreadySelected);
        var selected = alreadySelected.ToHashSet();
        // Counts every version, named and current ones included, and treats a limit below 1 as 1.
        // With 10 versions, 3 already selected and a limit of 5, the excess is 2, so the two
        // oldest unselected regular versions are returned.
        var excess = versions.Count - selected.Count - Math.Max(1, limit);
        return excess <= 0
            ? Array.Empty<long>()
            : versions.Where(x => IsRegularHistorical(x) && !selected.Contains(x.FileId))
                .OrderBy(x => x.Date)
                .ThenBy(x => x.FileId)
                .Take(excess)
                .Select(x => x.FileId)
                .ToList();
    }

    private static bool IsRegularHistorical(DocumentVersion version) => version.Name is null && !version.IsCurrent;

    private static (int Index, long Interval) GetIntervalKey(DateTime createdAt, DateTime nowUtc)
    {
        // A creation date later than nowUtc counts as age zero and falls in the first range.
        var age = nowUtc > createdAt ? nowUtc - createdAt : TimeSpan.Zero;
        var index = Array.FindIndex(Ranges, x => age < x.Age);
        // Buckets line up with absolute ticks rather than with nowUtc, so their edges do not move
        // between calls. The range index keeps versions from different age ranges apart even when
        // their tick quotients match.
        return (index, createdAt.Ticks / Ranges[index].Interval.Ticks);
    }
}
