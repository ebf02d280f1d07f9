namespace Storage.Server.Dal.FlexibleTables.Entites
{
    /// <summary>
    /// Which tables besides the user's own a flexible table query returns.
    /// </summary>
    public enum FlexibleTableRequestIncludeAcccessType
    {
        /// <summary>
        /// Own tables and tables shared with the user directly.
        /// </summary>
        WithDirectAccesses = 0,

        /// <summary>
        /// Only the user's own tables.
        /// </summary>
        OnlyOwner = 1,

        /// <summary>
        /// Own tables, direct shares and tables reached through a project.
        /// </summary>
        WithAllAccesses = 2
    }
}
