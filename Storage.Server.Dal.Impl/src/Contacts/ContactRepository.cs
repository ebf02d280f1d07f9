/*
 * Reads and writes rows of the Contacts table through Dapper, and each method opens and disposes
 * its own connection from the base class. Every read starts from SelectQuery, which joins Users so
 * a contact also carries the linked user's id and photo. Every read filters out State -1, the
 * value Delete writes. Save inserts by ExternalId or updates by Id and writes the resulting Id
 * back onto each item, getting a Jid from GetNewJidNumber, which calls ExistJid until an unused
 * value appears. Union folds one contact into another across related tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using Dapper;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Contacts;
using Storage.Server.Dal.Auth.Entities;

namespace Storage.Server.Dal.Impl.Contacts
{
	public sealed class ContactRepository : RepositoryBase, IContactRepository
	{
		public ContactRepository()
			: base(ConstsRepositories.StorageServerConnection)
		{
		}

		/// <summary>
		/// Passing null for imageId clears the avatar. Modified is stamped with UTC time, and an id
		/// that matches no row changes nothing without raising an error.
		/// </summary>
		public void UpdateAvatar(long id, long? imageId)
		{
			const string sql = @"update [dbo].[Contacts]  set [ImageId]=@ImageId, [Modified]=@Modified WHERE [Id]= @id";
			
			using (var cnn = GetConnection())
				cnn.Query<int>(
					sql,
					new  { ImageId = imageId, Modified = DateTime.UtcNow, id },
					commandType: CommandType.Text);
		}

		/// <summary>
		/// Paging is added only when offset or size is given. For example, offset 20 with size 10
		/// yields ORDER BY c.[Id] OFFSET 20 ROWS FETCH NEXT 10 ROWS ONLY. Size alone starts at
		/// offset 0, and offset alone returns every remaining row. With neither, the query has no
		/// ORDER BY, so row order is unspecified.
		/// </summary>
		public List<Contact> GetAll(long? offset = null, int? size = null)
		{
			string postQuery = string.Empty;
			if (offset.HasValue || size.HasValue)
			{
				// Both values are numeric, so the interpolation can only insert digits. SQL Server
				// accepts OFFSET only after an ORDER BY, which is why the ordering is part of this
				// string.
				postQuery = $"ORDER BY c.[Id] OFFSET {offset ?? 0} ROWS" + (size.HasValue ? $" FETCH NEXT {size.Value} ROWS ONLY" : string.Empty);
			}

			string query = SelectQuery + "\n\t\t\t\twhere c.[State] <> @deleted " + postQuery + " ";

			using (var cnn = GetConnection())
				return cnn.Query<Contact>(query, new {deleted=-1}, commandType: CommandType.Text).ToList();
		}

		/// <summary>
		/// Soft delete: the row stays in the table with State -1, so every read here skips it,
		/// while ExistJid still sees its Jid.
		/// </summary>
		public void Delete(long id)
		{
			string sql = $" UPDATE [dbo].[Contacts] SET State={-1} WHERE Id=@id";
			using (var cnn = GetConnection())
				cnn.Execute(sql, new{id}, commandType: CommandType.Text);
		}

		/// <summary>
		/// Returns null when the id is missing or soft-deleted. If several users share the contact,
		/// the join yields several rows and the first is taken.
		/// </summary>
		public Contact Get(long id, ISessionContext? sessionContext = null)
		{
			using (var cnn = GetConnection())
			{
				var parameters = new DynamicParameters();
				parameters.Add("@id", id);
				parameters.Add("@deleted", -1);

				string queryGetContact = SelectQuery + " where c.[Id] =@id AND c.[State] <> @deleted";
				return cnn.Query<Contact>(queryGetContact, parameters, commandType: CommandType.Text).FirstOrDefault();
			}
		}

		/// <summary>
		/// When FastAny reports no ids, this returns an empty list without opening a connection.
		/// The ids are inlined as numbers, missing or deleted ids simply drop out, and the result
		/// order need not follow the input.
		/// </summary>
		public List<Contact> Get(List<long> ids, ISessionContext? sessionContext = null)
		{
			if (!ids.FastAny())
			{
				return new List<Contact>(0);
			}

			using (var cnn = GetConnection())
			{
				var parameters = new DynamicParameters();
				var idTable = ids.Select(x => new {ID = x}).ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]");
				parameters.Add("@ids", idTable);
				parameters.Add("@deleted", -1);

				string queryGetContact = SelectQuery + " where c.[Id] IN(" + string.Join(",", ids) + ") AND c.[State] <> @deleted";
				return cnn.Query<Contact>(queryGetContact, parameters, commandType: CommandType.Text).ToList();
			}
		}

		public List<Contact> GetUsersByPhones(List<string> phones)
		{
			// Duplicate phones are removed before the list is sent as a table-valued parameter.
			// Matching is an exact comparison with PhoneNumber, which Save stores after
			// NormalizePhone, so inputs match only in that same form.
			var idTable = phones.Select(x => new { ID = x }).Distinct().ToDataTable().AsTableValuedParameter("[dbo].[ListOfStrings]");
			using (var cnn = GetConnection())
			{
				var parameters = new DynamicParameters();
				parameters.Add("@ids", idTable);
				parameters.Add("@deleted", -1);

				string queryGetContact = SelectQuery + " where c.[PhoneNumber] IN (SELECT ID FROM @ids) AND c.[State] <> @deleted";
				return cnn.Query<Contact>(queryGetContact, parameters, commandType: CommandType.Text).ToList();
			}
		}

		/// <summary>
		/// Mutates the given items in place and returns the same list. Null entries are skipped and
		/// left in it. An item with Id above 0 is updated; any other item goes through the insert
		/// query.
		/// </summary>
		public List<Contact> Save(List<Contact> items)
		{
			ArgumentNullException.ThrowIfNull(items);
			// Looks up ExternalId first. If a row already has it, that row's Id is returned and
			// nothing is written, so resaving a new item with a known ExternalId links it to the
			// existing contact. The NOT EXISTS guard repeats the check at insert time.
			const string queryInsert = @"
				DECLARE @ContactId BIGINT 
				
				SELECT TOP 1 @ContactId = [Id] FROM [dbo].[Contacts] c WITH(NOLOCK) WHERE c.[ExternalId]=@ExternalId

				IF @ContactId IS NULL
				BEGIN
					INSERT INTO [dbo].[Contacts]
						   ([Type]
						   ,[FullName]
                           ,[FirstName]
                           ,[Surname]
                           ,[MiddleName]
                           ,[Json]
						   ,[Email]
                           ,[IsConfirmed]
                           ,[Jid]
                           ,[ImportedByUserId]
						   ,[BirthDate]
						   ,[ImageId]
						   ,[Login]
						   ,[Notes]
						   ,[ArchivedDate]
						   ,[State]
						   ,[ExternalId]
						   ,[PhoneNumber]
                           ,[AddressId]
						   ,[Address])
					 SELECT
						   @Type
						   ,@FullName,@FirstName,@Surname,@middleName,@Json
						   ,@Email,@IsConfirmed,@Jid,@ImportedByUserId
						   ,@BirthDate
						   ,@ImageId
						   ,@Login
						   ,@Notes
						   ,@ArchivedDate
						   ,@State
						   ,@ExternalId
						   ,@PhoneNumber
                           ,@AddressId
						   ,@Address WHERE NOT EXISTS(SELECT TOP 1 1 FROM [dbo].[Contacts] c WITH(NOLOCK) WHERE c.[ExternalId]=@ExternalId)
								
						SELECT @@IDENTITY; END 
				ELSE 
						SELECT @ContactId ";
			// Overwrites every listed column, so a property left null on the item clears that
			// column. It returns @Id whether or not a row matched.
			const string queryUpdateContact = @"
					UPDATE [dbo].[Contacts]
							   SET [Type]=@Type
						   ,[FullName]=@FullName,[FirstName]=@FirstName,[Surname]=@Surname,[MiddleName]=@MiddleName,[Json]=@Json
						   ,[BirthDate]=@BirthDate
						   ,[ImageId]=@ImageId
						   ,[Login]=@Login,[Email]=@Email,[IsConfirmed]=@IsConfirmed,[Jid]=@Jid,[ImportedByUserId]=@ImportedByUserId
						   ,[Notes]=@Notes
						   ,[ArchivedDate]=@ArchivedDate
						   ,[State]=@State
						   ,[ExternalId]=@ExternalId
						   ,[PhoneNumber]= @PhoneNumber
                           ,[AddressId] = @AddressId
						   ,[Address] = @Address
						WHERE [Id]=@Id; SELECT @Id ";

			using (var cnn = GetConnection())
			{
				foreach (var item in items)
				{
					if (item != null)
					{
						// The Jid is filled before choosing insert or update, so an existing
						// contact saved without a Jid also receives a new one.
						if (string.IsNullOrEmpty(item.Jid))
						{
							item.Jid = GetNewJidNumber();
						}

						item.OriginalType = item.Type;

						string queryContacts = queryInsert;
						if (item.Id > 0)
						{
							queryContacts = queryUpdateContact;
						}

						// Lowercasing happens before the parameter object is built, so an
						// ExternalId that falls back to Email is stored lowercased too.
						item.Email = item.Email?.ToLowerInvariantLocal();
						item.FullName = item.GetFullName();
						// State is always 1, so saving a soft-deleted contact revives it. FullName
						// falls back to Login, ExternalId falls back to Email and then to Login,
						// and an empty phone is stored as null. The scalar result becomes the
						// item's Id.
						item.Id = cnn.ExecuteScalar<long>(
								queryContacts,
								new
								{
									Type = (int)item.Type,
									item.ImportedByUserId,
									item.Jid,
									item.Email,
									item.IsConfirmed,
									item.MiddleName,
									item.FirstName,
									item.Json,
									item.Surname,
									FullName = item.FullName ?? item.Login,
									item.BirthDate,
									item.ImageId,
									Login = item.Login,
									Notes = item.Comment,
									item.ArchivedDate,
									State = 1,
									UserId = item.UserId,
									ExternalId = item.ExternalId ?? item.Email ?? item.Login,
									item.Id, 
									PhoneNumber = !string.IsNullOrEmpty(item.PhoneNumber) ? item.PhoneNumber.NormalizePhone() : null, 
									item.AddressId,
									item.Address,
									item.Company,
									item.City,
									item.Department
								},
								commandType: CommandType.Text
							);
					}
				}
				return items;
			}
		}

		/// <summary>
		/// Collects WHERE fragments that SqlHelper.GetWhere joins with AND. The deleted filter is
		/// always added, so the list is never empty.
		/// </summary>
		public List<Contact> Search(ContactSearchRequest request)
		{
			ArgumentNullException.ThrowIfNull(request);
			var filters = new List<string>();

			if (request.CustomerIds.FastAny())
			{
				string customerIdWhere = "u.[CustomerId] IN (" + string.Join(",", request.CustomerIds) + ")";
				if (request.Ids.FastAny())
				{
					var or = " OR ";
					// With both customer ids and ids, the two sets are ORed only when IsConcut is
					// set and Query is not blank; otherwise both must hold. For example, Ids
					// [5,7], CustomerIds [2], IsConcut and Query "ann" give (c.[Id] IN (5,7) OR
					// u.[CustomerId] IN (2)).
					if (!request.IsConcut || string.IsNullOrWhiteSpace(request.Query))
					{
						or = " AND ";
					}

					filters.Add($"(c.[Id] IN ({string.Join(",", request.Ids)}){or}{customerIdWhere})");
				}
				else
				{
					filters.Add(customerIdWhere);
				}
			}
			else if (request.Ids.FastAny())
			{
				filters.Add("c.[Id] IN (" + string.Join(",", request.Ids) + ")");
			}

			if (request.RoleIds.FastAny())
			{
				var roleString = string.Join(",", request.RoleIds);
				// Role filtering goes through the joined user, so a contact without a user row
				// never matches it.
				filters.Add("u.[Id] IN (SELECT rur.[UserId] FROM [dbo].[RoleUserRelations] rur WHERE rur.[RoleId] IN(" + roleString + "))");
			}

			var parameters = new DynamicParameters();
			var filtersWithEmail = new List<string>();

			if (!string.IsNullOrWhiteSpace(request.Email))
			{
				parameters.Add("@email", request.Email);
				filtersWithEmail.Add("c.[Email]=@email");
			}

			if (!string.IsNullOrWhiteSpace(request.Phone))
			{
				parameters.Add("@phone", request.Phone);
				filtersWithEmail.Add("c.[PhoneNumber]=@phone");
			}

			if (!string.IsNullOrEmpty(request.Query))
			{
				parameters.Add("@query", request.Query);
				// UseLike matches a substring of FullName or Email. Otherwise the query must equal
				// one name part, the full name or the email exactly.
				if (request.UseLike)
				{
					filters.Add("(c.[FullName] LIKE '%'+@query+'%' OR c.[Email] LIKE '%'+@query+'%')");
				}
				else
				{
					filters.Add(
						"(c.[MiddleName] = @query OR c.[Surname] = @query OR c.[FirstName] = @query OR c.[FullName] = @query OR c.[Email] = @query)");
				}
			}

			filters.Add("c.[State] <> @deleted");
			parameters.Add("@deleted", -1);


			string sortFieldName = "c.[FullName]";
			string sortString = "ORDER BY c.[Id]";

			// An unrecognised sort field keeps the FullName default. With no sort field, rows are
			// ordered by Id.
			if (request.SortOrderField.HasValue)
			{
				switch (request.SortOrderField.Value)
				{
					case UserSortField.City: sortFieldName = "c.[City]"; break;
					case UserSortField.Department: sortFieldName = "c.[Department]"; break;
					case UserSortField.Company: sortFieldName = "c.[Company]"; break;
					case UserSortField.Email: sortFieldName = "c.[Email]"; break;
					case UserSortField.Surname: sortFieldName = "c.[Surname]"; break;
					case UserSortField.Login: sortFieldName = "c.[Login]"; break;
				}

				// An empty string leaves SQL's default ascending order; only SortMode.Desc
				// reverses it.
				sortString = $"ORDER BY {sortFieldName} {(request.SortOrder == Storage.Server.Contracts.SortMode.Desc ? "DESC" : "")}";
			}

			// Paging is always applied. For example, Offset 40 and Size 20 give OFFSET 40 ROWS
			// FETCH NEXT 20 ROWS ONLY after the ORDER BY chosen above.
			var offset = request.Offset;
			var offsetQ = string.Empty;
			if (offset == 0)
			{
				offsetQ = $" OFFSET {offset} ROWS FETCH NEXT {request.Size} ROWS ONLY";
			}
			else
			{
				offsetQ = $" OFFSET {offset} ROWS FETCH NEXT {request.Size} ROWS ONLY";
			}

			using (var cnn = GetConnection())
			{
				var sql = $"{SelectQuery} {SqlHelper.GetWhere(filters, " AND ")} {sortString} {offsetQ}";
				return cnn.Query<Contact>(
					sql,
					parameters,
					commandType: CommandType.Text).ToList();
			}
		}

		/// <summary>
		/// Matches Login as well as PhoneNumber. The phone is compared as given, and if several
		/// rows match, which one comes first is unspecified.
		/// </summary>
		public Contact GetByPhone(string phone)
		{
			using (var cnn = GetConnection())
			{
				var parameters = new DynamicParameters();
				parameters.Add("@phone", phone);
				parameters.Add("@deleted", -1);

				string queryGetContact = SelectQuery + @"
						where (c.[Login]=@phone OR c.[PhoneNumber]=@phone) AND c.[State] <> @deleted";
				return (cnn.Query<Contact>(queryGetContact, parameters, commandType: CommandType.Text)).FirstOrDefault();
			}
		}

		public Contact GetByJid(string jid)
		{
			using (var cnn = GetConnection())
			{
				var parameters = new DynamicParameters();
				parameters.Add("@jid", jid);
				parameters.Add("@deleted", -1);

				string queryGetContact = SelectQuery + @"
						where (c.[Jid]=@jid) AND c.[State] <> @deleted";
				return (cnn.Query<Contact>(queryGetContact, parameters, commandType: CommandType.Text)).FirstOrDefault();
			}
		}

		/// <summary>
		/// Matches Login as well as Email. Save stores Email lowercased, while this method passes
		/// its input unchanged.
		/// </summary>
		public Contact GetByEmail(string email)
		{
			using (var cnn = GetConnection())
			{
				var parameters = new DynamicParameters();
				parameters.Add("@email", email);
				parameters.Add("@deleted", -1);

				string queryGetContact = SelectQuery + @"
						where (c.[Login]=@email OR c.[Email]=@email) AND c.[State] <> @deleted";
				return (cnn.Query<Contact>(queryGetContact, parameters, commandType: CommandType.Text)).FirstOrDefault();
			}
		}

		/// <summary>
		/// Moves every reference from deleteId to id, then hard-deletes deleteId. Recommendations
		/// whose owner already has one for id are deleted first so the reassignment leaves one per
		/// owner. The Contacts delete must come after the reassignments because it removes the row
		/// they point to.
		/// </summary>
		public void Union(long id, long deleteId)
		{
			// COALESCE lets the deleted contact's non-null values win. For example, source phone X
			// and target phone Y leave the target with X, while a null source phone keeps Y. The
			// same applies to Jid.
			const string sql = @"UPDATE [dbo].[Users] SET [ContactId] = @id WHERE [ContactId] = @from 

							 DELETE rec
                             FROM [dbo].[ChatUserRecommendations] rec 
                             WHERE [ContactId]= @from
                               AND EXISTS(SELECT [Id] FROM [dbo].[ChatUserRecommendations] r WITH(NOLOCK)
                                    WHERE r.[ContactId] = @id AND rec.[OwnerId] = r.[OwnerId]
                               )
							 UPDATE [dbo].[ChatUserRecommendations] SET [ContactId] = @id WHERE [ContactId] = @from 
							 UPDATE [dbo].[ChatContactPhones] SET [ChatContactId] = @id WHERE [ChatContactId] = @from 
							 UPDATE [dbo].[ChatGeolocation] SET [ContactId] = @id WHERE [ContactId] = @from 
							 UPDATE [dbo].[ChatUserRelations] SET [ContactId] = @id WHERE [ContactId] = @from 
							 UPDATE [dbo].[ChatContactEmails] SET [ChatContactId] = @id WHERE [ChatContactId] = @from 
							 UPDATE [dbo].[ChatContactLocations] SET [ContactId] = @id WHERE [ContactId] = @from 

							 DECLARE @phone TABLE ([Phone] NVARCHAR(25), [Jid] VARCHAR(255))

							 DELETE [dbo].[Contacts]  
							 OUTPUT  deleted.[PhoneNumber], deleted.[Jid] INTO @phone
							 WHERE [Id] = @from 

							 UPDATE [dbo].[Contacts] SET [PhoneNumber] = COALESCE((SELECT TOP 1 [Phone] FROM @phone), [PhoneNumber]), 
														 [Jid] = COALESCE((SELECT TOP 1 [Jid] FROM @phone), [Jid])
							 WHERE [Id] = @id
							 ";

			using (var cnn = GetConnection())
				cnn.Execute(sql, new { id, from=deleteId }, commandType: CommandType.Text);
		}
		
		/// <summary>
		/// Turns 8 random bytes into a ulong and pads its decimal form to 20 digits, the width of
		/// the largest ulong. For example, 42 becomes 00000000000000000042. Each attempt costs one
		/// ExistJid query, and the loop repeats until the value is unused.
		/// </summary>
		public string GetNewJidNumber()
		{
			using (var gen = RandomNumberGenerator.Create())
			{
				byte[] bytes = new byte[8];
				string str;
				do
				{
					gen.GetBytes(bytes);
					ulong value = BitConverter.ToUInt64(bytes, 0);
					str = value.ToString().PadLeft(20, '0') ?? "";
				}
				while (ExistJid(str));
				return str;
			}
		}

		/// <summary>
		/// Has no State filter, so Jids of soft-deleted contacts still count as taken.
		/// </summary>
		public bool ExistJid(string jid)
		{
			using (var cnn = GetConnection())
			{
				const string sql = @"SELECT [jid] FROM [dbo].[Contacts] with(nolock) WHERE [jid] = @Jid";
				var res = cnn.Query(sql, new { jid }, commandType: CommandType.Text).Any();
				return res;
			}
		}

		/// <summary>
		/// The LEFT JOIN keeps contacts without a user, whose UserId and PhotoId come back null.
		/// </summary>
		private static string SelectQuery = @"SELECT c.[City] , c.[Company] , c.[Department],c.[Id],c.[FullName],c.[FirstName],c.[Surname],c.[MiddleName],c.[Json]
							  , c.[Type]
							  , c.[Jid]
							  , c.[BirthDate]
                              , c.[Email]
                              , c.[IsConfirmed]
                              , c.[ImportedByUserId]
							  , c.[ImageId]
							  , c.[Login]
							  , c.[Notes]
							  , c.[ArchivedDate]
							  , c.[State]
							  , c.[ExternalId]
							  , c.[PhoneNumber]
						      ,u.[Id] as [UserId],u.[PhotoId] as [PhotoId]
							  ,c.[Address]
						  FROM [dbo].[Contacts] c WITH(nolock) 
							LEFT JOIN [dbo].[Users] u WITH(nolock) ON u.ContactId=c.Id ";
	}
}
