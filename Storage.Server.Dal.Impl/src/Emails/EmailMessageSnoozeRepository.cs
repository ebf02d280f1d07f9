/*
 * Message snooze data access whose constructor hands the storage server connection to
 * RepositoryBase.
 */
using Storage.Server.Dal.Emails;

namespace Storage.Server.Dal.Impl.Emails;

public sealed partial class EmailMessageSnoozeRepository : RepositoryBase, IEmailMessageSnoozeRepository
{
    public EmailMessageSnoozeRepository() : base(ConstsRepositories.StorageServerConnection)
    {

    }
}
