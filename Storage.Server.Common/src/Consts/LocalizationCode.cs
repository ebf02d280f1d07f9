namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Application error codes of profiles, sent as the ErrorCodes of an ApiException; the client
    /// shows its own localized text for each.
    /// </summary>
    public enum LocalizationCode
    {
        /// <summary>The current user has no right to the operation.</summary>
        NoRights = 51006,

        /// <summary>A required value is empty.</summary>
        EmptyParameter = 51012,

        /// <summary>Users can not delete or block themselves.</summary>
        SkipDeleteOrBlockCurrentUser = 51031,

        /// <summary>The super administrator can not be deleted.</summary>
        SkipDelSuperAdminUser = 51032,

        /// <summary>No external storage is set up.</summary>
        ExternalStorageNotConfigured = 55039
    }
}
