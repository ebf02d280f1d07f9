namespace Storage.Server.Controllers.Extensions
{
    /// <summary>
    /// Wraps a single value in an array (ids passed where a list of ids is expected).
    /// </summary>
    public static class ItemArrayExtensions
    {
        /// <summary>An array of one element: <paramref name="item"/>.</summary>
        public static T[] ToItemArray<T>(this T item) => new[] { item };
    }
}
