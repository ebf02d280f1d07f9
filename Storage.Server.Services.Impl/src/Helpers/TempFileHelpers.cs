namespace Storage.Server.Services.Impl.Helpers;

using System;
using System.IO;

using FileStorage.Core;

public static class TempFileHelpers
{
    private static readonly object Lock = new();
    private static string _tempDir;

    /// <summary>
    /// Возраст, старше которого установленные диспетчером экспортные временные
    /// элементы считаются осиротевшими и подлежат удалению при запуске.
    /// </summary>
    public static readonly TimeSpan StaleAge = TimeSpan.FromDays(1);

    public static string GetTempDir(string name = null)
    {
        // Double-checked locking: the path is computed and stale entries are cleaned only once per
        // process, and the first caller's name wins for all later calls.
        if (string.IsNullOrWhiteSpace(_tempDir))
        {
            lock (Lock)
            {
                if (string.IsNullOrWhiteSpace(_tempDir))
                {
                    _tempDir = Path.Combine(new FileStorageSettings().RootDirectory, "Temp" + (name ?? string.Empty));
                    try
                    {
                        // Cleanup failures are written to the console only, so a locked or missing
                        // folder never prevents returning the temp directory.
                        DeleteStaleEntries(_tempDir, StaleAge, (path, e) => Console.WriteLine(e));
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                    }
                }
            }
        }

        // Runs on every call so a folder deleted after initialisation is recreated.
        Directory.CreateDirectory(_tempDir);

        return _tempDir;
    }

    /// <summary>
    /// Рекурсивно удаляет записи во временном каталоге, не изменявшиеся дольше
    /// <paramref name="maxAge"/> (учитывается как дата изменения, так и дата создания,
    /// чтобы не удалить только что созданную, но еще не нагретую запись). Отсутствие
    /// каталога не является ошибкой. Ошибки удаления отдельных записей передаются в
    /// <paramref name="onError"/> и не прерывают обход, поэтому каталог, занятый другим
    /// процессом, не останавливает инициализацию сервера.
    /// </summary>
    /// <param name="directory">Каталог для обработки.</param>
    /// <param name="maxAge">Максимальный возраст записи.</param>
    /// <param name="onError">Обработчик ошибок отдельных записей.</param>
    public static void DeleteStaleEntries(string directory, TimeSpan maxAge, Action<string, Exception> onError = null)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return;
        }

        // Times are compared in UTC; with a one-day StaleAge anything touched in the last 24 hours
        // is kept.
        var threshold = DateTime.UtcNow - maxAge;

        foreach (var file in Directory.EnumerateFiles(directory))
        {
            try
            {
                // A file is deleted only when both its write and creation times are older than the
                // threshold.
                if (File.GetLastWriteTimeUtc(file) < threshold
                    && File.GetCreationTimeUtc(file) < threshold)
                {
                    File.Delete(file);
                }
            }
            catch (Exception e)
            {
                onError?.Invoke(file, e);
            }
        }

        // Each subdirectory is handled in its own try block, so one failure does not stop the
        // others.
        foreach (var subDir in Directory.EnumerateDirectories(directory))
        {
            try
            {
                // Каталог, сохранивший свежую запись внутри (например, общая папка
                // экспорта с параллельными запусками), удаляется только целиком
                if (IsStale(subDir, threshold))
                {
                    Directory.Delete(subDir, true);
                }
                else
                {
                    // A directory that is not stale as a whole is recursed into, so its stale
                    // contents still get removed.
                    DeleteStaleEntries(subDir, maxAge, onError);
                }
            }
            catch (Exception e)
            {
                onError?.Invoke(subDir, e);
            }
        }
    }

    /// <summary>
    /// Проверяет, что каталог и все содержащиеся в нем записи не менялись с момента
    /// <paramref name="threshold"/>.
    /// </summary>
    /// <param name="directory">Каталог.</param>
    /// <param name="threshold">Временная отметка свежести.</param>
    /// <returns>Истина, когда каталог и вся его содержимое неактуальны.</returns>
    private static bool IsStale(string directory, DateTime threshold)
    {
        if (Directory.GetLastWriteTimeUtc(directory) >= threshold
            || Directory.GetCreationTimeUtc(directory) >= threshold)
        {
            return false;
        }

        // The subtree is scanned fully and any single recent entry keeps the whole directory; File
        // time methods also accept directory paths here.
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory, "*", SearchOption.AllDirectories))
        {
            if (File.GetLastWriteTimeUtc(entry) >= threshold
                || File.GetCreationTimeUtc(entry) >= threshold)
            {
                return false;
            }
        }

        return true;
    }
}
