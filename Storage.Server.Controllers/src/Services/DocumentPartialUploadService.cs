/*
 * Collects uploads sent in parts into temporary files under a "batches" folder, with one folder
 * per session and one file per hashed file name. Once the declared size is reached, the assembled
 * stream goes to a caller callback. Open part files are tracked as containers in a dictionary
 * guarded by _sync, and each container's own Sync lock serialises writes, completion and cleanup
 * of that file. DeleteFile marks a container completed, closes its stream and removes the file,
 * after which writes to it are rejected as conflicts. A background sweep, started at most once per
 * CleanupInterval from the constructor and from GetPath, removes parts left untouched past
 * StaleUploadAge.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Services.Entities;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Services.Impl.Helpers;
using FileStorage.Contracts.Rest.Impl.FileStorage;

namespace Storage.Server.Controllers.Services;

public sealed class DocumentPartialUploadService : IDocumentPartialUploadService
{
    /// <summary>
    /// Частичная сессия, оставленная без завершения: её можно возобновить в любой момент, но на диске она
    /// не держится вечно - старше этого возраста её забирает фоновая очистка.
    /// </summary>
    public static readonly TimeSpan StaleUploadAge = TimeSpan.FromHours(24);

    /// <summary>
    /// Minimum spacing between background sweeps started by TryCleanup.
    /// </summary>
    private static readonly TimeSpan CleanupInterval = TimeSpan.FromHours(1);

    private readonly string _dirTemp;

    /// Момент следующей фоновой очистки.
    private long _nextCleanupTicks;
    private readonly object _sync = new();
    /// <summary>
    /// Keyed by full temp path. An entry exists only while a part is open in this process, and
    /// DeleteFile removes it.
    /// </summary>
    private readonly Dictionary<string, DocumentPartialContainer> _files = [];

    public DocumentPartialUploadService()
    {
        _dirTemp = Path.Combine(TempFileHelpers.GetTempDir(), "batches");
        if (!Directory.Exists(_dirTemp))
            Directory.CreateDirectory(_dirTemp);

        // Because the next-cleanup time starts at zero, this sweep runs at startup. Parts left by
        // an earlier process have no container and are deleted outright once stale.
        TryCleanup();
    }

    /// <summary>
    /// Удаляет временные части, не обновлённые дольше <paramref name="maxAge"/>.
    /// Части сессий текущего процесса удаляются только под блокировкой контейнера;
    /// занятые записью и уже завершённые контейнеры пропускаются.
    /// </summary>
    public int CleanupStale(TimeSpan maxAge)
    {
        var deleted = 0;
        // A file last written at or before this moment is stale. For example, with a 24-hour age,
        // a part written 25 hours ago is removed.
        var boundary = DateTime.UtcNow - maxAge;

        try
        {
            foreach (var sessionDir in Directory.EnumerateDirectories(_dirTemp))
            {
                foreach (var file in Directory.EnumerateFiles(sessionDir))
                {
                    try
                    {
                        if (File.GetLastWriteTimeUtc(file) > boundary)
                        {
                            continue;
                        }

                        DocumentPartialContainer container;
                        lock (_sync)
                        {
                            _files.TryGetValue(file, out container);
                        }

                        // A file without a container belongs to no open upload in this process, so
                        // it is deleted without locking.
                        if (container == null)
                        {
                            File.Delete(file);
                            deleted++;
                            continue;
                        }

                        // A busy container is skipped rather than waited on, so the sweep never
                        // blocks an active write.
                        if (!Monitor.TryEnter(container.Sync))
                        {
                            continue;
                        }

                        try
                        {
                            // Rechecked under the lock, because a write may have touched the file
                            // or completed the container after the first check.
                            if (container.Completed || File.GetLastWriteTimeUtc(file) > boundary)
                            {
                                continue;
                            }

                            DeleteFile(container);
                            deleted++;
                        }
                        finally
                        {
                            Monitor.Exit(container.Sync);
                        }
                    }
                    catch
                    {
                        // Файл могли удалить гонкой GetPath/DeleteFile - следующий прогон очистит остальное.
                    }
                }

                try
                {
                    // An empty session folder is removed only if it was also created before the
                    // boundary. A fresh folder waiting for its first part therefore survives.
                    if (Directory.GetCreationTimeUtc(sessionDir) <= boundary
                        && !Directory.EnumerateFileSystemEntries(sessionDir).Any())
                    {
                        Directory.Delete(sessionDir);
                    }
                }
                catch
                {
                    // Папку успели заполнить или убрать - не критично.
                }
            }
        }
        catch
        {
            // Временная папка исчезла - очищать нечего.
        }

        return deleted;
    }

    private void TryCleanup()
    {
        var now = DateTime.UtcNow.Ticks;
        var next = Interlocked.Read(ref _nextCleanupTicks);
        // The compare-exchange lets only one caller move the next-cleanup time forward, so
        // concurrent callers start at most one sweep per interval.
        if (now < next || Interlocked.CompareExchange(ref _nextCleanupTicks, now + CleanupInterval.Ticks, next) != next)
        {
            return;
        }

        // The sweep runs on the thread pool and its count is discarded.
        _ = Task.Run(() => CleanupStale(StaleUploadAge));
    }

    public bool IsExists(string session, string fileName)
    {
        return File.Exists(GetPath(session, fileName));
    }

    /// <summary>
    /// Writes under the container lock. The call completes only when the file holds exactly size
    /// bytes and this write ended at size. The stream is then flushed, rewound and passed to
    /// action, and the part is deleted afterwards even if action throws. Growing past size deletes
    /// the part and rejects the request. The caller's stream is closed here only when it is a
    /// FileStream.
    /// </summary>
    public bool WriteBatch(string session, string fileName, Stream from, long size, long? offset, Action<Stream> action)
    {
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(action);

        var path = GetPath(session, fileName);
        var fileContainer = GetContainer(path);

        lock (fileContainer.Sync)
        {
            if (fileContainer.Completed)
            {
                throw new ApiException(ApiStatusCode.CONFLICT,
                    $"Upload session is already completed fileName:{fileName}", new {uploadedSize = 0L});
            }

            var fileStream = fileContainer.Stream;

            // Without an offset the data is appended. With one, it overwrites from that point, so
            // offset 0 on a 500-byte part restarts the upload.
            fileStream.Position = GetWritePosition(fileStream.Length, offset, fileName);
            from.CopyTo(fileStream);
            if (from is FileStream)
            {
                from.Close();
            }

            var uploaded = fileStream.Length;
            if (uploaded > size)
            {
                DeleteFile(fileContainer);

                throw new ApiException(ApiStatusCode.ERR_INVALID_INPUT,
                    $"File size out of range fileName:{fileName}; {uploaded}>{size}");
            }

            // Length can equal size while a write from a lower offset stops short of it, so both
            // conditions are checked.
            var isCompleted = uploaded == size && fileStream.Position == size;
            if (isCompleted)
            {
                fileStream.Flush(true);
                fileStream.Position = 0;
                try
                {
                    action(fileStream);
                }
                finally
                {
                    DeleteFile(fileContainer);
                }
            }

            return isCompleted;
        }
    }

    /// <summary>
    /// The offset may equal the uploaded size, which is a plain append, or be smaller, which is a
    /// resend. A negative offset, or one beyond the current length, is a conflict, and the error
    /// payload carries the current size.
    /// </summary>
    private static long GetWritePosition(long uploaded, long? offset, string fileName)
    {
        if (!offset.HasValue)
        {
            return uploaded;
        }

        if (offset.Value < 0 || offset.Value > uploaded)
        {
            throw new ApiException(ApiStatusCode.CONFLICT,
                $"Upload offset {offset.Value} does not match uploaded size {uploaded} fileName:{fileName}",
                new {uploadedSize = uploaded});
        }

        return offset.Value;
    }

    private string GetSessionFolder(string session)
    {
        // Only ASCII letters, digits, '-' and '_', up to 128 characters, are accepted, so the
        // session folder always sits directly under the temp folder.
        if (string.IsNullOrWhiteSpace(session) || session.Length > 128 ||
            !session.All(c => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '-' or '_'))
        {
            throw new ArgumentException("Invalid upload session", nameof(session));
        }

        return Path.Combine(_dirTemp, session);
    }

    private string GetPath(string session, string fileName)
    {
        TryCleanup();

        // The client's file name is replaced by its MD5 hash before it becomes a file name inside
        // the session folder.
        var fileNameSafe = ByteHelper.GetHashMd5(fileName);
        var folder = GetSessionFolder(session);

        if (!Directory.Exists(folder))
            Directory.CreateDirectory(folder);

        return Path.Combine(folder, fileNameSafe);
    }

    /// <summary>
    /// The dictionary entry is removed first so no new writer receives this container, and
    /// Completed stops writers already holding it. Disposing the stream releases the file before it
    /// is deleted.
    /// </summary>
    private void DeleteFile(DocumentPartialContainer container)
    {
        lock (_sync)
        {
            _files.Remove(container.Path);
        }

        container.Completed = true;
        using (container.Stream) { }

        if (File.Exists(container.Path))
            File.Delete(container.Path);
    }

    /// <summary>
    /// Creation happens under _sync, so two writers to the same path share one container and
    /// stream. With add false this is a lookup only. OpenOrCreate keeps bytes already on disk,
    /// which lets an upload continue after a restart.
    /// </summary>
    private DocumentPartialContainer GetContainer(string path, bool add = true)
    {
        lock (_sync)
        {
            if (_files.TryGetValue(path, out var container))
            {
                return container;
            }

            if (!add)
            {
                return null;
            }

            container = new DocumentPartialContainer
            {
                Date = DateTime.UtcNow,
                Stream = new FileStream(path, FileMode.OpenOrCreate),
                Path = path
            };
            _files[path] = container;

            return container;
        }
    }

    /// <summary>
    /// Reports how much of a part exists. It returns 0 with no file, the disk length when no
    /// container is open, and the stream length otherwise. A completed container reports 0 because
    /// its file is being removed.
    /// </summary>
    public long GetSize(string session, string fileName)
    {
        var fileNameSafe = ByteHelper.GetHashMd5(fileName);
        var folder = GetSessionFolder(session);

        if (!Directory.Exists(folder))
            Directory.CreateDirectory(folder);

        var path = Path.Combine(folder, fileNameSafe);
        if (!File.Exists(path))
        {
            return 0;
        }

        var fileContainer = GetContainer(path, false);
        if (fileContainer == null)
        {
            return new FileInfo(path).Length;
        }

        lock (fileContainer.Sync)
        {
            return fileContainer.Completed ? 0 : fileContainer.Stream.Length;
        }
    }

    /// <summary>
    /// Returns null when the session folder or the part file is missing. Otherwise it blocks on
    /// MixedMemoryStreamHelper to wrap the file, passing a callback that deletes the file and
    /// swallows any error.
    /// </summary>
    public Stream GetStream(string session, string fileName)
    {
        var fileNameSafe = ByteHelper.GetHashMd5(fileName);
        var folder = GetSessionFolder(session);

        if (Directory.Exists(folder))
        {
            var path = Path.Combine(folder, fileNameSafe);
            if (File.Exists(path))
            {
                return MixedMemoryStreamHelper.CreateAsync(() =>
                {
                    try
                    {
                        if (File.Exists(path))
                            File.Delete(path);
                    }
                    catch
                    {
                        // ignored
                    }
                }, path).Result;
            }
        }

        return null;
    }
}
