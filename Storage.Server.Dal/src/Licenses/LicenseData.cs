/*
 * Stores one issued license: the customer and owner, the installation and machine details, the
 * product type and version, the file name with its Data content, and its code, optional key,
 * connection count and status.
 */
namespace Storage.Server.Dal.Licenses;

/// <summary>Issued license.</summary>
public sealed class LicenseData
{
    public int CustomerId { get; set; }

    public long Id { get; set; }

    public long OwnerId { get; set; }

    public string InstallationGuid { get; set; }

    public string MachineHostname { get; set; }

    public string? MachineId { get; set; }

    public string MachineIp { get; set; }

    public string OperatingSystem { get; set; }

    public string ProductType { get; set; }

    public string ProductVersion { get; set; }

    public string? SubscriptionId { get; set; }

    public string FileName { get; set; }

    public string Data { get; set; }

    public string? GroupId { get; set; }

    /// <summary>
    /// StartDate and EndDate are both nullable, so a license row may have neither bound set.
    /// </summary>
    public DateTime? StartDate { get; set; }

    public DateTime? EndDate { get; set; }

    public string Code { get; set; }

    public string? Key { get; set; }

    public int Connections { get; set; }

    public LicenseStatus Status { get; set; }

    public DateTime? Timestamp { get; set; }
}
