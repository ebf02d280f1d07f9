/*
 * Contract with one entry point that starts a sync from the server for a SyncLocalRequest.
 */
namespace Storage.Server.Services.Impl.Sync
{
    public interface ISyncLocalService
    {
        void StartFromServer(SyncLocalRequest request);
    }
}
