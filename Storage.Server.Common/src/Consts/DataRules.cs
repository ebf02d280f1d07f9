using Storage.Server.Common.LocalizationErrors;

namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Application error codes of access to data, sent as the ErrorCodes of an ApiException.
    /// </summary>
    public static class DataRules
    {
        /// <summary>The user has no rights to the entity (for a mailbox: ApiErrors.EmailAccessDenied).</summary>
        public const int DontHaveRightsForToken = ApiErrors.EmailAccessDenied;
    }
}
