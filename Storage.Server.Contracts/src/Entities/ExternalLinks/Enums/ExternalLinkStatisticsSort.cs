namespace Storage.Server.Contracts.Entities.ExternalLinks.Enums
{
    /// <summary>
    /// Timestamp is 0 and is the default sort key.
    /// </summary>
    public enum ExternalLinkStatisticsSort
    {
        Timestamp = 0,

        ExpirationDate = 1,

        LastAccessDate = 2,

        IsEnabled = 3,

        /// <summary>Link creation date; the same as Timestamp.</summary>
        ExternalLinkCreateDate = Timestamp
    }
}
