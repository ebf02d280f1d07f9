namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Messages of the mail-server errors that the commands raise: the name of the error, which the client
    /// localizes, as the services send the same errors ("NotFoundEmailServer", "SetupEmailSshIntegration").
    /// </summary>
    public static class GlobalResources
    {
        public const string NotFoundEmailServer = "NotFoundEmailServer";

        public const string SetupEmailSshIntegration = "SetupEmailSshIntegration";
    }
}
