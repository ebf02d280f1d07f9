using Storage.Server.Common.LocalizationErrors;

namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Application error codes of linking incoming e-mail accounts, sent as the ErrorCodes of an ApiException
    /// (the same codes as ApiErrors, which the other pieces of EmailService throw for these cases).
    /// </summary>
    public static class IncomingEmailsRules
    {
        /// <summary>The mailbox owner does not exist.</summary>
        public const int UserIsNotExists = ApiErrors.UserIsNotExists;

        /// <summary>No mail server is found for the address or id.</summary>
        public const int NotFoundServer = ApiErrors.NotFoundEmailServer;
    }
}
