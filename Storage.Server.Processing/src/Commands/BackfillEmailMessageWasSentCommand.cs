/*
 * Sets the was-sent flag on outgoing email messages in batches, resuming from a checkpoint id kept
 * in message settings. Execute reads the checkpoint and calls the repository repeatedly with the
 * last processed id and the batch size. After every non-empty batch it saves the returned id, so a
 * later run continues where this one stopped. The loop ends on an empty batch or on one smaller
 * than the batch size.
 */
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;

using Microsoft.Extensions.Logging;

using Storage.Server.Common;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Messages;

namespace Storage.Server.Processing.Commands;

public sealed class BackfillEmailMessageWasSentCommand : ICommand
{
    /// <summary>
    /// The checkpoint is stored under this key, which is built from the class name, so renaming the
    /// class makes GetLastProcessedId fall back to 0.
    /// </summary>
    private const string LastProcessedIdKey = nameof(BackfillEmailMessageWasSentCommand) + ".LastProcessedId";

    private readonly ILogger _logger;
    private readonly IEmailMessageRepository _emailMessageRepository;
    private readonly IMessageSettingsRepository _messageSettingsRepository;
    private readonly int _batchSize;

    public BackfillEmailMessageWasSentCommand(
        ILoggerFactory loggerFactory,
        IEmailMessageRepository emailMessageRepository,
        IMessageSettingsRepository messageSettingsRepository,
        ISettings settings)
    {
        _logger = loggerFactory.CreateLogger<BackfillEmailMessageWasSentCommand>();
        _emailMessageRepository = emailMessageRepository;
        _messageSettingsRepository = messageSettingsRepository;
        _batchSize = settings.GetAttIntValue("batchSize", 10000);
    }

    public void Dispose()
    {
    }

    public void Execute()
    {
        _logger.LogInformation("Start BackfillEmailMessageWasSentCommand. BatchSize={BatchSize}", _batchSize);

        // A zero or negative batchSize setting ends the run before any repository call.
        if (_batchSize <= 0)
        {
            _logger.LogWarning("Skip BackfillEmailMessageWasSentCommand because batchSize is invalid. BatchSize={BatchSize}",
                _batchSize);
            return;
        }

        var total = 0;
        var batchIndex = 0;
        var lastProcessedId = GetLastProcessedId();

        while (true)
        {
            batchIndex++;
            var (nextLastProcessedId, batchUpdated) = _emailMessageRepository.BackfillWasSentForOutgoingMessages(lastProcessedId, _batchSize);
            total += batchUpdated;

            _logger.LogInformation(
                "BackfillEmailMessageWasSentCommand batch {BatchIndex}: updated {UpdatedCount}, lastProcessedId {LastProcessedId}",
                batchIndex, batchUpdated, nextLastProcessedId);

            // An empty batch ends the loop without saving, so the stored checkpoint keeps the id
            // returned by the last batch that updated rows.
            if (batchUpdated == 0)
            {
                break;
            }

            lastProcessedId = nextLastProcessedId;

            SaveLastProcessedId(lastProcessedId);

            // With the default size of 10000, updated counts of 10000, 10000 and 5000 take three
            // calls and total 25000. The loop stops after the third call because 5000 is below the
            // batch size.
            if (batchUpdated < _batchSize)
            {
                break;
            }
        }

        _logger.LogInformation("End BackfillEmailMessageWasSentCommand. TotalUpdated={TotalUpdated}", total);
    }

    private long GetLastProcessedId()
    {
        var value = _messageSettingsRepository.GetDefault(LastProcessedIdKey, "0");
        // A non-numeric, zero or negative stored value yields 0, so the scan starts from the
        // beginning.
        return long.TryParse(value, out var lastProcessedId) && lastProcessedId > 0 ? lastProcessedId : 0;
    }

    private void SaveLastProcessedId(long lastProcessedId)
    {
        _messageSettingsRepository.Save(new MessageSettingsData
        {
            Key = LastProcessedIdKey,
            Lang = string.Empty,
            Value = lastProcessedId.ToString()
        });
    }
}
