/*
 * Time-sent data access whose constructor hands the storage server connection to RepositoryBase.
 */
using Storage.Server.Dal.Emails;

namespace Storage.Server.Dal.Impl.Emails;

public partial class EmailTimeSentRepository : RepositoryBase, IEmailTimeSentRepository
{
    public EmailTimeSentRepository() : base(ConstsRepositories.StorageServerConnection)
    {

    }
}
