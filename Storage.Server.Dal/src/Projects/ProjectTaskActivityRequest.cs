/*
 * Selects activity entries of one task by entry ids and type codes for the given user. SortOrder
 * defaults to descending.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Projects;

public sealed class ProjectTaskActivityRequest
{
    public ICollection<long> Ids { get; set; }

    public long TaskId { get; set; }

    public List<int> Types { get; set; }

    public SortMode SortOrder { get; set; } = SortMode.Desc;

    public User User { get; set; }
}
