/*
 * Stores OAuth signing keys in PostgreSQL through Dapper, with one short-lived connection per
 * call. A key is added once per Kid, RetireOthers stamps a retirement time on every other key that
 * is still active, and DeleteRetiredBefore removes keys retired before a cutoff. Keys whose
 * RetiredAt is null are never deleted by this class.
 */
using System;
using System.Collections.Generic;
using Dapper;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;

namespace Storage.Dal.Postgre.Impl.Auth
{
	public sealed class OAuthSigningKeyRepository : RepositoryBase, IOAuthSigningKeyRepository
	{
		public OAuthSigningKeyRepository(IConnectionProvider connectionProvider)
			: base(connectionProvider, ConstsRepositories.StorageServerConnection)
		{
		}

		public List<OAuthSigningKey> GetAll()
		{
			const string query =
				@"SELECT ""Kid"", ""Alg"", ""PublicJwk"", ""CreatedAt"", ""RetiredAt"" FROM public.""OAuthSigningKeys""";

			using (System.Data.IDbConnection connection = GetConnection())
			{
				return connection.Query<OAuthSigningKey>(query).AsList();
			}
		}

		public void AddIfNotExists(OAuthSigningKey key)
		{
			ArgumentNullException.ThrowIfNull(key);

			// A duplicate Kid is ignored instead of failing, and the stored row stays unchanged.
			const string query =
				@"INSERT INTO public.""OAuthSigningKeys"" (""Kid"", ""Alg"", ""PublicJwk"", ""CreatedAt"") " +
				@"VALUES (:Kid, :Alg, :PublicJwk, :CreatedAt) ON CONFLICT (""Kid"") DO NOTHING;";

			using (System.Data.IDbConnection connection = GetConnection())
			{
				// SpecifyKind relabels the time as Unspecified without shifting its clock value,
				// so the caller's wall-clock time is what gets sent.
				connection.Execute(query, new
				{
					key.Kid,
					key.Alg,
					key.PublicJwk,
					CreatedAt = DateTime.SpecifyKind(key.CreatedAt, DateTimeKind.Unspecified)
				});
			}
		}

		/// <summary>
		/// Keys already retired keep their earlier RetiredAt, and the current Kid is never touched.
		/// </summary>
		public void RetireOthers(string currentKid, DateTime retiredAt)
		{
			const string query =
				@"UPDATE public.""OAuthSigningKeys"" SET ""RetiredAt"" = :retiredAt WHERE ""RetiredAt"" IS NULL AND ""Kid"" <> :currentKid;";

			using (System.Data.IDbConnection connection = GetConnection())
			{
				connection.Execute(query, new
				{
					currentKid,
					retiredAt = DateTime.SpecifyKind(retiredAt, DateTimeKind.Unspecified)
				});
			}
		}

		/// <summary>
		/// The cutoff is strict, so a key retired exactly at before is kept.
		/// </summary>
		public void DeleteRetiredBefore(DateTime before)
		{
			const string query =
				@"DELETE FROM public.""OAuthSigningKeys"" WHERE ""RetiredAt"" IS NOT NULL AND ""RetiredAt"" < :before;";

			using (System.Data.IDbConnection connection = GetConnection())
			{
				connection.Execute(query, new {before = DateTime.SpecifyKind(before, DateTimeKind.Unspecified)});
			}
		}
	}
}
