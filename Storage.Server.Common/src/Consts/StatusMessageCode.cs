namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Application error codes of file groups, upload policies and invitations, sent as the ErrorCodes of an ApiException; the client
    /// shows its own localized text for each.
    /// </summary>
    public static class StatusMessageCode
    {
        /// <summary>The current user has no right to the operation.</summary>
        public const int NoRights = 51006;

        /// <summary>A required value is empty.</summary>
        public const int EmptyParameter = 51012;

        /// <summary>No upload policy was given.</summary>
        public const int PolicyNotSpecified = 55040;

        /// <summary>The same upload policy was given twice.</summary>
        public const int DuplicatePolicyRequestInvalid = 55041;
    }
}
