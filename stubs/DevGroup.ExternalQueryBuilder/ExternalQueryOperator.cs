// Stand-in for DevGroup.ExternalQueryBuilder (not served by any registry). The project imports the
// DevGroup.ExternalQueryBuilder namespace (004 DirectoryService.FolderTree.cs) but uses none of its members; this
// type only gives the namespace a body.
namespace DevGroup.ExternalQueryBuilder;

/// <summary>Comparison operator of an external query condition.</summary>
public enum ExternalQueryOperator
{
    Equal = 0,
    NotEqual,
    Like,
    GreaterThan,
    LessThan,
}
