/*
 * Holds one group for export, optionally placed under a parent by ParentId and in a category by
 * CategoryId.
 */
namespace Storage.Server.Dal.Import.Entities;

/// <summary>
/// Export-package projection of a group.
/// </summary>
public sealed class ExportedRole
{
    public ExportedRole()
    {
    }

    public ExportedRole(string id, string name)
    {
        Id = id;
        Name = name;
        // This constructor always sets Tenant to 1. The parameterless constructor leaves Tenant at
        // 0 and Name at null!, so callers using it set both themselves.
        Tenant = 1;
    }

    public int Tenant { get; set; }
    public string? Id { get; set; }
    public string Name { get; set; } = null!;

    public string? CategoryId { get; set; }

    public string? ParentId { get; set; }
    public string? Cid { get; set; }
    public bool Removed { get; set; }
}
