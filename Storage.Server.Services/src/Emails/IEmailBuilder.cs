/*
 * Declares building mail from one GetMessageEntity, either as a SendEmailMessage or as an
 * EmailMessage.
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
