/*
 * Keeps an in-memory copy of all user positions from the repository, grouped by user id, and a
 * count of position rows for each parent user, and answers lookups, paged listings and counts from
 * that copy. Every read through UserPositions calls Init, which rebuilds both dictionaries under a
 * lock when they are missing or more than a minute old. UpdatePositions writes to the repository
 * and then forces a rebuild. Listings merge positions whose titles differ only in whitespace or
 * letter case into one entry.
 */
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Users;

namespace Storage.Server.Services.Users;

public sealed class UserPositionsService : IUserPositionsService
{
    private readonly IUserPositionsRepository _userPositionsRepository;

    /// <summary>
    /// Position rows keyed by UserId. Init replaces the whole dictionary, so a caller holding an
    /// old reference keeps reading the old snapshot.
    /// </summary>
    private Dictionary<long, List<UserPositionItem>> _positions;
    /// <summary>
    /// Keyed by ParentUserId. Count is the number of position rows naming that parent, and Name and
    /// CustomerId come from the first such row read.
    /// </summary>
    private Dictionary<long, SupervizorConainer> _supervizors;
    /// <summary>
    /// UTC time of the last rebuild. It stays null until the first one, which makes Init treat the
    /// cache as stale.
    /// </summary>
    private DateTime? _lastDate;
    /// <summary>
    /// Each access goes through Init, so a read may trigger a rebuild when the snapshot is older
    /// than a minute.
    /// </summary>
    private Dictionary<long, List<UserPositionItem>> UserPositions
    {
        get
        {
            Init();
            return _positions;
        }
    }

    private readonly object _lock = new object();

    public UserPositionsService(
        IUserPositionsRepository userPositionsRepository
    )
    {
        _userPositionsRepository = userPositionsRepository;
    }

    public Dictionary<long, List<UserPositionItem>> GetPositions(ICollection<long> userIds)
    {
        // When FastAny reports no ids, an empty dictionary is returned without touching the cache.
        if (userIds.FastAny())
        {
            var positions = UserPositions;
            var result = new Dictionary<long, List<UserPositionItem>>(userIds.Count);

            foreach (var userId in userIds)
            {
                if (positions.TryGetValue(userId, out var items))
                {
                    // Ids with no cached rows are left out. The lists placed here are the cached
                    // list instances themselves.
                    result[userId] = items;
                }
            }

            return result;
        }

        return new(0);
    }

    public Dictionary<long, List<UserPositionItem>> GetAllPositions()
    {
        // Returns the cached dictionary itself, that is, the current snapshot.
        return UserPositions;
    }

    public void UpdatePositions(ICollection<UserPositionItem> positions, long userId)
    {
        // A user with no cached rows has nothing to delete, so the incoming items are saved as
        // given.
        if (!UserPositions.TryGetValue(userId, out var currentPositions))
        {
            _userPositionsRepository.Save(positions);
            Init(true);

            return;
        }

        // Ids above zero mark incoming items that keep an existing row, and any current row whose
        // id is missing here is deleted. Example: cached ids 5 and 7 with incoming ids 5 and 0
        // give restIds [5] and deleteIds [7], and both incoming items are saved.
        var restIds = positions?.Where(x => x.Id > 0).Select(x => x.Id).ToList() ?? new List<long>(0);

        var deleteIds = currentPositions
            .Where(x => !restIds.Contains(x.Id))
            .Select(x => x.Id)
            .ToArray();

        if (positions.FastAny())
        {
            _userPositionsRepository.Save(positions);
        }

        if (deleteIds.FastAny())
        {
            _userPositionsRepository.Delete(deleteIds);
        }

        // Rebuilds at once so the next read reflects the saves and deletes instead of waiting for
        // the one-minute expiry.
        Init(true);
    }

    private void Init(bool force = false)
    {
        // Forces a rebuild on first use or when the last build is more than one minute old.
        if (!_lastDate.HasValue || _lastDate.Value.AddMinutes(1) < DateTime.UtcNow)
        {
            force = true;
        }

        if (force || _positions == null)
        {
            lock (_lock)
            {
                // Re-checked inside the lock so that a thread which waited while another thread
                // built the cache does not build it again, unless a rebuild was forced.
                if (!force && _positions != null)
                    return;

                // New dictionaries are built aside and published only when complete, so readers
                // outside the lock never see them half filled.
                var positions = new Dictionary<long, List<UserPositionItem>>();
                var supervizors = new Dictionary<long, SupervizorConainer>();

                foreach (var item in _userPositionsRepository.AllPositions())
                {
                    if (positions.ContainsKey(item.UserId))
                    {
                        positions[item.UserId].Add(item);
                    }
                    else
                    {
                        positions.Add(item.UserId, new() { item });
                    }

                    // Only rows with a parent user count toward a supervisor. Rows without one
                    // appear only in the positions dictionary.
                    if (item.ParentUserId.HasValue)
                    {
                        var uId = item.ParentUserId.Value;

                        if (!supervizors.ContainsKey(uId))
                        {
                            supervizors.Add(
                                uId,
                                new SupervizorConainer() { Id = uId, Name = item.ParentUserIdName, CustomerId = item.CustomerId, Count = 1 }
                            );
                        }
                        else
                        {
                            supervizors[uId].Count += 1;
                        }
                    }
                }

                // Both dictionaries and the timestamp are set together inside the lock once the
                // build completes.
                _positions = positions;
                _supervizors = supervizors;
                _lastDate = DateTime.UtcNow;
            }
        }
    }

    public IEnumerable<UserPositionItem> List(ICollection<int> customerIds, int count, int offset, string like)
    {
        // Paging is applied after grouping and sorting, so offset and count refer to merged
        // titles, not raw rows.
        return GetNormalizedPositions(customerIds, like)
            .Skip(offset)
            .Take(count);
    }

    public IEnumerable<long> GetEquivalentPositionIds(ICollection<long> positionIds)
    {
        if (!positionIds.FastAny())
        {
            return Array.Empty<long>();
        }

        var selectedIds = positionIds.ToHashSet();
        // Flattened across all users, so equivalents can come from any user or customer.
        var positions = UserPositions.SelectMany(x => x.Value).ToList();
        var selectedKeys = positions
            .Where(x => selectedIds.Contains(x.Id))
            .Select(x => NormalizePosition(x.Position))
            .Where(x => !string.IsNullOrEmpty(x))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // If none of the ids is cached, or all of their titles are blank, the input is returned
        // unchanged.
        if (!selectedKeys.FastAny())
        {
            return positionIds;
        }

        // Returns every cached position whose normalized title equals a selected one ignoring
        // case, plus the input ids, without duplicates. Example: id 3 titled 'Senior  Engineer'
        // and id 9 titled 'senior engineer' share a key, so input {3} yields both 3 and 9.
        return positions
            .Where(x => selectedKeys.Contains(NormalizePosition(x.Position)))
            .Select(x => x.Id)
            .Concat(positionIds)
            .Distinct()
            .ToList();
    }

    public int Count(ICollection<int> customerIds, string like)
    {
        // Uses the same filtering and grouping as List, so the count equals the number of entries
        // List can page through.
        return GetNormalizedPositions(customerIds, like).Count();
    }

    private IEnumerable<UserPositionItem> GetNormalizedPositions(ICollection<int> customerIds, string like)
    {
        var positions = UserPositions.SelectMany(x => x.Value);

        // With a customer filter, rows without a CustomerId are excluded. With no filter, all
        // customers are included.
        if (customerIds.FastAny())
        {
            positions = positions
                .Where(x => x.CustomerId.HasValue && customerIds.Contains(x.CustomerId.Value))
                .ToList();
        }

        // The search text is normalized the same way as titles, so extra spaces in it do not
        // prevent a match.
        var normalizedLike = NormalizePosition(like);
        var items = positions
            .Select(x => new
            {
                Position = x,
                NormalizedPosition = NormalizePosition(x.Position),
            })
            .Where(x => !string.IsNullOrEmpty(x.NormalizedPosition));

        if (!string.IsNullOrEmpty(normalizedLike))
        {
            items = items.Where(x => x.NormalizedPosition.Contains(normalizedLike, StringComparison.OrdinalIgnoreCase));
        }

        // Groups by normalized title ignoring case. Each group yields a new item with the id,
        // user, parent and customer of its lowest-Id row and the best display spelling among its
        // members, and the results are sorted by that spelling.
        return items
            .GroupBy(x => x.NormalizedPosition, StringComparer.OrdinalIgnoreCase)
            .Select(x =>
            {
                var position = x.OrderBy(z => z.Position.Id).First().Position;
                return new UserPositionItem()
                {
                    Id = position.Id,
                    UserId = position.UserId,
                    Position = GetDisplayPosition(x.Select(z => z.Position.Position)),
                    ParentUserId = position.ParentUserId,
                    ParentUserIdName = position.ParentUserIdName,
                    CustomerId = position.CustomerId,
                };
            })
            .OrderBy(x => x.Position, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string GetDisplayPosition(IEnumerable<string> positions)
    {
        // Picks the spelling with the lowest rank and breaks ties by ordinal comparison. The
        // upstream filter leaves at least one non-empty spelling in each group, so First has an
        // element. Example: 'engineer', 'ENGINEER' and 'Engineer' rank 2, 3 and 0, so 'Engineer'
        // is chosen.
        return positions
            .Select(NormalizePosition)
            .Where(x => !string.IsNullOrEmpty(x))
            .OrderBy(GetDisplayPositionRank)
            .ThenBy(x => x, StringComparer.Ordinal)
            .First();
    }

    /// <summary>
    /// Rank 0 is for mixed case and 1 for all-capital titles of at most four letters such as 'IT'.
    /// Rank 2 is for all-lowercase titles, and 3 for longer all-capital titles or titles without
    /// letters.
    /// </summary>
    private static int GetDisplayPositionRank(string position)
    {
        var letters = position.Where(char.IsLetter).ToList();
        var hasUpper = letters.Any(char.IsUpper);
        var hasLower = letters.Any(char.IsLower);

        if (hasUpper && hasLower)
            return 0;

        if (hasUpper && letters.Count <= 4)
            return 1;

        if (hasLower)
            return 2;

        return 3;
    }

    private static string NormalizePosition(string position)
    {
        if (string.IsNullOrWhiteSpace(position))
        {
            return null;
        }

        // A null separator splits on any whitespace. Joining with single spaces collapses runs and
        // drops leading and trailing whitespace but keeps case, so '  Senior' followed by a tab
        // and 'Engineer' becomes 'Senior Engineer'.
        return string.Join(" ", position.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
    }

    public IEnumerable<SupervizorConainer> GetSupervizors(ICollection<int> customerIds, int count, int offset, string like)
    {
        // Builds the cache only if it was never built. Unlike reads through UserPositions, this
        // path does not apply the one-minute refresh itself.
        if (_supervizors == null)
        {
            Init();
        }

        var items = _supervizors.Values.ToList();

        if (customerIds.FastAny())
        {
            items = items
                .Where(x => x.CustomerId.HasValue && customerIds.Contains(x.CustomerId.Value))
                .ToList();
        }

        if (!string.IsNullOrEmpty(like))
        {
            // Name matching ignores case; a supervisor with a null name does not match.
            items = items
                .Where(x => x.Name != null && x.Name.ToUpperInvariant().Contains(like.ToUpperInvariant(), StringComparison.Ordinal))
                .ToList();
        }

        // Pages in the dictionary's enumeration order, since no sorting is applied.
        return items
            .Skip(offset)
            .Take(count);
    }

    /// <summary>
    /// Applies the same customer and name filters as GetSupervizors, so this total matches what
    /// that method pages through.
    /// </summary>
    public int GetSupervizorListCount(ICollection<int> customerIds, string like)
    {
        if (_supervizors == null)
        {
            Init();
        }

        var items = _supervizors.Values.ToList();

        if (customerIds.FastAny())
        {
            items = items
                .Where(x => x.CustomerId.HasValue && customerIds.Contains(x.CustomerId.Value))
                .ToList();
        }

        if (!string.IsNullOrEmpty(like))
        {
            items = items
                .Where(x => x.Name != null && x.Name.ToUpperInvariant().Contains(like.ToUpperInvariant(), StringComparison.Ordinal))
                .ToList();
        }

        return items.Count;
    }
}
