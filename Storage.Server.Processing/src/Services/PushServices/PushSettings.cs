/*
 * Push notification settings read once, in the constructor, from an optional pushsettings.json in
 * the current working directory. The values are copied into get-only properties, so although the
 * file source reloads on change, a built instance keeps the values it started with. If the file or
 * a key is missing, the string properties are null.
 */
using System.IO;
using Microsoft.Extensions.Configuration;
using Storage.Server.Services.Impl.Managers;

namespace Storage.Server.Processing.Services.PushServices
{
    public sealed class PushSettings: IPushSettings
    {
        public PushSettings()
        {
            var builder = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("pushsettings.json", optional: true,
                    reloadOnChange: true);
            var configuration = builder.Build();
            // A missing or unparsable value leaves IsOnlyProduction at its default of
            // false.
            IsOnlyProduction = bool.TryParse(configuration.GetSection("IsOnlyProduction").Value, out var isOnlyProduction) && isOnlyProduction;
            // GetSection never throws for an absent key; it returns a section whose Value is null,
            // so each missing setting simply stays null.
            PushCertsDirectoryPath = configuration.GetSection("PushCertsDirectoryPath").Value;
            GcmAuthorizationKey = configuration.GetSection("GcmAuthorizationKey").Value;
            GcmUrl = configuration.GetSection("GcmUrl").Value;
            VoIpCertificate = configuration.GetSection("VoIpCertificate").Value;
            VoIpCertificatePassword = configuration.GetSection("VoIpCertificatePassword").Value;
            SandboxCertificate = configuration.GetSection("SandboxCertificate").Value;
            SandboxCertificatePassword = configuration.GetSection("SandboxCertificatePassword").Value;
        }

        public bool IsOnlyProduction { get; }
        public string PushCertsDirectoryPath { get; }
        public string[] PushAndroidApplicationTypes { get; }
        public string GcmAuthorizationKey { get; }
        public string GcmUrl { get; }
        public string VoIpCertificate { get; }
        public string VoIpCertificatePassword { get; }
        public string SandboxCertificate { get; }
        public string SandboxCertificatePassword { get; }
    }
}
