/*
 * Settings for the OAuth 2.0 server: the signing certificate file and password, the certificate
 * and key paths, and the access and refresh token expirations as integers.
 */
namespace Storage.Server.Services.Impl.Auth;

public interface IOAuth20ServerSettings
{
    string SigningCertificatePassword { get; }

    string SigningCertificateFile { get; }

    int AccessTokenExpiration { get; }
    
    int RefreshTokenExpiration { get; }
    
    string CertPath { get;}
    
    string KeyPath { get;}
}
