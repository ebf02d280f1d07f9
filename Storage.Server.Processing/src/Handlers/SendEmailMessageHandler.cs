/*
 * Sends a notification e-mail and reports every attempt on the bus. The constructor reads the
 * sender address, display name and mail server settings once. Handle composes the mail from the
 * message's recipient, subject and bodies, sends it, and then sends an AuditSentEmail. That record
 * carries the original message, the composed mail and any error text.
 */
using System;
using System.Net.Mail;
using System.Text;

using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

using Storage.Server.Contracts.Messages;
using Storage.Server.Processing.Services.Emails;

namespace Storage.Server.Processing.Handlers;

public sealed class SendEmailMessageHandler : IMessageHandler<SendEmailMessage>
{
    private readonly ILogger _logger;
    private readonly MailAddress _from;
    private readonly MailSender _mailSender;
    private readonly IBusManager _busManager;

    public SendEmailMessageHandler(ILoggerFactory logger, ISettings settings, IBusManager busManager)
    {
        _logger = logger.CreateLogger("default");
        _busManager = busManager;
        var login = MessageHandlerSettingsHelper.GetAttStrValue(settings, "fromEmail");
        var fromName = MessageHandlerSettingsHelper.GetAttStrValue(settings, "fromName", "Notification");
        // The sender address and the mail sender are created only when fromEmail is set; the
        // display name defaults to Notification.
        if (!string.IsNullOrEmpty(login))
        {
            _from = new MailAddress(login, fromName);
            var cfg = new EmailConfiguration
            {
                Login = login,
                Password = MessageHandlerSettingsHelper.GetAttStrValue(settings, "password"),
                Host = MessageHandlerSettingsHelper.GetAttStrValue(settings, "host"),
                Port = MessageHandlerSettingsHelper.GetAttIntValue(settings, "port")
            };
            _mailSender = new MailSender(cfg);
        }
    }

    public void Handle(SendEmailMessage message)
    {
        var auditMessage = new AuditSentEmail
        {
            OriginalMessage = message
        };
        // The audit is sent on both paths: after a successful send, and on failure with the
        // exception text, after which the exception is rethrown.
        try
        {
            SendEmail(message, auditMessage);
            SendAudit(auditMessage);
        }
        catch (Exception e)
        {
            auditMessage.Exception = e.ToString();
            SendAudit(auditMessage);
            throw;
        }
    }

    private void SendEmail(SendEmailMessage message, AuditSentEmail audit)
    {
        // A null message or an empty ToEmail raises no exception. The audit records the error text
        // and is then sent through the success path.
        if (string.IsNullOrEmpty(message?.ToEmail))
        {
            audit.Exception = "'ToEmail' field is empty";
            return;
        }

        var to = new MailAddress(message.ToEmail, message.ToName);
        var mail = new MailMessage(_from, to)
        {
            Subject = message.Subject,
            BodyEncoding = Encoding.UTF8,
            SubjectEncoding = Encoding.UTF8
        };
        if (!string.IsNullOrWhiteSpace(message.TextBody))
        {
            var plainView = AlternateView.CreateAlternateViewFromString(message.TextBody, Encoding.UTF8, "text/plain");
            mail.AlternateViews.Add(plainView);
        }

        // Text and HTML bodies become separate alternate views; IsBodyHtml is set only when an
        // HTML body is present.
        if (!string.IsNullOrWhiteSpace(message.HtmlBody))
        {
            var htmlView = AlternateView.CreateAlternateViewFromString(message.HtmlBody, Encoding.UTF8, "text/html");
            mail.AlternateViews.Add(htmlView);
            mail.IsBodyHtml = true;
        }

        // The audit copy is filled in before Send, so a failed send still reports the mail that
        // was attempted.
        audit.SentMessage = new SentMessage
        {
            From = _from.Address,
            To = to.Address,
            Subject = message.Subject,
            TextBody = message.TextBody,
            HtmlBody = message.HtmlBody
        };

        _mailSender.Send(mail);
        if (_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug("Sent message for user <{MessageToEmail}> type <{MessageSubject}>", message.ToEmail, message.Subject);
        }
    }

    private void SendAudit(AuditSentEmail message)
    {
        // Audit records go to the Audit.SendedEmails destination through Send, not Publish.
        _busManager.Send("Audit.SendedEmails", message);
    }
}

/// <summary>
/// Audit record for one attempt: Exception holds the error text and stays null on success, and
/// SentMessage is null when no mail was composed.
/// </summary>
public class AuditSentEmail
{
    public SendEmailMessage OriginalMessage { get; set; }
    public string Exception { get; set; }
    public SentMessage SentMessage { get; set; }
}

public class SentMessage
{
    public string From { get; set; }
    public string To { get; set; }
    public string Subject { get; set; }
    public string TextBody { get; set; }
    public string HtmlBody { get; set; }
}
