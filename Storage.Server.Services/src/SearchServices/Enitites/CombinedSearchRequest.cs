namespace Storage.Server.Services.SearchServices.Enitites
{
    /// <summary>
    /// Search across users and roles at once.
    /// </summary>
    public sealed class CombinedSearchRequest
    {
        /// <summary>
        /// Text names contain.
        /// </summary>
        public string Like { get; set; }

        /// <summary>
        /// Roles are filtered by the user's access instead of the roles.read right.
        /// </summary>
        public bool ByAccess { get; set; }
    }
}
