namespace Storage.Server.Services.Encryption;

/// <summary>
/// The key a content is encrypted or decrypted with is not available.
/// </summary>
public sealed class KeyProviderException : Exception
{
    public KeyProviderException(string message)
        : base(message)
    {
    }

    public KeyProviderException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
