
namespace Storage.Server.Services.Emails
{
    /// <summary>
    /// Invalid is kept apart from NotExists for values that are not addresses.
    /// </summary>
    public enum EmailExistsStatus
    {
        None = 0,
        Exists = 1,
        NotExists = 2,
        Invalid = 3,
        /// <summary> The mailbox has no server integration set up; the next free value (004 ApiEmailServerIntegrationService) </summary>
        NoServerIntegrationSetting = 4,
        /// <summary> The mail server answered with a gateway fault; the next free value (004 EmailService.ImapMoveAndSave) </summary>
        BadGatewayFault = 5
    }
}
