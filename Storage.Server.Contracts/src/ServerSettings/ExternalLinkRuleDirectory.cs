namespace Storage.Server.Contracts.ServerSettings
{
    /// <summary>
    /// Directory to which an external link rule applies.
    /// </summary>
    public enum ExternalLinkRuleDirectory
    {
        None = 0,
        MyDocuments = 1,
        Rooms = 2,
		Common = 3,
        /// <summary>Family folders (004 DocumentService/DirectoryService of another version); a new value.</summary>
        Family = 4,
        /// <summary>Customer-wide shared folders (004 DocumentService/DirectoryService of another version); a new value.</summary>
        Shared = 5,
	}
}
