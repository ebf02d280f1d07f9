/*
 * Copies the configured source directory tree into a backup folder named after the current UTC
 * date. This happens at most once per UTC day, and after the copy, earlier backup folders are
 * removed. Execute drives the run. The static CopyAll walks the tree recursively, creating target
 * folders and overwriting files that have the same name.
 */
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;

using Microsoft.Extensions.Logging;

namespace Storage.Server.Processing.Commands;

public sealed class BackFileStorageCommand : ICommand
{
    private readonly ILogger _logger;
    private readonly string _dir;
    private readonly string _toDir;

    public BackFileStorageCommand(ISettings settings, ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<BackFileStorageCommand>();
        _dir = settings.GetAttStrValue("directory", "/var/temp/filestorage");
        // Both paths come from settings attributes. The backup root defaults to a relative path,
        // so it resolves against the process working directory.
        _toDir = settings.GetAttStrValue("toDirectory", "backup");
    }

    public void Dispose()
    {
    }

    public static void CopyAll(DirectoryInfo source, DirectoryInfo target)
    {
        if (!Directory.Exists(target.FullName))
        {
            Directory.CreateDirectory(target.FullName);
        }

        foreach (var fi in source.GetFiles())
        {
            fi.CopyTo(Path.Combine(target.FullName, fi.Name), true);
        }

        foreach (var diSourceSubDir in source.GetDirectories())
        {
            // CreateSubdirectory returns the folder if it already exists, so copying into a target
            // that is already populated still works.
            var nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
            CopyAll(diSourceSubDir, nextTargetSubDir);
        }
    }

    public void Execute()
    {
        _logger.LogInformation("Start backup");
        if (Directory.Exists(_dir))
        {
            if (!Directory.Exists(_toDir))
            {
                Directory.CreateDirectory(_toDir);
            }

            //делаем бэкапы с учетом даты и чистим старше дня
            var checkDir = Path.Combine(_toDir, DateTime.UtcNow.ToString("yyyy-MM-dd"));
            // The listing is taken before today's folder is created, so the cleanup loop below
            // never sees the new backup and never deletes it.
            var toDirs = Directory.GetDirectories(_toDir);
            // If a folder for the current UTC day already exists, both the copy and the cleanup
            // are skipped, so repeated runs on the same day do nothing.
            if (!Directory.Exists(checkDir))
            {
                Directory.CreateDirectory(checkDir);
                var source = new DirectoryInfo(_dir);
                var target = new DirectoryInfo(checkDir);
                CopyAll(source, target);
                //clean
                foreach (var toDir in toDirs)
                {
                    // Every earlier subdirectory whose name contains a hyphen is deleted with its
                    // contents, which matches the yyyy-MM-dd folders. Names without a hyphen are
                    // kept.
                    if (Path.GetFileName(toDir).Contains('-'))
                    {
                        Directory.Delete(toDir, true);
                    }
                }
            }
        }

        _logger.LogInformation("End backup");
    }
}
