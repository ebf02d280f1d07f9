/*
 * Saves a message as a draft or a template, or sends it, each for a given user and returning a
 * message.
 */
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Emails;

public interface IEmailDraftsService
{
    EmailMessage SaveDraft(EmailMessage message, User user, bool endEdit);
    EmailMessage SaveTemplate(EmailMessage message, User user);
    EmailMessage Send(EmailMessage message, User user);
}
