/*
 * Paging settings that clamp values when they are assigned.
 */
namespace Storage.Server.Contracts.Chat.V2;

public class QueryPaging
{
    private int _offset;
    private int _pageSize;

    public int Offset
    {
        get => _offset;
        // Negative offsets are stored as 0, so -5 gives 0.
        set => _offset = value < 0 ? 0 : value;
    }

    public int PageSize
    {
        get => _pageSize;
        // Sizes outside 1..100 fall back to 20, so 0 or 150 give 20 and 50 stays 50. A PageSize
        // never assigned reads 0, because the fallback runs only in the setter.
        set => _pageSize = (value < 1 || value > 100) ? 20 : value;
    }
}
