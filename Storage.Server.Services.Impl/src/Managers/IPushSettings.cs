/*
 * Read-only push notification configuration. It groups the Android and GCM connection values with
 * certificate paths and passwords for VoIP and sandbox delivery, alongside a production-only
 * switch.
 */
namespace Storage.Server.Services.Impl.Managers
{
    public interface IPushSettings
    {
        bool IsOnlyProduction { get; }
        string PushCertsDirectoryPath { get; }
        string[] PushAndroidApplicationTypes { get; }
        string GcmAuthorizationKey { get; }
        string GcmUrl { get; }
        string VoIpCertificate { get; }
        string VoIpCertificatePassword { get; }
        string SandboxCertificate { get; }
        string SandboxCertificatePassword { get; }
    }
}
