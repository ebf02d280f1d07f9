namespace Storage.Server.Services.Impl.Helpers;

using System;
using System.IO;
using System.IO.Compression;

/// <summary>
/// Ограничения на содержимое распаковываемого zip-архива. Значения могут переопределяться
/// через настройки системы (см. <see cref="Create"/>).
/// </summary>
public sealed class ZipExtractionLimits
{
    /// <summary>
    /// Максимальный суммарный размер распакованных данных при отсутствии настроек системы.
    /// </summary>
    public const long DefaultMaxTotalBytes = 10L * 1024 * 1024 * 1024;

    /// <summary>
    /// Максимальное количество записей в архиве по умолчанию.
    /// </summary>
    public const int DefaultMaxEntries = 10_000;

    /// <summary>
    /// Максимальная глубина вложенности каталогов по умолчанию.
    /// </summary>
    public const int DefaultMaxDepth = 32;

    /// <summary>
    /// Максимальная длина полного пути записи по умолчанию.
    /// </summary>
    public const int DefaultMaxPathLength = 1024;

    /// <summary>
    /// Ограничения со значениями по умолчанию.
    /// </summary>
    public static ZipExtractionLimits Default => new();

    /// <summary>
    /// Создает ограничения на основе значений из системных настроек. Нулевые или отрицательные
    /// значения сохраняют соответствующее значение по умолчанию. Значение в мегабайтах
    /// ограничивается сверху, чтобы исключить переполнение при переводе в байты.
    /// </summary>
    /// <param name="maxTotalMb">Максимальный суммарный размер распакованных данных в мегабайтах.</param>
    /// <param name="maxEntries">Максимальное количество записей в архиве.</param>
    /// <param name="maxDepth">Максимальная глубина вложенности каталогов.</param>
    /// <param name="maxPathLength">Максимальная длина полного пути записи.</param>
    /// <returns>Ограничения.</returns>
    public static ZipExtractionLimits Create(long maxTotalMb, int maxEntries, int maxDepth, int maxPathLength)
    {
        // Every limit left non-positive keeps its default, so Create(0, 0, 0, 0) equals Default.
        var limits = new ZipExtractionLimits();

        if (maxTotalMb > 0)
        {
            // 8796093022207 is the largest megabyte count whose byte value (multiplied by 1048576)
            // still fits in a long, so larger settings saturate instead of overflowing.
            limits.MaxTotalBytes = Math.Min(maxTotalMb, 8796093022207L) * 1024L * 1024L;
        }

        if (maxEntries > 0)
        {
            limits.MaxEntries = maxEntries;
        }

        if (maxDepth > 0)
        {
            limits.MaxDepth = maxDepth;
        }

        if (maxPathLength > 0)
        {
            limits.MaxPathLength = maxPathLength;
        }

        return limits;
    }

    /// <summary>
    /// Максимальный суммарный размер распакованных данных в байтах.
    /// </summary>
    public long MaxTotalBytes { get; set; } = DefaultMaxTotalBytes;

    /// <summary>
    /// Максимальное количество записей в архиве.
    /// </summary>
    public int MaxEntries { get; set; } = DefaultMaxEntries;

    /// <summary>
    /// Максимальная глубина вложенности каталогов.
    /// </summary>
    public int MaxDepth { get; set; } = DefaultMaxDepth;

    /// <summary>
    /// Максимальная длина полного пути записи в символах.
    /// </summary>
    public int MaxPathLength { get; set; } = DefaultMaxPathLength;
}

/// <summary>
/// Безопасная распаковка zip-архивов.
/// </summary>
public static class SafeZipExtractor
{
    /// <summary>
    /// Сообщение ошибки, когда архив не помещается в доступную квоту пространства.
    /// </summary>
    public const string QuotaExceededMessage = "Not enough quota space";

    /// <summary>
    /// Размер буфера копирования данных записи.
    /// </summary>
    private const int BufferSize = 81920;

    /// <summary>
    /// Распаковывает zip-архив в указанный каталог. Каждая запись архива проверяется на выход
    /// за границы каталога назначения (zip slip), а суммарный объем данных ограничивается
    /// <paramref name="limits"/> и <paramref name="availableQuotaBytes"/>. Нарушение лимита
    /// прерывает распаковку исключением.
    /// </summary>
    /// <param name="archivePath">Путь к zip-архиву.</param>
    /// <param name="destinationDirectory">Каталог назначения.</param>
    /// <param name="limits">Ограничения распаковки; по умолчанию <see cref="ZipExtractionLimits.Default"/>.</param>
    /// <param name="availableQuotaBytes">Доступный объем в байтах; отрицательное значение — без ограничения.</param>
    /// <returns>Суммарный размер распакованных данных в байтах.</returns>
    public static long ExtractToDirectory(string archivePath, string destinationDirectory, ZipExtractionLimits limits = null, long availableQuotaBytes = -1)
    {
        ArgumentNullException.ThrowIfNull(archivePath);
        ArgumentNullException.ThrowIfNull(destinationDirectory);

        limits ??= ZipExtractionLimits.Default;

        // The root is normalised and given a trailing separator so the prefix check in
        // GetSafeTargetPath cannot accept a sibling such as "dir2" for "dir".
        var destinationRoot = Path.GetFullPath(destinationDirectory);
        Directory.CreateDirectory(destinationRoot);
        if (!Path.EndsInDirectorySeparator(destinationRoot))
        {
            destinationRoot += Path.DirectorySeparatorChar;
        }

        var hasQuota = availableQuotaBytes >= 0;
        // With a quota the effective limit is the smaller of quota and MaxTotalBytes, for example
        // 5 MB quota and 10 GB limit give 5 MB.
        var totalLimit = hasQuota ? Math.Min(availableQuotaBytes, limits.MaxTotalBytes) : limits.MaxTotalBytes;

        var total = 0L;
        using (var zip = ZipFile.OpenRead(archivePath))
        {
            // Counting entries before writing anything rejects oversized archives without leaving
            // partial output.
            if (zip.Entries.Count > limits.MaxEntries)
            {
                throw new InvalidDataException($"Archive contains too many entries: {zip.Entries.Count}, max {limits.MaxEntries}");
            }

            var buffer = new byte[BufferSize];

            foreach (var entry in zip.Entries)
            {
                var targetPath = GetSafeTargetPath(entry.FullName, destinationRoot, limits);

                // An entry name ending in a separator resolves to a path with an empty file name
                // and is treated as a directory.
                if (Path.GetFileName(targetPath).Length == 0)
                {
                    // Записи-каталоги
                    Directory.CreateDirectory(targetPath);
                    continue;
                }

                // GetFullPath в GetSafeTargetPath гарантирует непустой родительский каталог
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath));

                // The error is reported as a quota shortage only when the quota, not
                // MaxTotalBytes, set the limit.
                total = CopyEntry(entry, targetPath, buffer, total, totalLimit, hasQuota && availableQuotaBytes <= limits.MaxTotalBytes);
            }
        }

        return total;
    }

    /// <summary>
    /// Вычисляет безопасный путь записи внутри каталога назначения и проверяет ограничения
    /// глубины вложенности и длины пути.
    /// </summary>
    /// <param name="entryName">Имя записи из архива.</param>
    /// <param name="destinationRoot">Полный путь к каталогу назначения, завершающийся разделителем.</param>
    /// <param name="limits">Ограничения распаковки.</param>
    /// <returns>Полный безопасный путь записи.</returns>
    private static string GetSafeTargetPath(string entryName, string destinationRoot, ZipExtractionLimits limits)
    {
        if (string.IsNullOrEmpty(entryName))
        {
            throw new InvalidDataException("Archive entry has empty name");
        }

        if (entryName.Length > limits.MaxPathLength)
        {
            throw new InvalidDataException($"Archive entry path is too long: {entryName.Length}, max {limits.MaxPathLength}");
        }

        // Depth counts every non-empty segment, including the file name and any ".." parts, so
        // "a/b/c.txt" has depth 3.
        var depth = entryName.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries).Length;
        if (depth > limits.MaxDepth)
        {
            throw new InvalidDataException($"Archive entry path is too deep: {depth}, max {limits.MaxDepth}");
        }

        // GetFullPath collapses ".." and absolute names before the prefix check, which rejects
        // entries escaping the root.
        var targetPath = Path.GetFullPath(Path.Combine(destinationRoot, entryName));
        // Ordinal comparison means case differences on case-insensitive file systems are rejected
        // rather than accepted.
        if (!targetPath.StartsWith(destinationRoot, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Archive entry is outside of the target directory: " + entryName);
        }

        return targetPath;
    }

    /// <summary>
    /// Копирует данные записи в файл назначения, проверяя суммарный размер распакованных данных.
    /// </summary>
    /// <param name="entry">Запись архива.</param>
    /// <param name="targetPath">Путь к файлу назначения.</param>
    /// <param name="buffer">Буфер копирования.</param>
    /// <param name="totalBytes">Уже распакованный объем в байтах.</param>
    /// <param name="maxBytes">Максимально допустимый суммарный объем в байтах.</param>
    /// <param name="limitedByQuota">Лимит вызван ограничением доступной квоты пространства.</param>
    /// <returns>Суммарный объем в байтах после копирования.</returns>
    private static long CopyEntry(ZipArchiveEntry entry, string targetPath, byte[] buffer, long totalBytes, long maxBytes, bool limitedByQuota)
    {
        using var entryStream = entry.Open();
        // CreateNew throws if the file exists, so duplicate entry names or existing files stop
        // extraction instead of overwriting.
        using var targetStream = new FileStream(targetPath, FileMode.CreateNew, FileAccess.Write);

        int read;
        while ((read = entryStream.Read(buffer, 0, buffer.Length)) > 0)
        {
            // The check uses the actual decompressed bytes, not the sizes declared in the header,
            // and runs before writing so the limit is never exceeded on disk.
            if (read > maxBytes - totalBytes)
            {
                throw new InvalidDataException(limitedByQuota ? QuotaExceededMessage : $"Archive is too large: uncompressed size exceeds {maxBytes} bytes");
            }

            targetStream.Write(buffer, 0, read);
            totalBytes += read;
        }

        return totalBytes;
    }
}
