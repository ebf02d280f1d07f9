/*
 * Sends one email described by a SendEmailMessage and reports the attempt to Audit.SendedEmails on
 * the bus. The sender address and mail server settings are read once from handler settings. Handle
 * creates the audit record, SendEmail fills it with the message it builds and sends it, and
 * SendAudit ships the record. The two classes at the end give the record's shape.
 */
using System.Net.Mail;
using System.Text;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Messages;
using Storage.Server.Processing.Services.Emails;

namespace Storage.Server.Processing.Handlers;

public sealed class SendEmailMessageHandler : IMessageHandler<SendEmailMessage>
{
    private readonly ILogger _logger;
    private readonly MailAddress _from;
    private readonly MailSender _mailSender;
    private readonly IBusManager _busManager;

    public SendEmailMessageHandler(ILoggerFactory logger, ISettings settings,IBusManager busManager)
    {
        _logger = logger.CreateLogger("default");
        _busManager = busManager;

        // The sender address and mail client are created only when fromEmail is configured;
        // otherwise both fields stay null. The display name defaults to Notification and the port
        // to 0 when missing.
        string? fromEmail = MessageHandlerSettingsHelper.GetAttStrValue(settings, "fromEmail", null!);
        string? fromName = MessageHandlerSettingsHelper.GetAttStrValue(settings, "fromName", "Notification");
        if (!string.IsNullOrEmpty(fromEmail))
        {
            _from = new MailAddress(fromEmail, fromName);
            _mailSender = new MailSender(
                new EmailConfiguration
                {
                    Login = fromEmail,
                    Password = MessageHandlerSettingsHelper.GetAttStrValue(settings, "password", null!),
                    Host = MessageHandlerSettingsHelper.GetAttStrValue(settings, "host", null!),
                    Port = MessageHandlerSettingsHelper.GetAttIntValue(settings, "port", 0)
                });
        }
    }

    /// <summary>
    /// An audit record is sent after a successful send, and again from the catch with the exception
    /// text added. The exception is then rethrown so the messaging layer still sees the failure.
    /// </summary>
    public void Handle(SendEmailMessage message)
    {
        var audit = new AuditSentEmail
        {
            OriginalMessage = message
        };
        try
        {
            SendEmail(message, audit);
            SendAudit(audit);
        }
        catch (Exception ex)
        {
            audit.Exception = ex.ToString();
            SendAudit(audit);
            throw;
        }
    }

    private void SendEmail(SendEmailMessage message, AuditSentEmail audit)
    {
        // A missing recipient is not treated as an error. The reason goes into the audit record
        // and the method returns normally, so Handle still sends that audit and no exception
        // reaches the caller.
        if (string.IsNullOrEmpty(message?.ToEmail))
        {
            audit.Exception = "'ToEmail' field is empty";
            return;
        }
        var emailTo = new MailAddress(message.ToEmail, message.ToName);

        var mailMessage = new MailMessage(_from, emailTo)
        {
            Subject = message.Subject,
            BodyEncoding = Encoding.UTF8,
            SubjectEncoding = Encoding.UTF8
        };

        // Text and HTML bodies become alternate views, and whitespace-only bodies are left out.
        // IsBodyHtml is set only when an HTML view is added.
        if (!string.IsNullOrWhiteSpace(message.TextBody))
        {
            var textView = AlternateView.CreateAlternateViewFromString(message.TextBody, Encoding.UTF8, "text/plain");
            mailMessage.AlternateViews.Add(textView);
        }

        if (!string.IsNullOrWhiteSpace(message.HtmlBody))
        {
            var htmlView = AlternateView.CreateAlternateViewFromString(message.HtmlBody, Encoding.UTF8, "text/html");
            mailMessage.AlternateViews.Add(htmlView);
            mailMessage.IsBodyHtml = true;
        }

        // The audit copy is filled in before sending, so a send that throws still reports what was
        // attempted.
        audit.SentMessage = new SentMessage
        {
            From = _from.Address,
            To = emailTo.Address,
            Subject = message.Subject,
            TextBody = message.TextBody,
            HtmlBody = message.HtmlBody,
        };

        _mailSender.Send(mailMessage);

        if (_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug("Sent message for user <{MessageToEmail}> type <{MessageSubject}>", message.ToEmail, message.Subject);
        }
    }

    private void SendAudit(AuditSentEmail message) {
        _busManager.Send("Audit.SendedEmails", message);
    }
}

/// <summary>
/// Exception stays null after a successful send, and SentMessage stays null when the recipient was
/// missing.
/// </summary>
public class AuditSentEmail
{
    public SendEmailMessage OriginalMessage { get; set; } = null!;
    public string Exception { get; set; } = null!;
    public SentMessage SentMessage { get; set; } = null!;
}

public class SentMessage
{
    public string From { get; set; } = null!;
    public string To { get; set; } = null!;
    public string Subject { get; set; } = null!;
    public string TextBody { get; set; } = null!;
    public string HtmlBody { get; set; } = null!;
}
