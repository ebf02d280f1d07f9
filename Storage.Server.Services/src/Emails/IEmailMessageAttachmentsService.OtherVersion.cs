/*
 * Declares fetching an attachment by id for a User, ignoreUser defaulting to false.
 */
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Emails;

public interface IEmailMessageAttachmentsService
{
	EmailMessageAttachment GetMessageAttachment(long id, User user, bool ignoreUser = false);
}
