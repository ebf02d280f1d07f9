/*
 * Base for list requests, with optional offset, page size and sort settings.
 */
namespace Storage.Server.Contracts.Entities;

public abstract class PagingRequestBase
{
    public int? Offset { get; set; }
    public int? Size { get; set; }
    public int? SortOrder { get; set; }
    public string SortField { get; set; }
}
