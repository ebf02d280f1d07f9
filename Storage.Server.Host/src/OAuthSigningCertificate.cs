// The signing certificate of the OAuth 2.0 / OpenID Connect server (004's OAuth20ServerService): that service reads one
// *.crt and one *.key file from the folders OAuth20:CertPath and OAuth20:KeyPath and refuses every token and the
// discovery document while they are unset. No certificate is handed out with the program, so the start makes a
// self-signed RSA one for this installation the first time, in the folder the settings name.

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Storage.Server.Host;

/// <summary>Points OAuth20:CertPath/KeyPath at absolute folders and fills an empty folder with a new signing pair.</summary>
public static class OAuthSigningCertificate
{
    private static readonly object Sync = new();

    /// <summary>
    /// Relative CertPath/KeyPath are taken beside the program (its base directory). When CertPath and KeyPath name one
    /// folder that does not exist yet, it is created with signing.crt and signing.key (PEM, RSA 2048, ten years).
    /// </summary>
    public static void Ensure(ConfigurationManager configuration)
    {
        var certPath = configuration["OAuth20:CertPath"];
        var keyPath = configuration["OAuth20:KeyPath"];
        if (string.IsNullOrWhiteSpace(certPath) || string.IsNullOrWhiteSpace(keyPath))
        {
            return;
        }

        certPath = Path.GetFullPath(certPath, AppContext.BaseDirectory);
        keyPath = Path.GetFullPath(keyPath, AppContext.BaseDirectory);
        configuration["OAuth20:CertPath"] = certPath;
        configuration["OAuth20:KeyPath"] = keyPath;
        if (certPath != keyPath)
        {
            return;
        }

        lock (Sync)
        {
            if (Directory.Exists(certPath))
            {
                return;
            }

            // Written aside and moved in whole, so that another start never sees a folder with half a pair.
            var draft = certPath + ".new-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(draft);
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=Storage Server OAuth signing", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            File.WriteAllText(Path.Combine(draft, "signing.crt"), certificate.ExportCertificatePem());
            File.WriteAllText(Path.Combine(draft, "signing.key"), rsa.ExportPkcs8PrivateKeyPem());
            try
            {
                Directory.Move(draft, certPath);
            }
            catch (IOException) when (Directory.Exists(certPath))
            {
                // Another start made it first: its pair is used.
                Directory.Delete(draft, true);
            }
        }
    }
}
