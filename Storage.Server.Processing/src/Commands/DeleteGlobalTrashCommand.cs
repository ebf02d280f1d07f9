/*
 * Scheduled job that selects directories of one type and publishes a DeleteGlobalTrashMessage for
 * each, carrying the retention period in days. The constructor reads the directory type and the
 * retention from settings. Execute drops empty directories and those whose Timestamp falls within
 * the last 12 hours, sends the rest, and logs how many were sent out of how many were found.
 */
using System;
using System.Globalization;
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Files;
using Storage.Server.Dal.Files;
using Storage.Server.Processing.Handlers;

namespace Storage.Server.Processing.Commands;

public sealed class DeleteGlobalTrashCommand : ICommand
{
    private readonly ISingleRmqBus _singleRmqBus;
    private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
    private readonly ILogger _logger;
    private readonly int _retentionDays;

    /// <summary>
    /// Default type, replaced in the constructor only when "directoryType" parses as a
    /// DirectoryType name; an unknown name keeps GlobalTrash.
    /// </summary>
    private readonly DirectoryType _directoryType = DirectoryType.GlobalTrash;
    private const int DefaultRetentionDays = 30;
    /// <summary>
    /// Minimum gap between two cleanups of the same directory, measured against its Timestamp.
    /// </summary>
    private const int MinHoursBetweenCleanups = 12;

    private const string RetentionDaysParamName = "retentionDays";
    private const string SchedulerDaysParamName = "days";

    public DeleteGlobalTrashCommand(ISettings settings, IDocumentDirectoryRepository documentDirectoryRepository,
        ISingleRmqBus singleRmqBus, ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(settings, nameof(settings));

        _documentDirectoryRepository = documentDirectoryRepository;
        _singleRmqBus = singleRmqBus;
        _logger = loggerFactory.CreateLogger<DeleteGlobalTrashCommand>();

        var dirType = MessageHandlerSettingsHelper.GetAttStrValue(settings, "directoryType", null);
        if (!string.IsNullOrWhiteSpace(dirType) && Enum.TryParse<DirectoryType>(dirType, out var directoryType))
        {
            _directoryType = directoryType;
        }

        // Must run after the logger is created, because GetRetentionDays logs through it when the
        // value is invalid.
        _retentionDays = GetRetentionDays(settings);

        // The "days" attribute only triggers a warning and is never used as the retention period.
        if (!string.IsNullOrWhiteSpace(MessageHandlerSettingsHelper.GetAttStrValue(settings, SchedulerDaysParamName,
                null)))
        {
            _logger.LogWarning(
                "Attribute '{DaysName}' of {Command} is a day-of-week mask for the scheduler, use '{RetentionName}' for retention period",
                SchedulerDaysParamName, nameof(DeleteGlobalTrashCommand), RetentionDaysParamName);
        }
    }

    public void Dispose()
    {
    }

    public void Execute()
    {
        var directories = _documentDirectoryRepository.Get(_directoryType);
        // Example: at 20:00 UTC the cutoff is 08:00, so a directory with Timestamp 09:00 is
        // skipped, while one with 07:59 or no Timestamp is sent.
        var cutoff = DateTime.UtcNow.AddHours(-MinHoursBetweenCleanups);

        var sent = 0;
        foreach (var directory in directories)
        {
            // A null, zero or negative Size counts as empty and is skipped.
            if (directory.Size is null or <= 0)
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Directory {DirectoryId} skipped: empty (Size = {Size})", directory.Id,
                        directory.Size);
                }

                continue;
            }

            if (directory.Timestamp is { } lastCleanup && lastCleanup >= cutoff)
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation(
                        "Directory {DirectoryId} skipped: cleaned up less than {Hours} hours ago ({Timestamp})",
                        directory.Id, MinHoursBetweenCleanups, directory.Timestamp);
                }

                continue;
            }

            _singleRmqBus.Publish(new DeleteGlobalTrashMessage
            {
                Directory = directory,
                Days = _retentionDays
            });

            // sent counts published messages; the final log compares it with directories.Count.
            sent++;
        }

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("{Count} of {Total} {DirectoryType} directories sent to cleanup, retention {Days} days",
                sent, directories.Count, _directoryType, _retentionDays);
        }
    }

    /// <summary>
    /// A blank setting gives 30 and "45" gives 45; "0", "-3" or non-numeric text logs a warning and
    /// gives 30. Parsing uses the invariant culture.
    /// </summary>
    private int GetRetentionDays(ISettings settings)
    {
        var daysStr = MessageHandlerSettingsHelper.GetAttStrValue(settings, RetentionDaysParamName, null);
        if (string.IsNullOrWhiteSpace(daysStr))
        {
            return DefaultRetentionDays;
        }

        if (int.TryParse(daysStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var days) && days > 0)
        {
            return days;
        }

        _logger.LogWarning("Invalid value {Value} of '{Name}', {Default} days is used", daysStr,
            RetentionDaysParamName, DefaultRetentionDays);

        return DefaultRetentionDays;
    }
}
