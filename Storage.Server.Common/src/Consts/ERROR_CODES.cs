namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Application error codes of user data migration, sent as the ErrorCodes of an ApiException; the client
    /// shows its own localized text for each.
    /// </summary>
    public static class ERROR_CODES
    {
        /// <summary>The object does not exist.</summary>
        public const int ObjectNotFound = 51001;

        /// <summary>The current user has no right to the operation.</summary>
        public const int NoRights = 51006;

        /// <summary>A required value is empty.</summary>
        public const int EmptyParameter = 51012;
    }
}
