/*
 * Filters the user action log by users, type codes, action types, entity types, entity ids, a date
 * range, a text match and customers. Offset and size control paging, and the request also carries
 * a culture and a sort mode.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Dal.UserActions.Entities;

public sealed class UserActionRequest
{
    public List<long> UserIds { get; set; }

    public List<long> TypeCodeIds { get; set; }

    public List<int> ActionTypes { get; set; }

    public List<int> EntityTypes { get; set; }

    public List<long> EntityIds { get; set; }

    public DateTime? StartDate { get; set; }

    public DateTime? EndDate { get; set; }

    public int? Offset { get; set; }

    public string Like { get; set; }

    public int? Size { get; set; }

    public IEnumerable<int> CustomerIds { get; set; }

    public string Culture { get; set; }

    public SortMode SortMode { get; set; }
}
