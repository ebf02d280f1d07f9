/*
 * Records one license code for a customer and owner, with its product type, usage count and
 * available activations, a nullable Timestamp and ErrorMessage, and a Success flag.
 */
namespace Storage.Server.Dal.Licenses;

/// <summary>License code keyed by <see cref="Code"/>.</summary>
public sealed class LicenseCode
{
    public long Id { get; set; }

    public int CustomerId { get; set; }

    public int UsageCount { get; set; }

    public int AvailableActivations { get; set; }

    public long OwnerId { get; set; }

    public string ProductType { get; set; }

    public string Code { get; set; }

    public DateTime? Timestamp { get; set; }
    public string? ErrorMessage { get; set; }

    public bool Success { get; set; }
}
