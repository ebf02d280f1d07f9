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
	}
}
