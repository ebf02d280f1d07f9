/*
 * Throws a LocalSpace StorageMigrationException when the unread bytes of a seekable stream exceed
 * the free space on the drive that holds the target path. Whenever that cannot be determined, the
 * write is allowed to proceed.
 */
using System;
using System.IO;
using System.Linq;

namespace Storage.Server.Services.Impl.FileStorages
{
    internal static class LocalStorageSpaceGuard
    {
        internal static void EnsureAvailable(string targetPath, Stream stream)
        {
            // An unseekable stream has no known length, so no check is made.
            if (string.IsNullOrWhiteSpace(targetPath) || stream == null || !stream.CanSeek)
            {
                return;
            }

            long availableBytes;
            try
            {
                var fullPath = Path.GetFullPath(targetPath);
                // Picks the drive whose root is the longest prefix of the path, so for
                // "/mnt/data/a" a "/mnt/data" mount wins over "/". The comparison ignores case
                // only on Windows.
                var drive = DriveInfo.GetDrives()
                    .Where(item => fullPath.StartsWith(
                        item.RootDirectory.FullName,
                        OperatingSystem.IsWindows()
                            ? StringComparison.OrdinalIgnoreCase
                            : StringComparison.Ordinal))
                    .OrderByDescending(item => item.RootDirectory.FullName.Length)
                    .FirstOrDefault();
                if (drive == null || !drive.IsReady)
                {
                    return;
                }

                availableBytes = drive.AvailableFreeSpace;
            }
            catch (Exception ex) when (ex is IOException
                || ex is UnauthorizedAccessException
                || ex is ArgumentException)
            {
                // A path or drive query that fails skips the check instead of blocking the save.
                return;
            }

            // Only the unread part counts: length 1000 at position 200 requires 800 bytes.
            var requiredBytes = Math.Max(0, stream.Length - stream.Position);
            if (requiredBytes > availableBytes)
            {
                throw new StorageMigrationException(
                    StorageMigrationException.FailureKind.LocalSpace,
                    $"Недостаточно места в локальном хранилище: требуется {requiredBytes} байт, доступно {availableBytes} байт",
                    null);
            }
        }
    }
}
