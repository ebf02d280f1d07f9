namespace Storage.Server.Contracts.Chat.V2;

/// <summary>
/// A user's disk quota and how much of it is used. Sizes are in bytes.
/// </summary>
public sealed class StorageQuotaModel
{
    /// <summary>
    /// Quota id; 0 when the user has no quota of its own.
    /// </summary>
    public long Id { get; set; }

    public string QuotaName { get; set; }

    public long QuotaSize { get; set; }

    public long UsingQuotaSize { get; set; }

    /// <summary>
    /// Used share of the quota in percent; kept under the old misspelt name for clients.
    /// </summary>
    public int FillProcentage { get; set; }

    /// <summary>
    /// Used share of the quota in percent.
    /// </summary>
    public int FillPercentage { get; set; }
}
