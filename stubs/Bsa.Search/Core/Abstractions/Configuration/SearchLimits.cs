// Stand-in for the outside Bsa.Search library (Bsa.Search.Core.Abstractions.Configuration), which no registry serves.
// Result-count limits of the in-process engine.
namespace Bsa.Search.Core.Abstractions.Configuration;

public static class SearchLimits
{
    /// <summary>Hits returned when a request asks for none or a negative number.</summary>
    public const int DefaultCount = 100;

    /// <summary>Most hits one request returns.</summary>
    public const int MaxCount = 1_000_000;

    /// <summary>The count to use for a requested count.</summary>
    public static int Clamp(int requested) => requested <= 0 ? DefaultCount : Math.Min(requested, MaxCount);
}
