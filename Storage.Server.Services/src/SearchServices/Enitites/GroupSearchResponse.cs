namespace Storage.Server.Services.SearchServices.Enitites
{
    /// <summary>
    /// One found item of a combined search: what it is and the item itself.
    /// </summary>
    public sealed class GroupSearchResponse
    {
        /// <summary>
        /// Kind of item.
        /// </summary>
        public GroupSearchType Type { get; set; }

        /// <summary>
        /// The item (a user or a role model).
        /// </summary>
        public object Data { get; set; }
    }
}
