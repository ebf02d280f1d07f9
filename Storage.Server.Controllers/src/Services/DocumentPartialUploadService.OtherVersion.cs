/*
 * Assembles a file uploaded in several chunks inside a temporary "batches" directory and hands the
 * finished bytes to a caller-supplied callback. Each session gets its own subdirectory, and each
 * file is stored there under the MD5 hash of its name. Open FileStreams are kept in a dictionary
 * keyed by full path and guarded by _sync, so successive WriteBatch calls for one file write into
 * the same stream. When the written length reaches the declared size, the callback runs and the
 * temporary file and its dictionary entry are removed. GetSize reports how far a file has got, and
 * GetStream(session, fileName) passes an existing temporary file's path to CreateAsync.
 */
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using static FileStorage.Contracts.Rest.Impl.FileStorage.ByteHelper;
using Storage.Server.Controllers.Services.Entities;
using Storage.Server.Services.Impl.Helpers;
using FileStorage.Contracts.Rest.Impl.FileStorage;
using System.Diagnostics.CodeAnalysis;
using Storage.Server.Controllers.Extensions;

using static Storage.Server.Controllers.Extensions.MixedMemoryStreamHelper;


namespace Storage.Server.Controllers.Services;

/// <summary>
/// Этот сервис позволяет сохранить файл (не вызывая при этом перфоманс нагрузки)
/// В случае если отправляем сообщения по частям (множественный "Upload")
/// </summary>
public sealed class DocumentPartialUploadService : IDocumentPartialUploadService
{
    private readonly string _dirTemp;
    private readonly object _sync = new object();
    /// <summary>
    /// Maps a full temporary path to its open stream; every read or change happens under _sync, so
    /// concurrent chunks of one file get the same FileStream.
    /// </summary>
    private readonly Dictionary<string, DocumentPartialContainer> _files = new Dictionary<string, DocumentPartialContainer>();

    public DocumentPartialUploadService()
    {
        // All session directories live under this batches folder, so later code only has to create
        // session subfolders.
        _dirTemp = Path.Combine(TempFileHelpers.GetTempDir(), "batches");
        if (!Directory.Exists(_dirTemp))
            Directory.CreateDirectory(_dirTemp);
    }

    public bool IsExists(string session, string fileName)
    {
        return File.Exists(GetPath(session, fileName));
    }

    /// <summary>
    /// Returns true only for the chunk that completes the file, after action has run; earlier
    /// chunks return false. Example: with size 1000, chunks of 600 and 400 return false and then
    /// true, while a second chunk of 500 would make 1100 and throw.
    /// </summary>
    public bool WriteBatch(string session, string fileName, Stream from, long size, Action<Stream> action)
    {
        ArgumentNullException.ThrowIfNull(from, nameof(from));
        ArgumentNullException.ThrowIfNull(action, nameof(action));

        string path = GetPath(session, fileName);

        FileStream outFileStream = GetStream(path);
        // Chunks of one file share this stream, so each copies and checks the size under its lock.
        lock (outFileStream)
        {
            // Copies at the shared stream's current position, so chunks are laid down in the order
            // in which the calls take the lock.
            from.CopyTo(outFileStream);
        
            // Only a FileStream source is closed here; any other source is left open.
            if(from is FileStream fileStream)
                from.Close();

            long wroteSize = outFileStream.Length;

            if (wroteSize > size)
            {
                // An oversize file is discarded whole, with its stream and dictionary entry, so
                // the next chunk for this name starts an empty file.
                DeleteFile(path, outFileStream);
                throw new ApiException(Storage.Server.Common.Consts.ApiStatusCode.BadRequest, $"File size out of range fileName:{fileName}; {wroteSize}>{size}");
            }

            var complete = wroteSize == size;
            if (complete)
            {
                outFileStream.Flush(flushToDisk: true);
                // The flush puts all chunks on disk, and rewinding lets action read the assembled
                // file from its first byte.
                outFileStream.Position = 0;
                try
                {
                    action(outFileStream);
                }
                finally
                {
                    // Runs even if action throws, so a completed file is not left open or on disk.
                    DeleteFile(path, outFileStream);
                }
            }

            return complete;
        }
    }

    private string GetSessionDir(string session)
    {
        // Both paths are made absolute before comparing, so segments like .. in session are
        // resolved. For example, session ../x resolves outside baseDir, its relative path begins
        // with .. plus a separator, and the call fails with BadRequest.
        var baseDir = Path.GetFullPath(_dirTemp);
        var dirSession = Path.GetFullPath(Path.Combine(baseDir, session));
        var relative = Path.GetRelativePath(baseDir, dirSession);
        if (Path.IsPathRooted(relative) || relative == ".." ||
            relative.StartsWith(".." + Path.DirectorySeparatorChar) ||
            relative.StartsWith(".." + Path.AltDirectorySeparatorChar))
            throw new ApiException(Storage.Server.Common.Consts.ApiStatusCode.BadRequest, $"Invalid session: {session}");
        return dirSession;
    }

    private string GetPath(string session, string fileName)
    {
        // The same fileName within a session always maps to the same temporary file.
        string name = ByteHelper.GetHashMd5(fileName);
        var dirSession = GetSessionDir(session);
        if (!Directory.Exists(dirSession))
            Directory.CreateDirectory(dirSession);
        return Path.Combine(dirSession, name);
    }

    private void DeleteFile(string path, FileStream stream)
    {
        lock (_sync)
        {
            _files.Remove(path);
        }

        // Disposes the stream before the file itself is deleted.
        using (stream) { }
        if (File.Exists(path))
            File.Delete(path);
    }

    /// <summary>
    /// With add false, returns null when no stream is registered for path instead of opening one.
    /// </summary>
    private FileStream GetStream(string path, bool add = true)
    {
        // Работа с одним файлом из разных fallback колбэков
        // Поэтому простого using тут нету

        FileStream stream = null;

        lock (_sync)
        {
            if (_files.TryGetValue(path, out var temp))
            {
                stream = temp.Stream;
            }
            else if (add)
            {
                // OpenOrCreate also reopens a file that is on disk but has no registered stream;
                // writes then start at position 0.
                stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                DocumentPartialContainer outFileStream = new DocumentPartialContainer
                {
                    Date = DateTime.UtcNow,
                    Stream = stream,
                    Path = path
                };
                _files[path] = outFileStream;
            }
        }

        return stream;
    }

    /// <summary>
    /// Получить текущий размер загруженного файла во временном хранилище.
    /// Возвращает 0 если файл ещё не начинался.
    /// </summary>
    public long GetSize(string session, string fileName)
    {
        string name = ByteHelper.GetHashMd5(fileName);
        var dirSession = GetSessionDir(session);
        if (!Directory.Exists(dirSession))
            Directory.CreateDirectory(dirSession);

        var path = Path.Combine(dirSession, name);
        if (!File.Exists(path))
            return 0;

        // add is false, so a size query never opens a stream; a file on disk with no registered
        // stream reports 0.
        var stream = GetStream(path, false);
        return stream?.Length ?? 0;
    }
    
    public Stream? GetStream(string session, string fileName)
    {
        string name = ByteHelper.GetHashMd5(fileName);
        var folder = GetSessionDir(session);

        if (Directory.Exists(folder))
        {
            var path = Path.Combine(folder, name);
            if (File.Exists(path))
            {
                // The callback given to CreateAsync deletes the temporary file and ignores any
                // failure; .Result blocks until the task completes.
                var file = CreateAsync(() =>
                {
                    try
                    {
                        if (File.Exists(path))
                            File.Delete(path);
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                }, path).Result;
                return file;
            }
        }

        return null;
    }
}
