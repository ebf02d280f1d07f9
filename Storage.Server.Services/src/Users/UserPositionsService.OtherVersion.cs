/*
 * Keeps an in-memory cache of all user positions grouped by user id, together with a supervisor
 * table counting how many positions name each parent user, both rebuilt from the repository. Reads
 * go through UserPositions, which calls Init and reloads when the cache is missing or more than a
 * minute old. UpdatePositions writes to the repository and then forces a reload. Listing and
 * counting collapse positions whose titles match after whitespace normalization, ignoring case.
 * Supervisor queries read their table directly and load it only when it has never been built.
 */
using System.Linq;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Users;

namespace Storage.Server.Services.Users;

/// <inheritdoc />
public sealed class UserPositionsService : IUserPositionsService
{
    private readonly IUserPositionsRepository _userPositionsRepository;

    /// <summary>
    /// Position lists per user id; this class only replaces the dictionary whole in Init and never
    /// edits it there.
    /// </summary>
    private Dictionary<long, List<UserPositionItem>> _positions;
    /// <summary>
    /// Supervisors keyed by ParentUserId; Count is the number of positions referencing each one.
    /// </summary>
    private Dictionary<long, SupervizorConainer> _supervizors;
    /// <summary>
    /// UTC time of the last rebuild; null or anything older than one minute makes Init rebuild.
    /// </summary>
    private DateTime? _lastDate;

    /// <summary>
    /// Each access may reload, so callers should read the property again rather than keep an older
    /// dictionary.
    /// </summary>
    private Dictionary<long, List<UserPositionItem>> UserPositions
    {
        get
        {
            Init();
            return _positions;
        }
    }

    /// <summary>
    /// Serializes rebuilds only; readers do not take this lock.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Конструктор
    /// </summary>
    public UserPositionsService(IUserPositionsRepository userPositionsRepository)
    {
        _userPositionsRepository = userPositionsRepository;
    }

    /// <inheritdoc />
    public Dictionary<long, List<UserPositionItem>> GetPositions(ICollection<long> userIds)
    {
        // With no ids, the cache is not loaded at all.
        if (!userIds.FastAny())
            return new Dictionary<long, List<UserPositionItem>>(0);

        // The dictionary is new, but its lists are the cached ones, so changing them changes the
        // cache.
        return UserPositions
            .Where(x => userIds.Contains(x.Key))
            .ToDictionary(x => x.Key, z => z.Value);
    }

    /// <inheritdoc />
    public Dictionary<long, List<UserPositionItem>> GetAllPositions()
    {
        // Returns the cached dictionary itself, not a copy.
        return UserPositions;
    }

    /// <inheritdoc />
    public void UpdatePositions(ICollection<UserPositionItem> positions, long userId)
    {
        // A user with no cached positions has nothing to delete, so the given positions are saved
        // and the cache is reloaded.
        if (!UserPositions.TryGetValue(userId, out var data))
        {
            _userPositionsRepository.Save(positions);
            Init(true);
            return;
        }

        // Positions with an Id above zero are existing rows to keep. Any cached row of this user
        // whose Id is not kept gets deleted; for example, cached ids 5, 6 and 7 with incoming ids
        // 5 and 0 give deleteIds 6 and 7.
        var restIds = positions?.Where(x => x.Id > 0).Select(x => x.Id).ToList() ?? [];
        var deleteIds = data.Where(x => !restIds.Contains(x.Id)).Select(x => x.Id).ToArray();

        if (positions.FastAny())
            _userPositionsRepository.Save(positions);

        if (deleteIds.FastAny())
            _userPositionsRepository.Delete(deleteIds);

        // The forced reload lets the next read see these writes instead of waiting for the
        // one-minute expiry.
        Init(true);
    }

    private void Init(bool force = false)
    {
        // Expiry is turned into a forced rebuild, so expiry and an explicit refresh take the same
        // path.
        if (_lastDate == null || _lastDate.Value.AddMinutes(1) < DateTime.UtcNow)
            force = true;

        if (force || _positions == null)
        {
            lock (_lock)
            {
                // Re-checked inside the lock so concurrent first callers build only once; forced
                // or expired calls rebuild each time they enter.
                if (!force && _positions != null)
                    return;
                
                // New dictionaries are built in locals and assigned to the fields only once they
                // are complete, so a reader never sees them while they are only partly filled.
                var positions = new Dictionary<long, List<UserPositionItem>>();
                var supervizors = new Dictionary<long, SupervizorConainer>();
                
                foreach (var position in _userPositionsRepository.AllPositions())
                {
                    if (positions.ContainsKey(position.UserId))
                    {
                        positions[position.UserId].Add(position);
                    }
                    else
                    {
                        positions.Add(position.UserId, new List<UserPositionItem>() { position });
                    }

                    // Only positions with a parent feed the supervisor table. Name and CustomerId
                    // come from the first row read for that parent, and later rows only raise
                    // Count; three positions with ParentUserId 42 give one entry with Count 3.
                    if (position.ParentUserId != null)
                    {
                        var key = position.ParentUserId.Value;
                        if (!supervizors.ContainsKey(key))
                        {
                            supervizors.Add(key, new SupervizorConainer()
                            {
                                Id = key,
                                Name = position.ParentUserIdName,
                                CustomerId = position.CustomerId,
                                Count = 1
                            });
                        }
                        else
                        {
                            supervizors[key].Count++;
                        }
                    }
                }
                
                _supervizors = supervizors;
                _positions = positions;
                _lastDate = DateTime.UtcNow;
            }
        }
    }

    /// <inheritdoc />
    public IEnumerable<UserPositionItem> List(ICollection<int> customerIds, int count, int offset, string like)
    {
        // Skip and Take run after grouping and sorting, so offset and count page through distinct
        // titles, not raw rows.
        return GetNormalizedPositions(customerIds, like).Skip(offset).Take(count);
    }

    /// <inheritdoc />
    public IEnumerable<long> GetEquivalentPositionIds(ICollection<long> positionIds)
    {
        // With no ids, nothing is loaded.
        if (!positionIds.FastAny())
            return Array.Empty<long>();

        // Returns the ids of every cached position whose normalized title matches, ignoring case,
        // the title of any given position, plus the given ids themselves.
        var selectedIds = positionIds.ToHashSet();
        var allPositions = UserPositions.SelectMany(x => x.Value).ToList();
        var selectedKeys = allPositions
            .Where(x => selectedIds.Contains(x.Id))
            .Select(x => NormalizePosition(x.Position))
            .Where(x => !string.IsNullOrEmpty(x))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // If no given id is cached with a non-blank title, the input is returned as is.
        if (!selectedKeys.FastAny())
            return positionIds;

        // If position 3 is titled 'Senior  Engineer', ids {3} also pull in a position 9 titled
        // 'senior engineer'. The given ids are appended and duplicates dropped.
        return allPositions
            .Where(x => selectedKeys.Contains(NormalizePosition(x.Position)))
            .Select(x => x.Id)
            .Concat(positionIds)
            .Distinct()
            .ToList();
    }

    /// <inheritdoc />
    public int Count(ICollection<int> customerIds, string like)
    {
        // Counts the same grouped titles that List pages through, so both agree for the same
        // filters.
        return GetNormalizedPositions(customerIds, like).Count();
    }

    private IEnumerable<UserPositionItem> GetNormalizedPositions(ICollection<int> customerIds, string like)
    {
        var items = UserPositions
            .SelectMany(x => x.Value);

        // With a customer filter, positions lacking a CustomerId are dropped; without one, they
        // stay.
        if (customerIds.FastAny())
            items = items.Where(x => x.CustomerId != null && customerIds.Contains(x.CustomerId.Value)).ToList();

        // The search text is normalized like the titles, so 'senior   dev' matches 'Senior Dev'.
        var normalizedLike = NormalizePosition(like);
        var normalizedItems = items
            .Select(x => new
            {
                Position = x,
                NormalizedPosition = NormalizePosition(x.Position)
            })
            .Where(x => !string.IsNullOrEmpty(x.NormalizedPosition));

        // Substring match ignoring case; a null or blank search text applies no text filter.
        if (!string.IsNullOrEmpty(normalizedLike))
            normalizedItems = normalizedItems.Where(x => x.NormalizedPosition.Contains(normalizedLike, StringComparison.OrdinalIgnoreCase));

        // Yields one result per title, ignoring case, sorted by the chosen display title, also
        // ignoring case.
        return normalizedItems
            .GroupBy(x => x.NormalizedPosition, StringComparer.OrdinalIgnoreCase)
            .Select(x =>
            {
                // The lowest Id in the group supplies the ids, parent and customer, while
                // GetDisplayPosition chooses the title, so the two may come from different rows.
                var position = x.OrderBy(z => z.Position.Id).First().Position;
                return new UserPositionItem()
                {
                    Id = position.Id,
                    UserId = position.UserId,
                    Position = GetDisplayPosition(x.Select(z => z.Position.Position)),
                    ParentUserId = position.ParentUserId,
                    ParentUserIdName = position.ParentUserIdName,
                    CustomerId = position.CustomerId
                };
            })
            .OrderBy(x => x.Position, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Picks the best-ranked spelling and breaks ties by ordinal order; 'Senior Dev', 'SENIOR DEV'
    /// and 'senior dev' give 'Senior Dev', since mixed case ranks 0.
    /// </summary>
    private static string GetDisplayPosition(IEnumerable<string> positions)
    {
        return positions
            .Select(NormalizePosition)
            .Where(x => !string.IsNullOrEmpty(x))
            .OrderBy(GetDisplayPositionRank)
            .ThenBy(x => x, StringComparer.Ordinal)
            .First();
    }

    /// <summary>
    /// Rank 0 is mixed case and rank 1 is upper case only with at most four letters. Rank 2 is
    /// lower case only, and rank 3 is no letters or more than four upper-case letters: 'HR' ranks
    /// 1, 'manager' 2 and 'MANAGER' 3.
    /// </summary>
    private static int GetDisplayPositionRank(string position)
    {
        var letters = position.Where(char.IsLetter).ToList();
        var hasUppercase = letters.Any(char.IsUpper);
        var hasLowercase = letters.Any(char.IsLower);

        if (hasUppercase && hasLowercase)
            return 0;

        if (hasUppercase && letters.Count <= 4)
            return 1;

        if (hasLowercase)
            return 2;

        return 3;
    }

    private static string NormalizePosition(string position)
    {
        if (string.IsNullOrWhiteSpace(position))
            return null;

        // A null separator splits on any whitespace, so runs of whitespace become single spaces,
        // ends are trimmed and case is kept: ' Lead\tEngineer ' becomes 'Lead Engineer'.
        return string.Join(' ', position.Split(((char[])null), StringSplitOptions.RemoveEmptyEntries));
    }


    /// <inheritdoc />
    public IEnumerable<SupervizorConainer> GetSupervizors(ICollection<int> customerIds, int count, int offset, string like)
    {
        // This loads only when the table has never been built, so supervisor data refreshes only
        // when a rebuild is triggered through UserPositions or UpdatePositions.
        if (_supervizors == null)
            Init();

        var superVizors = _supervizors.Values.ToList();
        if (customerIds.FastAny())
            superVizors = superVizors.Where(x => x.CustomerId != null && customerIds.Contains(x.CustomerId.Value)).ToList();
       
        // Matching ignores case through invariant upper-casing. A supervisor with a null Name
        // does not match.
        if (!String.IsNullOrEmpty(like))
            superVizors = superVizors.Where(x => x.Name != null && x.Name.ToUpperInvariant().Contains(like.ToUpperInvariant(), StringComparison.Ordinal)).ToList();
        
        // No sort is applied before paging, so the order follows the dictionary's enumeration.
        return superVizors.Skip(offset).Take(count);

    }

    /// <inheritdoc />
    public int GetSupervizorListCount(ICollection<int> customerIds, string like)
    {
        // Uses the same loading and filters as GetSupervizors, so this count matches its unpaged
        // result.
        if (_supervizors == null)
            Init();

        var superVizors = _supervizors.Values.ToList();
        if (customerIds.FastAny())
            superVizors = superVizors.Where(x => x.CustomerId != null && customerIds.Contains(x.CustomerId.Value)).ToList();
       
        if (!String.IsNullOrEmpty(like))
            superVizors = superVizors.Where(x => x.Name != null && x.Name.ToUpperInvariant().Contains(like.ToUpperInvariant(), StringComparison.Ordinal)).ToList();
        return superVizors.Count;
    }
}
