/*
 * Query for the values of one filter type, with optional text search, Count and Offset paging,
 * entity ids and extra conditions.
 */
using Storage.Server.Services.Common;

namespace Storage.Server.Services.Documents.Entities;

public sealed class ExternalLinkFilterDataRequest
{
    public FilterType Type { get; set; }
    public string Query { get; set; }
    public int? Count { get; set; }
    public int? Offset { get; set; }
    
    public List<long> EntityIds { get; set; }
    
    public List<FilterCondition> FilterConditions { get; set; }
}
