/*
 * Records a planned send time for an email message by passing each message's MessageId, UserId and
 * SendTime to the email time-sent service, with a log line before and after.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Messages;
using Storage.Server.Services.Emails;

namespace Storage.Server.Processing.Handlers;

public sealed class PlanSendEmailMessageHandler : IMessageHandler<PlanSendEmailMessage>
{
   private readonly IEmailTimeSentService _service;
   private readonly ILogger _logger;

   public PlanSendEmailMessageHandler(IEmailTimeSentService service, ILoggerFactory loggerFactory)
   {
      _service = service;
      _logger = loggerFactory.CreateLogger<PlanSendEmailMessageHandler>();
   }

   public void Handle(PlanSendEmailMessage message)
   {
      ArgumentNullException.ThrowIfNull(message);
      // The IsEnabled checks skip building the log arguments when Information logging is off. The
      // closing log line is reached only if Put returns without throwing.
      if (_logger.IsEnabled(LogLevel.Information)) {
         _logger.LogInformation("Process message: MessageId={MessageMessageId};UserId={MessageUserId};SendTime:{MessageSendTime}",message.MessageId, message.UserId, 
         message.SendTime);
      }
      _service.Put(message.MessageId, message.UserId, message.SendTime);
      if (_logger.IsEnabled(LogLevel.Information)) {
         _logger.LogInformation("End process message: MessageId={MessageMessageId};UserId={MessageUserId};SendTime:{MessageSendTime}",message.MessageId, message.UserId,
         message.SendTime);
      }
   }
}
