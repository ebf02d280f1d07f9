namespace Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Reason where capacity was obtained.
    /// </summary>
    public enum ProjectCapacityReason
    {
        /// <summary>
        /// Source from which a capacity value was taken.
        /// </summary>
        Default = 0,
        Position = 1,
        Member = 2,
        Unmatched = 3,
        Sprint = 4
    }
}
