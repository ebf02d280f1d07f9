namespace Storage.Server.Services.Impl.Locks;

/// <summary>
/// Cache statistics by <c>EntityType</c>. Used by diagnostics and tests.
/// </summary>
public sealed class EntityTypeCacheStats
{
	public int EntityType { get; init; }

	public int BusyCount { get; init; }
	public int IdleCount { get; init; }
	public int EvictingCount { get; init; }
	/// <summary>
	/// Entries in None state, including those caching a refusal, are not counted, so TotalCount can
	/// be smaller than the dictionary size.
	/// </summary>
	public int TotalCount => BusyCount + IdleCount + EvictingCount;

	/// <summary>Total evictions since startup (idle release or lost lock).</summary>
	public long TotalEvicted { get; init; }

	/// <summary>Total successful acquisitions via DB since startup.</summary>
	public long TotalAcquired { get; init; }

	/// <summary>Total reactivations of an Idle reservation to Busy since startup.</summary>
	public long TotalReactivated { get; init; }

	/// <summary>Locks lost at a sync because the batch renew did not extend them.</summary>
	public long TotalLost { get; init; }
}
