namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Application error codes of user information, sent as the ErrorCodes of an ApiException; the client
    /// shows its own localized text for each.
    /// </summary>
    public static class UserInfoErrorCode
    {
        /// <summary>The current user has no right to the operation.</summary>
        public const int NoRights = 51006;

        /// <summary>The users belong to different subdivisions.</summary>
        public const int DiffSubdivErr = 51030;

        /// <summary>The server settings or filters are not valid.</summary>
        public const int ServerError = 54017;
    }
}
