/*
 * Reads and deletes client application types and their versions through Dapper, and each method
 * opens its own connection from the base class. Type queries left-join the versions table and keep
 * only the current version or none, so each returned type carries its current version fields.
 * Version queries read the versions table directly. Lookups by type id go through a name mapping
 * rather than the Id column.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Dapper;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Impl.Chats
{
	public class ClientApplicationTypesRepository : RepositoryBase, IClientApplicationTypesRepository
	{
		#region Constructors

		public ClientApplicationTypesRepository() : base(ConstsRepositories.StorageServerConnection)
		{
		}
		#endregion

		#region IClientApplicationTypesRepository members inplementation

		public ClientApplicationType Add(long userId, ClientApplicationType type)
		{
			return type;
		}

		public IEnumerable<ClientApplicationType> GetTypes()
		{
			// A type that has versions but none marked current is dropped by the WHERE clause,
			// since none of its joined rows pass either test. A type with no versions at all
			// survives through the IS NULL branch, with null version fields.
			string query = @"SELECT ct.[Id], ct.[Name], ct.[Title], ct.[AllowedDeviceType], ct.[PushCertificateFileName], ct.[PushCertificatePassword], ctv.[Version], ctv.[DistributiveServerUrl], ctv.[DeployDate]
						FROM [ClientApplicationTypes] AS ct
						LEFT OUTER JOIN [dbo].[ClientApplicationTypeVersions] AS ctv ON [ctv].[ApplicationTypeId] = [ct].Id
						WHERE [ctv].IsCurrent = 1 OR [ctv].IsCurrent IS NULL
						ORDER BY ct.[Name];";

			using (IDbConnection db = GetConnection())
				return db.Query<ClientApplicationType>(query, commandType: CommandType.Text);
		}

		public ClientApplicationType Get(long userId, long typeId)
		{
			return GetClientApplicationTypeLocal(typeId);
		}
		private ClientApplicationType GetClientApplicationTypeLocal(long typeId)
		{
			// The id is turned into a type name and the row is matched on Name, not Id, so the
			// result depends on that mapping.
			var typeName = Extensions.GetAppTypeName(typeId);
			string query = @"SELECT ct.[Id], ct.[Name], ct.[Title], ct.[AllowedDeviceType], ct.[PushCertificateFileName], ct.[PushCertificatePassword], ctv.[Version], ctv.[DistributiveServerUrl], ctv.[DeployDate]
				FROM [ClientApplicationTypes] AS ct
					LEFT OUTER JOIN [dbo].[ClientApplicationTypeVersions] AS ctv ON [ctv].[ApplicationTypeId] = [ct].Id
					WHERE ([ctv].IsCurrent = 1 OR [ctv].IsCurrent IS NULL) AND ct.[Name] = @name;";

			using (IDbConnection db = GetConnection())
				return db.Query<ClientApplicationType>(query, new { name = typeName }, commandType: CommandType.Text)
					.CustomFirst();
		}

		public ClientApplicationType Update(long userId, ClientApplicationType type)
		{
			return type;
		}

		public void Remove(long userId, long clientApplicationTypeId)
		{
			// Both statements run in one batch, and version rows are deleted before the type row
			// so no version is left referring to a removed type.
			string query = @"DELETE FROM [dbo].[ClientApplicationTypeVersions] WHERE [ApplicationTypeId] = @clientApplicationTypeId;
						  DELETE FROM [ClientApplicationTypes] WHERE Id = @clientApplicationTypeId;";

			using (IDbConnection db = GetConnection())
				db.Execute(query, new { userId, clientApplicationTypeId }, commandType: CommandType.Text);
		}

		public IEnumerable<ClientApplicationTypeVersion> GetAppTypeVersions(long appTypeId)
		{
			// Returns every version of the type, current or not, in no set order.
			string query = @"SELECT [Id], [Version], [DistributiveServerUrl],[DeployDate]
							FROM [dbo].[ClientApplicationTypeVersions]
							WHERE [ApplicationTypeId] = @appTypeId;";

			using (IDbConnection db = GetConnection())
				return db.Query<ClientApplicationTypeVersion>(query, new { appTypeId }, commandType: CommandType.Text);
		}

		public ClientApplicationTypeVersion GetCurrentVersion4AppType(long userId, long appTypeId)
		{
			// If more than one version is flagged current, the one with the highest Id wins.
			string query = @"SELECT TOP 1 [Id], [Version], [DistributiveServerUrl], [DeployDate]
						FROM [dbo].[ClientApplicationTypeVersions]
						WHERE [ApplicationTypeId] = @appTypeId AND [IsCurrent]=1
						ORDER BY [Id] DESC;";

			using (IDbConnection db = GetConnection())
				return db.Query<ClientApplicationTypeVersion>(query, new { appTypeId }, commandType: CommandType.Text)
						.CustomFirst();
		}

		public ClientApplicationTypeVersion GetVersionById(long userId, long versionId)
		{
			string query = @"SELECT TOP 1 [Id], [Version], [DistributiveServerUrl], [DeployDate]
						FROM [dbo].[ClientApplicationTypeVersions]
						WHERE [Id] = @versionId
						ORDER BY [Id] DESC;";

			using (IDbConnection db = GetConnection())
				return db.Query<ClientApplicationTypeVersion>(query, new { versionId }, commandType: CommandType.Text)
						.CustomFirst();
		}
		#endregion
	}
}
