namespace Storage.Server.Services.Encryption;

/// <summary>
/// Encrypted content failed its authentication or integrity check, or is cut short.
/// </summary>
public sealed class ContentCipherException : Exception
{
    public ContentCipherException(string message)
        : base(message)
    {
    }

    public ContentCipherException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
