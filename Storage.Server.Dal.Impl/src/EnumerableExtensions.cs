namespace Storage.Server.Dal.Impl;

/// <summary>
/// Helpers over query results.
/// </summary>
public static class EnumerableExtensions
{
	/// <summary>
	/// The first item of the result, or the default (null) when there is none or the result itself
	/// is null.
	/// </summary>
	public static T CustomFirst<T>(this IEnumerable<T> items)
	{
		return items == null ? default : items.FirstOrDefault();
	}
}
