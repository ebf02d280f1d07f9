namespace Storage.Server.Services.Impl.Emails;

public sealed class EmailFolderLockItem(string key)
{
    public string Key { get; set; } = key;

    public bool IsBusy { get; set; }
}

public sealed class EmailFolderLockContainer
{
    private readonly Dictionary<string, EmailFolderLockItem> _collections = new(100);

    private readonly object _lock = new();

    /// <summary>
    /// If another call is already running for the same key, this call returns at once without
    /// running the action and without waiting for it.
    /// </summary>
    public void Run(string key, Action action)
    {
        ArgumentNullException.ThrowIfNull(action);

        var collection = GetOrAdd(key);

        // Check without locking for optimization
        if (collection.IsBusy)
        {
            return;
        }

        lock (collection)
        {
            if (collection.IsBusy)
            {
                return;
            }

            collection.IsBusy = true;

            try
            {
                action.Invoke();
                // The key's entry is removed only when the action succeeds. A later caller then
                // gets a new item with its own lock, which can overlap a caller still holding the
                // old one.
                Release(key);
            }
            finally
            {
                collection.IsBusy = false;
            }
        }
    }

    private EmailFolderLockItem GetOrAdd(string key)
    {
        EmailFolderLockItem? collection = null;

        // The dictionary is read here without _lock while other threads may write it under _lock.
        if (_collections.TryGetValue(key, out var current))
        {
            collection = current;
        }

        // DCL
        if (collection is null)
        {
            lock (_lock)
            {
                if (_collections.TryGetValue(key, out var currentCollection))
                {
                    collection = currentCollection;
                }
                else
                {
                    collection = new EmailFolderLockItem(key);
                    _collections[key] = collection;
                }
            }
        }

        return collection;
    }

    private void Release(string key)
    {
        lock (_lock)
        {
            _collections.Remove(key);
        }
    }
}
