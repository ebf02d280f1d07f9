/*
 * Reads and writes one free-text note per user in the UserNotes table, opening a new connection
 * for each call from the user-actions connection key.
 */
using Npgsql;
using Dapper;
using Storage.Server.Dal;
using Microsoft.Extensions.Configuration;
using Storage.Server.Dal.UserNotes;
using Storage.Server.Dal.UserNotes.Entities;

namespace Storage.Dal.Postgre.Impl.UserNotes
{
    [Obsolete("Old")]
    public class UserNotesRepository : RepositoryBase, IUserNotesRepository
    {
        public UserNotesRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerUserActions)
        {
            
        }
        public UserNote Get(long userId)
        {
            // Returns the default UserNote, which is null for a class, when no row matches userId.
            using var db = GetConnection();
            string query = @" SELECT ""UserId"", ""Note"" FROM public.""UserNotes"" WHERE ""UserId""= @userId";
            return db.Query<UserNote>(query, new { userId })
                .FirstOrDefault();
        }

        public void Update(UserNote userNote)
        {
            using var db = GetConnection();
            // Inserts the note, or overwrites Note if a row for UserId already exists, so callers
            // need not check first. ON CONFLICT needs a unique index or constraint on UserId.
            string sql = @"INSERT INTO public.""UserNotes""(""UserId"", ""Note"") VALUES(@userId,@note) ON CONFLICT(""UserId"") DO UPDATE SET ""Note"" = @note";
            db.Query(sql, new {userId= userNote.UserId, note= userNote.Note });
        }
    }
}
