namespace Storage.Server.Services.Impl;

/// <summary>
/// How readily a cache entry is given up when memory runs short (see <see cref="Cache{TKey,TValue}"/>).
/// </summary>
public enum ReplacementPriorityLevel
{
    /// <summary> The usual priority (MemoryCache's Normal). </summary>
    Medium = 1
}
