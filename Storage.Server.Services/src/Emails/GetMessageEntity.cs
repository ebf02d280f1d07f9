/*
 * Pairs a message settings type and an email address with an untyped array of parameters.
 */
namespace Storage.Server.Services.Emails
{
    public class GetMessageEntity
    {
        public Storage.Server.Common.MessageSettingsTypeEnum Type { get; set; }
        public string Email { get; set; }
        public object[] Param { get; set; }
    }
}
