namespace Storage.Server.Services
{
    /// <summary>
    /// Lifetime in minutes for <see cref="ICache{TKey, TValue}"/>, whose own expiring SetValue takes seconds
    /// (callers write <c>SetValue(key, value, minutes: 600)</c>).
    /// </summary>
    public static class CacheMinutesExtensions
    {
        /// <summary>
        /// Sets the value with an expiry of the given number of minutes.
        /// </summary>
        public static void SetValue<TKey, TValue>(this ICache<TKey, TValue> cache, TKey key, TValue value, int minutes)
        {
            ArgumentNullException.ThrowIfNull(cache);
            cache.SetValue(key, value, seconds: checked(minutes * 60));
        }
    }
}
