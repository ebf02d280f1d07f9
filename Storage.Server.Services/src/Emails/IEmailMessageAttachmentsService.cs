/*
 * Gets a message attachment by id for a user, with an ignoreUser flag that defaults to false.
 */
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Emails;

public interface IEmailMessageAttachmentsService
{
    EmailMessageAttachment GetMessageAttachment(long id, User user, bool ignoreUser = false);
}
