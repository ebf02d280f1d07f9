/*
 * Builds two results from one request type: a message for sending and an email message entity.
 */
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Messages;
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Services.Emails;

public interface IEmailBuilder
{
    SendEmailMessage GetMessage(GetMessageEntity request);
    EmailMessage GetEmailMessage(GetMessageEntity request);
}
