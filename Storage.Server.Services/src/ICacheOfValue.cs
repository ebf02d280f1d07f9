namespace Storage.Server.Services
{
    /// <summary>
    /// Cache keyed by string.
    /// </summary>
    public interface ICache<TValue> : ICache<string, TValue>
    {
    }
}
