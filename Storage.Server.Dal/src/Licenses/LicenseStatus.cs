namespace Storage.Server.Dal.Licenses;

/// <summary>
/// State of an installed licence, stored as an integer in the "Status" column.
/// </summary>
public enum LicenseStatus
{
    Disable = 0,
    Active = 1
}
