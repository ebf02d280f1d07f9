/*
 * SSH settings for the Ssh integration kind: host, user, password, port, HasKey and HasPassword
 * flags, and a key pair as Base64 strings.
 */
namespace Storage.Server.Dal.Emails.Entities
{
    public sealed class SshEmailServerIntegrationSettings
    {
        public string Server { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public int Port { get; set; }
        public bool HasKey { get; set; }
        public bool HasPassword { get; set; }
        
        public string PrivateKeyBase64 { get; set; }
        public string PublicKeyBase64 { get; set; }
    }
}
