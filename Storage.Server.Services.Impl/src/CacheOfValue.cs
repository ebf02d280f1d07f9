namespace Storage.Server.Services.Impl;

/// <summary>
/// Основной класс работы с кэшем
/// </summary>
public class Cache<TValue> : Cache<string, TValue>, ICache<TValue>
    where TValue : class
{
    public Cache()
    {
    }

    public Cache(int seconds) : base(seconds)
    {
    }
}
