/*
 * Carries the body of a file upload policy request and turns it into the data-layer
 * FileUploadPolicy entity through ToPolicy, copying each field straight across.
 */
using Storage.Server.Dal.FileUploadPolicies;

namespace Storage.Server.Controllers.Models.V2;

public sealed class FileUploadPolicyRequest
{
    public int? CustomerId { get; set; }

    public string? Name { get; set; }

    public FileUploadPolicyMode Mode { get; set; }

    public string[]? Extensions { get; set; }

    public string[]? CustomExtensions { get; set; }

    public bool ManualMimeCheckEnabled { get; set; }

    public string[]? ManualMimeTypes { get; set; }

    public long Version { get; set; }

    /// <summary>
    /// The id defaults to 0, and a non-null customerId argument overrides the body's CustomerId.
    /// For example, ToPolicy(5, 3) yields Id 5 and CustomerId 3 whatever the request carried.
    /// </summary>
    public FileUploadPolicy ToPolicy(long id = 0, int? customerId = null) => new()
    {
        Id = id,
        CustomerId = customerId ?? CustomerId,
        Name = Name,
        Mode = Mode,
        Extensions = Extensions,
        CustomExtensions = CustomExtensions,
        ManualMimeCheckEnabled = ManualMimeCheckEnabled,
        ManualMimeTypes = ManualMimeTypes,
        Version = Version
    };
}
