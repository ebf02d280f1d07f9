/*
 * Writes feedback entries to PostgreSQL and reads them all back. File ids are stored as one
 * comma-separated text value: Save joins them and Get splits them back into a long array.
 */
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Settings.Entities;
using Storage.Server.Dal.Settings;
using System;
using System.Linq;

namespace Storage.Dal.Postgre.Impl.Settings
{
	public sealed class FeedbackRepository : RepositoryBase, IFeedbackRepository
	{
		public FeedbackRepository(IConnectionProvider connectionProvider)
			: base(
			   connectionProvider,
		   ConstsRepositories.StorageServerConnection)
		{
		}
		public Feedback Save(Feedback entity)
		{
			if (entity == null)
				throw new ArgumentNullException(nameof(entity));

			const string query =
				"INSERT INTO public.\"Feedbacks\"  (\"Title\",\"UserId\",\"Message\",\"ContactName\" ,\"Contact\",\"Ip\",\"Rating\",\"Version\",\"FileIds\",\"Type\",\"From\") VALUES (:Title,:UserId,:Message,:ContactName ,:Contact,:Ip,:Rating,:Version,:FileIds,:Type,:From) RETURNING \"Id\"; ";

			using (var dapperConnection = GetConnection())
			{
				// A null FileIds is stored as an empty string, and [5, 12] is stored as "5,12".
				// Get turns the empty string back into an empty array, not null.
				var fileIdsString = string.Empty;

				if (entity.FileIds != null)
				{
					fileIdsString = string.Join(",", entity.FileIds);
				}

				// RETURNING "Id" hands back the generated key, which is copied onto the entity
				// before it is returned. Only the columns named in the INSERT are written.
				entity.Id = dapperConnection.ExecuteScalar<long>(query, new { entity.Id, entity.Title, entity.UserId, entity.Message, entity.ContactName, entity.Ip, entity.Rating, entity.Contact, entity.Version, entity.Type, FileIds = fileIdsString, entity.From, entity.OsVersion, entity.License });

			}
			return entity;
		}


		/// <summary>
		/// Returns every row of the table with no ordering. Rows are read as dynamic and mapped by
		/// hand so that FileIds can be parsed, and a stored value that is not a comma list of
		/// integers makes long.Parse throw.
		/// </summary>
		public List<Feedback>  Get(FeedbackRequest entity)
		{
			const string query =
				"SELECT \"Id\" ,\"Title\",\"UserId\",\"Message\",\"ContactName\" ,\"Contact\",\"Ip\",\"Rating\",\"Version\",\"FileIds\",\"Type\",\"From\"  FROM public.\"Feedbacks\" ";

			using (var dapperConnection = GetConnection())
			{
				// FileIds holds the comma-joined text that Save writes, so it is split back into ids.
				var items = dapperConnection.Query(query).Select(x => new Feedback
				{
					Id = x.Id, Title = x.Title, UserId = x.UserId, Message = x.Message, ContactName = x.ContactName, Contact = x.Contact,
					Ip = x.Ip, Rating = x.Rating, Version = x.Version, Type = x.Type, From = x.From,
					FileIds = ((string)x.FileIds)?.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToArray(),
				}).ToList();
				return items;

			}
			
		}
	}
}
