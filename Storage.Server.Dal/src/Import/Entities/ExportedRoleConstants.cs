namespace Storage.Server.Dal.Import.Entities;

/// <summary>
/// The earlier server's built-in groups, which it keeps in code rather than in its group table: the
/// repository hands out these very instances for them, so the export compares roles with them by
/// reference and rights subjects with their ids. No file gives the earlier server's own ids for them: these are
/// the ids that the data files of the CommunityServerRepository stand-in use for the three groups.
/// </summary>
public static class ExportedRoleConstants
{
    /// <summary> The administrators of the earlier server. </summary>
    public static readonly ExportedRole Admin = new("685cb484-b69d-48b1-ac43-a02a3301fc0b", "Administrators");

    /// <summary> Every user of the earlier server. </summary>
    public static readonly ExportedRole Everyone = new("041e31eb-f9c5-45e2-8c53-bc80421a2024", "Everyone");

    /// <summary> The guests (visitors) of the earlier server. </summary>
    public static readonly ExportedRole Visitor = new("8b61df10-c3dd-4094-bbbf-b0d88cbb0a53", "Visitors");

    /// <summary> The three built-in groups. </summary>
    public static readonly IReadOnlyList<ExportedRole> All = new[] { Admin, Everyone, Visitor };
}
