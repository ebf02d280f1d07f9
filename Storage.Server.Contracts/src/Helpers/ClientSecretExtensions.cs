namespace Storage.Server.Contracts.Helpers;

/// <summary>
/// Extension form of <see cref="ClientSecretHasher.ToStored(string)"/>, as the repositories call it.
/// </summary>
public static class ClientSecretExtensions
{
    /// <summary>
    /// The value to store for a client secret: empty and already hashed values as they are, others hashed.
    /// </summary>
    public static string ToStored(this string secret)
    {
        return ClientSecretHasher.ToStored(secret);
    }
}
