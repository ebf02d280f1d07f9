// Stand-in for DevGroup.ExternalSorting (not served by any registry). The project imports the
// DevGroup.ExternalSorting.Common namespace (004 UserService.cs) but uses none of its members; this
// type only gives the namespace a body.
namespace DevGroup.ExternalSorting.Common;

/// <summary>Direction of an external sort.</summary>
public enum ExternalSortDirection
{
    Ascending = 0,
    Descending = 1,
}
