/*
 * Keeps a pool of TCP folder-storage clients and routes file reads, writes, copies, moves,
 * existence checks and deletes through them, with a local copy path that returns early while
 * _useLocal is false. A thread started in the constructor builds the pool through Init. Every
 * second it probes clients idle for more than 60 seconds and fetches each storage named in
 * _ttlStorage from the factory. Public calls borrow a client with GetConnection, which marks it
 * busy under _sync, and Run or Execute release it in a finally block. Remote ids are strings built
 * from the numeric directory and file ids with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FileStorage.Contracts.Rest.Impl;
using FileStorage.Contracts.Rest.Impl.FileStorage;
using FileStorage.Core;
using Service.Registry.Common;
using Storage.Server.Services.FileStorages;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Services.Impl.FileStorages.Old;

public sealed class PersistFolderStorageService : IPersistFolderStorageService
{
    private readonly IServiceRegistryFactory _serviceRegistryFactory;
    private readonly ILogger _logger;
    private readonly IFolderLocalStorageFactory _factory;
    private readonly bool _useLocal;
    /// <summary>
    /// Stays null until Init adds the first client. Container selection in GetConnection and
    /// claiming in the keepalive loop both change IsBusy only while holding _sync.
    /// </summary>
    private List<TcpActionContainer>? _pool;
    private readonly Thread _thread;
    private readonly object _sync = new ();
    /// <summary>
    /// Loop flag for the connection thread; Dispose clears it, and the thread exits after its
    /// current one-second sleep.
    /// </summary>
    private bool _isRun;
    private IPersistFolderStorageService? _persistFolderStorageServiceImplementation;
    private readonly object _syncInit = new();
    /// <summary>
    /// Only the keys are read, by the keepalive loop; the timestamps stored in the constructor are
    /// never consulted.
    /// </summary>
    private readonly Dictionary<string, DateTime> _ttlStorage = new (10);

    public PersistFolderStorageService(IServiceRegistryFactory serviceRegistryFactory, ILogger<PersistFolderStorageService> logger, IFolderLocalStorageFactory factory)
    {
        _serviceRegistryFactory = serviceRegistryFactory;
        _logger = logger;
        _factory = factory;
        // Readonly and set to false here, so SaveLocal, DeleteLocal, GetLocalStream and
        // SetLocalStream all return at their first check.
        _useLocal = false;
        _isRun = true;
        _ttlStorage[FileStorageConsts.DocDefault] = DateTime.UtcNow;
        _ttlStorage[FileStorageConsts.Emails] = DateTime.UtcNow;
        _ttlStorage[FileStorageConsts.Avatar] = DateTime.UtcNow;
        // IsBehavior is not set, so this is a foreground thread that keeps looping until Dispose
        // clears _isRun.
        _thread = new Thread(CheckConnection);
        _thread.Start();
    }

    private void CheckConnection()
    {
        while (_isRun)
        {
            try
            {
                // Calling Init on every pass costs only a null check once the pool exists, and it
                // retries building the pool if an earlier pass threw.
                Init();

                // This lazy filter only preselects candidates. Each one is checked again under
                // _sync together with IsBusy, so a container a caller has just borrowed is
                // skipped.
                var list = _pool!.Where(IsExpire);
                foreach (var item in list)
                {
                    var claimed = false;
                    try
                    {
                        lock (_sync)
                        {
                            if (IsExpire(item) && !item.IsBusy)
                            {
                                item.IsBusy = true;
                                claimed = true;
                            }
                        }

                        if (claimed)
                        {
                            var service = item.Service;
                            {
                                // Resetting CallCount moves the probed client to the front of
                                // GetConnection's least-used ordering.
                                item.CallCount = 0;
                                // An existence query with placeholder arguments serves as a
                                // keepalive probe, and its result is ignored. If it throws,
                                // LastUse keeps its old value, the finally releases the container
                                // and the outer catch logs the error, ending this pass.
                                service.IsExists("1", "1", "");
                                item.LastUse = DateTime.UtcNow;
                            }
                        }
                    }
                    finally
                    {
                        if (claimed)
                        {
                            // Releasing in finally means a failed probe cannot leave the container
                            // marked busy, where GetConnection would never pick it again.
                            item.IsBusy = false;
                        }
                    }
                }

                foreach (var keyValuePair in _ttlStorage)
                {
                    _factory.Get(keyValuePair.Key);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{EMessage}", ex.Message);
            }

            Thread.Sleep(1000);
        }
    }

    /// <summary>
    /// For example, a container last used 61 seconds ago counts as expired, while one used 59
    /// seconds ago does not.
    /// </summary>
    private static bool IsExpire(TcpActionContainer x)
    {
        return x.LastUse < DateTime.UtcNow.AddSeconds(-60);
    }

    /// <summary>
    /// Builds count clients (30 by default) only once; the second null check under _syncInit stops
    /// concurrent callers from building two pools. _pool becomes non-null when the first client is
    /// added, so GetConnection can lend clients before all count of them exist.
    /// </summary>
    private void Init(int count = 30)
    {
        if (_pool == null)
        {
            lock (_syncInit)
            {
                if (_pool == null!)
                {
                    for (var i = 0; i < count; i++)
                    {
                        var restService = _serviceRegistryFactory.CreateTcp<ITcpFolderStorageService, TcpFolderStorageService>();
                        var item = new TcpActionContainer(restService);
                        lock (_sync)
                        {
                            if (_pool == null!)
                            {
                                _pool = new List<TcpActionContainer>();
                            }

                            _pool.Add(item); 
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Borrows a client, runs the action, records LastUse only when the action succeeds, and always
    /// clears IsBusy so the client returns to the pool.
    /// </summary>
    private void Run(Action<ITcpFolderStorageService> action)
    {
        var connection = GetConnection();
        if (connection == null)
        {
            throw new InvalidOperationException("Connection to fs does not established");
        }

        try
        {
            action(connection.Service);
            connection.LastUse = DateTime.UtcNow;
        }
        finally
        {
            connection.IsBusy = false;
        }
    }

    /// <summary>
    /// Same borrowing pattern as Run, but returns the function's value; an exception propagates
    /// after the client is released.
    /// </summary>
    private TValue Execute<TValue>(Func<ITcpFolderStorageService, TValue> func)
    {
        var connection = GetConnection();
        if (connection == null)
        {
            throw new InvalidOperationException("Connection to fs does not established");
        }

        try
        {
            var value = func(connection.Service);
            connection.LastUse = DateTime.UtcNow;
            return value;
        }
        finally
        {
            connection.IsBusy = false;
        }
    }
    
    /// <summary>
    /// Waits for a non-empty pool by sleeping 1 ms up to 1000 times, returning null if it never
    /// appears; Run and Execute turn that null into InvalidOperationException. Under _sync it then
    /// picks the free client with the lowest CallCount. For example, with counts 3, 1 (busy) and 2,
    /// the client with count 2 is chosen. When every client is busy a new one is created and added,
    /// so the pool grows with concurrent demand.
    /// </summary>
    private TcpActionContainer? GetConnection()
    {
        var count = 0;
        while (_pool == null || _pool.Count == 0)
        {
            Thread.Sleep(1);
            count++;
            if (count > 1000)
            {
                return null;
            }
        }

        TcpActionContainer? connection;
        lock (_sync)
        {
            // OrderBy is a stable sort, so among equal call counts the earliest container in the
            // list wins.
            connection = _pool.OrderBy(x => x.CallCount).FirstOrDefault(x => !x.IsBusy);
            if (connection == null)
            {
                var restService = _serviceRegistryFactory.CreateTcp<ITcpFolderStorageService, TcpFolderStorageService>();
                connection = new TcpActionContainer(restService);
                _pool.Add(connection);
            }

            connection.CallCount++;
            connection.IsBusy = true;
            connection.LastUse = DateTime.UtcNow;
        }

        return connection;
    }
    
    public Task SyncFileAsync(UserTask task, FolderOriginalData folderOriginalData, Stream fileStream)
    {
        throw new NotSupportedException();
    }

    public string GetFullFileName(long directoryId, long fileId, string? storageName = null)
    {
        return string.Empty;
    }

    /// <summary>
    /// The copy is written through Save to the target from CloneToDirectory, and the source is
    /// deleted only after Save returns, so a failing Save keeps the original. When no source stream
    /// is found, nothing changes and an empty string is returned.
    /// </summary>
    public string Move(PersistFolderStorageRequest request)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));

        using var stream = GetStream(request.DirectoryId, request.FileId, request.StorageName);
        if (stream != null)
        {
            stream.Position = 0;
            var moveRequest = request.CloneToDirectory();
            moveRequest.Stream = stream;
            var result = Save(moveRequest);
            Delete(request.DirectoryId, request.FileId, request.StorageName);
            return result;
        }

        return string.Empty;
    }

    public string Copy(PersistFolderStorageRequest request)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));

        using var stream = GetStream(request.DirectoryId, request.FileId, request.StorageName);
        if (stream == null)
        {
            return string.Empty;
        }

        stream.Position = 0;
        var storageRequest = request.CloneToDirectory();
        storageRequest.Stream = stream;

        return Save(storageRequest);
    }

    /// <summary>
    /// The returned value is the id the remote store reports for the file id before the write, not
    /// a value produced by Write. Each Write receives a fresh Guid string as its last argument.
    /// </summary>
    public string Save(PersistFolderStorageRequest request)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));

        var externalFileId = request.FileId.ToString(CultureInfo.InvariantCulture);
        var sync = Execute(client => client.GetIdByExternal(externalFileId));

        SaveLocal(request);
        
        Run(c => c.Write(request.DirectoryId.ToString(CultureInfo.InvariantCulture), externalFileId, request.StorageName, request.Stream, Guid.NewGuid().ToString()));

        return sync;
    }
    
    /// <summary>
    /// Returns null when neither local nor remote storage yields a stream. A MemoryStream is
    /// converted to an array directly; any other stream is first copied into a new MemoryStream.
    /// </summary>
    public byte[] Get(long directoryId, long fileId, string? storageName = null)
    {
        var stream = GetStream(directoryId, fileId, storageName);
        if (stream == null)
        {
            return null!;
        }

        if (stream is not MemoryStream memoryStream)
        {
            memoryStream = new MemoryStream();

            stream!.CopyTo(memoryStream);
        }

        memoryStream.Position = 0;
        stream.Seek(0, SeekOrigin.Begin);

        return memoryStream.ToArray();
    }

    public string GetId(long internalId)
    {
        var clientId = Execute(c => c.GetIdByExternal(internalId.ToString(CultureInfo.InvariantCulture)));
        return clientId;
    }

    /// <summary>
    /// Tries the local copy first, then the remote store. A remote hit calls GetFolderStorageInfo,
    /// which makes two more remote GetIdByExternal calls before SetLocalStream is reached, even
    /// while local storage is off.
    /// </summary>
    public Stream? GetStream(long directoryId, long fileId, string? storageName = null)
    {
        var stream = GetLocalStream(directoryId, fileId, storageName);
        
        if (stream == null)
        {
            stream = Execute(c => c.GetStream(directoryId.ToString(CultureInfo.InvariantCulture),
                fileId.ToString(CultureInfo.InvariantCulture), storageName!));
            if (stream != null)
            {
                var storageInfo = GetFolderStorageInfo(directoryId, fileId, storageName!);

                SetLocalStream(storageName!, stream, storageInfo);
            }
        }

        return stream;
    }

    /// <summary>
    /// All work, including the remote fetch, runs synchronously before an already completed task is
    /// returned.
    /// </summary>
    public Task<Stream?> GetStreamAsync(long directoryId, long fileId, CancellationToken cancellationToken, string? storageName = null)
    {
        var stream = GetLocalStream(directoryId, fileId, storageName);
        if (stream == null)
        {
            stream = Execute(c => c.GetStream(directoryId.ToString(CultureInfo.InvariantCulture),
                fileId.ToString(CultureInfo.InvariantCulture), storageName!));
            if (stream != null)
            {
                var storageInfo = GetFolderStorageInfo(directoryId, fileId, storageName!);

                SetLocalStream(storageName!, stream, storageInfo);
            }
        }

        return Task.FromResult(stream);
    }

    public bool IsExists(long directoryId, long fileId, string? storageName = null)
    {
        var isExist = Execute(
            c => c.IsExists(directoryId.ToString(CultureInfo.InvariantCulture), fileId.ToString(CultureInfo.InvariantCulture), storageName!));
        return isExist;
    }

    /// <summary>
    /// The local copy is removed first; the result is the remote delete's outcome.
    /// </summary>
    public bool Delete(long directoryId, long fileId, string? storageName = null)
    {
        DeleteLocal(directoryId, fileId, storageName);
        var result = Execute(c => c.Delete(directoryId.ToString(CultureInfo.InvariantCulture), fileId.ToString(CultureInfo.InvariantCulture), storageName));
        return result;
    }
    
    private void SaveLocal(PersistFolderStorageRequest request)
    {
        if (!_useLocal || request.SkipSaveLocalStorage)
        {
            return;
        }
        
        var localStorage = _factory.Create(request.StorageName);
        var storageInfo = GetFolderStorageInfo(request);
        if (localStorage.Exists(storageInfo))
        {
            localStorage.Delete(storageInfo);
        }

        request.Stream!.Position = 0;
        localStorage.Save(request.Stream, storageInfo);
    }

    private FolderStorageInfo GetFolderStorageInfo(PersistFolderStorageRequest request)
    {
        return GetFolderStorageInfo(request.DirectoryId, request.FileId, request.StorageName!);
    }

    private void DeleteLocal(long directoryId, long fileId, string? storageName)
    {
        if (!_useLocal)
        {
            return;
        }
        
        var storageInfo = GetFolderStorageInfo(directoryId, fileId, storageName!);
        var localStorage = _factory.Create(storageName);
        if (localStorage.Exists(storageInfo))
        {
            localStorage.Delete(storageInfo);
        }
    }

    /// <summary>
    /// Each of the two ids is resolved through a separate remote GetIdByExternal call, each on its
    /// own borrowed connection.
    /// </summary>
    private FolderStorageInfo GetFolderStorageInfo(long directoryId, long fileId, string storageName)
    {
        return new FolderStorageInfo
        {
            FileId = Execute(c =>
                c.GetIdByExternal(fileId.ToString(CultureInfo.InvariantCulture))),
            FolderId = Execute(c =>
                c.GetIdByExternal(directoryId.ToString(CultureInfo.InvariantCulture))),
            StorageName = storageName
        };
    }

    /// <summary>
    /// When enabled, a local copy is served only if its size equals the remote GetSize. A copy
    /// whose size differs is deleted, with failures logged, and null is returned so the caller
    /// fetches from the remote store.
    /// </summary>
    private Stream? GetLocalStream(long directoryId, long fileId, string? storageName)
    {
        if (!_useLocal)
        {
            return null;
        }
        
        var storage = _factory.Create(storageName);
        var storageInfo = GetFolderStorageInfo(directoryId, fileId, storageName!);
        var size = Execute(c =>
            c.GetSize(directoryId.ToString(CultureInfo.InvariantCulture), fileId.ToString(CultureInfo.InvariantCulture), storageName!));
        if (storage.Exists(storageInfo))
        {
            if (storage.GetSize(storageInfo) != size)
            {
                try
                {
                    storage.Delete(storageInfo);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "{ExMessage}", e.Message);
                }
            }
            else
            {
                var storageValue = storage.Get(storageInfo);
                var data = storageValue.Stream;
                if (data != null)
                {
                    return data;
                }            
            }
        }

        return null;
    }
    
    private void SetLocalStream(string? storageName, Stream stream, FolderStorageInfo folderStorageInfo)
    {
        if (!_useLocal)
        {
            return;
        }
        
        if (stream != null)
        {
            var localStorage = _factory.Create(storageName);
            if (localStorage.Exists(folderStorageInfo))
            {
                localStorage.Delete(folderStorageInfo);
            }

            // The stream is rewound before saving and again afterwards, so the caller receives it
            // positioned at its start.
            stream.Seek(0, SeekOrigin.Begin);
            localStorage.Save(stream, folderStorageInfo);
            stream.Seek(0, SeekOrigin.Begin);
        }
    }

    public void Dispose()
    {
        _isRun = false;
    }

    public bool IsEncryptionEnabled => _persistFolderStorageServiceImplementation!.IsEncryptionEnabled;
    public long? StorageId => _persistFolderStorageServiceImplementation!.StorageId;
}
