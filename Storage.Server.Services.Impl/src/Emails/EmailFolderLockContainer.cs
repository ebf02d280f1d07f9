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

        lock (_lock)
        {
            collection = GetOrAdd(key);

            if (collection.IsBusy)
            {
                return;
            }

            collection.IsBusy = true;
        }

        try
        {
            action.Invoke();
            // The key's entry is removed only when the action succeeds. The busy state and the
            // entry change only under _lock, so a later caller never overlaps the running one.
            Release(key);
        }
        finally
        {
            lock (_lock)
            {
                collection.IsBusy = false;
            }
        }
    }

    private EmailFolderLockItem GetOrAdd(string key)
    {
        EmailFolderLockItem? collection = null;

        // The dictionary is read here under _lock, as other threads write it under _lock.
        lock (_lock)
        {
            if (_collections.TryGetValue(key, out var current))
            {
                collection = current;
            }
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
