/*
 * Declares saving a message as a draft or template and sending it; each call takes the acting User
 * and returns an EmailMessage.
 */
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;

namespace Storage.Server.Services.Emails;

public interface IEmailDraftsService
{
    EmailMessage SaveDraft(EmailMessage message, User user, bool endEdit);
    EmailMessage SaveTemplate(EmailMessage message, User user);
    EmailMessage Send(EmailMessage message, User user);
}
