namespace Storage.Server.Services.SearchServices.Enitites
{
    /// <summary>
    /// Contact search: text, and optionally a department and an organisation whose matches widen
    /// the result.
    /// </summary>
    public sealed class SearchContactsServiceRequest
    {
        /// <summary>
        /// Text to search for.
        /// </summary>
        public string Query { get; set; }

        /// <summary>
        /// Kind of the searching user; chooses the search index.
        /// </summary>
        public int CurrentUserType { get; set; }

        /// <summary>
        /// Department to search for as well.
        /// </summary>
        public string Department { get; set; }

        /// <summary>
        /// Organisation to search for as well.
        /// </summary>
        public string Organization { get; set; }
    }
}
