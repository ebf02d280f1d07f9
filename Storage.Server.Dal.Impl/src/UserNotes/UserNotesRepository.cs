/*
 * Stores one note per user in the UserNotes table of the base repository's schema. Get returns
 * null when the user has no note, and Update writes the note in place or inserts it.
 */
using Dapper;
using Storage.Server.Dal.UserNotes;
using Storage.Server.Dal.UserNotes.Entities;
using System;
using System.Data;
using System.Linq;

namespace Storage.Server.Dal.Impl.UserNotes;

[Obsolete("Old")]
public class UserNotesRepository : RepositoryBase, IUserNotesRepository
{
	public UserNotesRepository() : base(ConstsRepositories.StorageServerConnection)
	{ }

	public UserNote Get(long userId)
	{
		using IDbConnection connection = GetConnection();
		string query = $@" SELECT UserId, Note FROM [{Schema}].[UserNotes] with(nolock) WHERE UserId = @userId";

		return connection.Query<UserNote>(query, new { userId })
			.FirstOrDefault();
	}

	public void Update(UserNote userNote)
	{
		using IDbConnection connection = GetConnection();
		// The existence check picks between UPDATE and INSERT, so calling this again for the same
		// user overwrites the note rather than adding a row.
		string query = @$"	IF (SELECT TOP 1 1 FROM [{Schema}].[UserNotes] with(nolock) WHERE UserId = @userId) IS NOT NULL
									UPDATE [{Schema}].[UserNotes] 
											SET Note = @note 
										WHERE userId = @userId
								ELSE
									INSERT INTO [{Schema}].[UserNotes](UserId, Note)
									VALUES(@userId, @note)	";

		connection.Query(query, new { userNote.UserId, userNote.Note });
	}
}
