/*
 * Copies one folder-storage entry to another within the same IFolderStorage, replacing any
 * existing target. A direct disk copy is used when both entries resolve to file paths, and a
 * stream copy through the storage is the fallback.
 */
using System.IO;
using FileStorage.Core;

namespace Storage.Server.Services.Impl.FileStorages
{
    internal static class FolderLocalStorageOps
    {
        public static bool Copy(IFolderStorage storage, FolderStorageInfo from, FolderStorageInfo to)
        {
            if (storage == null || from == null || to == null)
            {
                return false;
            }

            if (!storage.Exists(from))
            {
                return false;
            }

            // The target is deleted first, so both copy paths start without stale data at the
            // destination.
            if (storage.Exists(to))
            {
                storage.Delete(to);
            }

            var sourceFile = storage.GetFullFileName(from);
            var targetFile = storage.GetFullFileName(to);
            if (!string.IsNullOrEmpty(sourceFile)
                && File.Exists(sourceFile)
                && !string.IsNullOrEmpty(targetFile))
            {
                var targetFolder = Path.GetDirectoryName(targetFile);
                if (!string.IsNullOrEmpty(targetFolder))
                {
                    Directory.CreateDirectory(targetFolder);
                }

                File.Copy(sourceFile, targetFile, true);
                return true;
            }

            // Reached when either path is empty or the source file is not on disk; a null stream
            // means there is nothing to copy.
            using (var stream = storage.GetStream(from))
            {
                if (stream == null)
                {
                    return false;
                }

                storage.Save(stream, to);
            }

            return true;
        }
    }
}
