/*
 * Optional role filters: role types, a From/To number range, parent ids, user ids, and change and
 * creation date ranges, each nullable. NumberRange holds plain int bounds that default to 0.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Common;

namespace Storage.Server.Controllers.Models.Roles;

public sealed class RoleFilters
{
    public List<RoleType>? RoleTypes { get; set; }
    public NumberRange? Range { get; set; }
    public List<long>? ParentIds { get; set; }
    public List<long>? UserIds { get; set; }
    public DateRangeModel? ChangeRange { get; set; }
    public DateRangeModel? CreateRange { get; set; }
}

public class NumberRange
{
    public int From { get; set; }
    public int To { get; set; }
}
