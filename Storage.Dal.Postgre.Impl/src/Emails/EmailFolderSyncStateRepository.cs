/*
 * Keeps one sync-state row per folder in EmailFolderSyncStates, holding the counters from the
 * folder's last sync and when it ran, with each call on its own connection. Save writes the whole
 * state at once, so callers pass every field, not only the changed ones.
 */
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Dal.Postgre.Impl.Emails
{
    public sealed class EmailFolderSyncStateRepository : RepositoryBase, IEmailFolderSyncStateRepository
    {
        public EmailFolderSyncStateRepository(IConnectionProvider connectionProvider) : base(connectionProvider,
        ConstsRepositories.StorageServerConnection)
        {

        }

        public EmailFolderSyncState? Get(long folderId)
        {
            using var conn = GetConnection();
            {
                const string sql = "SELECT \"FolderId\", \"UidValidity\", \"UidNext\", \"MessageCount\", \"HighestModSeq\", \"LastSyncAt\" FROM public.\"EmailFolderSyncStates\" WHERE \"FolderId\" = :folderId";
                // Returns null when the folder has no saved state.
                return conn.Query<EmailFolderSyncState>(sql, new { folderId }).FirstOrDefault();
            }
        }

        public void Save(EmailFolderSyncState state)
        {
            using var conn = GetConnection();
            {
                // Upserts on FolderId. A new row is inserted only if the folder exists; otherwise
                // the SELECT yields no row and nothing is written. An existing row has every value
                // replaced with the new ones.
                const string sql = "INSERT INTO public.\"EmailFolderSyncStates\" (\"FolderId\", \"UidValidity\", \"UidNext\", \"MessageCount\", \"HighestModSeq\", \"LastSyncAt\") SELECT :FolderId, :UidValidity, :UidNext, :MessageCount, :HighestModSeq, :LastSyncAt WHERE EXISTS (SELECT 1 FROM public.\"EmailFolders\" f WHERE f.\"Id\" = :FolderId) ON CONFLICT (\"FolderId\") DO UPDATE SET \"UidValidity\" = EXCLUDED.\"UidValidity\", \"UidNext\" = EXCLUDED.\"UidNext\", \"MessageCount\" = EXCLUDED.\"MessageCount\", \"HighestModSeq\" = EXCLUDED.\"HighestModSeq\", \"LastSyncAt\" = EXCLUDED.\"LastSyncAt\"";
                conn.Execute(sql, state);
            }
        }
    }
}
