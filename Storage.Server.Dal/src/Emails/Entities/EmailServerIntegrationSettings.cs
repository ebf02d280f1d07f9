/*
 * Groups the optional Smtp, Ssh and Api settings of a server integration, with a Type that falls
 * back to whichever of Ssh or Api is present.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Dal.Emails.Entities
{
    public sealed class EmailServerIntegrationSettings
    {
        public EmailServerIntegrationSmtp Smtp { get; set; }
        public SshEmailServerIntegrationSettings Ssh { get; set; }
        public ApiEmailServerIntegrationSettings Api { get; set; }

        private EmailServerIntegrationType _type;

        public EmailServerIntegrationType Type
        {
            get
            {
                // While _type is None, the getter infers a value and stores it. Ssh wins over Api
                // when both are set, Smtp never counts, and with neither set it stays None.
                if(_type == EmailServerIntegrationType.None && Ssh != null)
                    _type = EmailServerIntegrationType.Ssh;
                if(_type == EmailServerIntegrationType.None && Api != null)
                    _type = EmailServerIntegrationType.Api;

                return _type;
            }
            set => _type = value;
        }

        public EmailServerIntegrationSettings()
        {
        }
    }
}
