/*
 * Indexes batches of email messages through the search email service. Handle indexes each
 * message's items synchronously on the caller's thread. Each constructed instance also starts its
 * own thread running Process. That thread polls a static buffer shared by all instances, takes
 * everything in it under a lock and indexes the batch, until Dispose ends the loop after its
 * current sleep.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Services.Impl.Contacts;
using Task = System.Threading.Tasks.Task;

namespace Storage.Server.Processing.Handlers;

public sealed class IndexingEmailMessageHandler : IMessageHandler<IndexingEmailMessage>
{
    private readonly ISearchEmailService _searchEmailService;
    private readonly ILogger _logger;
    private bool _isStart;
    /// <summary>
    /// Static, so one buffer serves every handler instance and every polling thread; it is copied
    /// and cleared under _lock.
    /// </summary>
    private static readonly List<EmailMessage> _buffer = new List<EmailMessage>(200);
    private static readonly object _lock = new object();

    public IndexingEmailMessageHandler(
        ISearchEmailService searchEmailService,
        ILoggerFactory loggerFactory)
    {
        _isStart = true;
        // The thread starts before _logger and _searchEmailService are assigned below.
        Thread t = new Thread(Process);
        t.Start();
        
        _logger = loggerFactory.CreateLogger("IndexingEmailMessageHandler");

        _searchEmailService = searchEmailService;
    }
    
    public void Handle(IndexingEmailMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        Indexing(message.Items);
    }

    private void Indexing(List<EmailMessage> emailMessages)
    {
        // Max throws InvalidOperationException for an empty list, so a message with no items fails
        // before anything reaches the search service.
        var maxId = emailMessages.Max(x => x.Id);
    
        if (_logger.IsEnabled(LogLevel.Information))
            _logger.LogInformation("Email indexing count: {EmailMessagesCount} maxId:{MaxId}", emailMessages.Count, maxId);

        _searchEmailService.Indexing(emailMessages);

        if (_logger.IsEnabled(LogLevel.Information))
            _logger.LogInformation("Email indexed count: {EmailMessagesCount}", emailMessages.Count);
    }

    private void Process()
    {
        int sleepTime = 1;
        while (_isStart)
        {
            try
            {
                // The unlocked count check avoids taking the lock on idle polls; the count is
                // checked again inside the lock before copying.
                if (_buffer.Count > 0)
                {
                    List<EmailMessage>? list = null;
                    lock (_lock)
                    {
                        if (_buffer.Count > 0)
                        {
                            list = _buffer.ToList();
                            _buffer.Clear();
                        }
                    }
                    
                    if(list != null)
                        Indexing(list);
                }
                else
                {
                    // Idle polls lengthen the wait by one second up to five (2, 3, 4, 5, 5
                    // seconds). The wait is not reset after a batch is found.
                    if(sleepTime<5)
                        sleepTime++;
                }
                Thread.Sleep(sleepTime*1000);
            }
            catch (Exception e)
            {
                // Errors are logged and the loop keeps polling.
                _logger.LogError(e, "{ExMessage}", e.Message);
            }
        }
    }


    public void Dispose()
    {
        _isStart = false;
    }
}
