namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Application error codes of managing e-mail accounts, sent as the ErrorCodes of an ApiException; the client
    /// shows its own localized text for each.
    /// </summary>
    public static class ManageEmailRules
    {
        /// <summary>The address does not exist or its name is taken.</summary>
        public const int EmailUserNameExists = 54011;

        /// <summary>The address is not valid or not the user's.</summary>
        public const int InvalidEmail = 54016;

        /// <summary>The mail server refused the request.</summary>
        public const int EmailSshAuthError = 54017;

        /// <summary>The mail server integration is not set up.</summary>
        public const int ImapConnetionNotSetup = 54020;

        /// <summary>The login or password of the address is wrong.</summary>
        public const int EmailLoginPasswordWrong = 54026;
    }
}
