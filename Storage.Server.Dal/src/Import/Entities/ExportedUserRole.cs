namespace Storage.Server.Dal.Import.Entities;

/// <summary>
/// Export-package projection of a user-to-group membership.
/// </summary>
public sealed class ExportedUserRole
{
    public int Tenant { get; set; }

    public string UserId { get; set; }

    public string GroupId { get; set; }

    /// <summary>
    /// Removed keeps a membership row in the export even after it is marked deleted.
    /// </summary>
    public bool Removed { get; set; }
}
