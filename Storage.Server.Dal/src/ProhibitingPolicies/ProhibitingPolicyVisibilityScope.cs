/*
 * Keeps a set of hidden category ids for the current async flow. Begin installs a lazily built set
 * and returns a handle whose Dispose puts back the previous set. Scopes can therefore nest, and
 * they must be disposed in reverse order. Outside any scope, HiddenCategoryIds is empty.
 */
namespace Storage.Server.Dal.ProhibitingPolicies;

/// <summary>
/// Ambient scope for visibility-based prohibitions (Chat SecondPart 2.1.2-2.1.4).
/// </summary>
public static class ProhibitingPolicyVisibilityScope
{
	private static readonly AsyncLocal<Lazy<IReadOnlyCollection<long>>> Current = new();

	public static IReadOnlyCollection<long> HiddenCategoryIds => Current.Value?.Value ?? Array.Empty<long>();

	public static IDisposable Begin(Func<IReadOnlyCollection<long>> factory)
	{
		ArgumentNullException.ThrowIfNull(factory);

		var previous = Current.Value;
		// The factory runs only when HiddenCategoryIds is first read, and at most once.
		Current.Value = new Lazy<IReadOnlyCollection<long>>(factory, LazyThreadSafetyMode.ExecutionAndPublication);
		return new Restore(previous);
	}

	private sealed class Restore : IDisposable
	{
		private readonly Lazy<IReadOnlyCollection<long>> _previous;

		public Restore(Lazy<IReadOnlyCollection<long>> previous) => _previous = previous;

		public void Dispose() => Current.Value = _previous;
	}
}
