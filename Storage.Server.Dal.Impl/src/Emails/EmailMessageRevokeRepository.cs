/*
 * Message revoke data access whose constructor hands the storage server connection to
 * RepositoryBase.
 */
using Storage.Server.Dal.Emails;

namespace Storage.Server.Dal.Impl.Emails;

public partial class EmailMessageRevokeRepository : RepositoryBase, IEmailMessageRevokeRepository
{
    public EmailMessageRevokeRepository() : base(ConstsRepositories.StorageServerConnection)
    {

    }
}
