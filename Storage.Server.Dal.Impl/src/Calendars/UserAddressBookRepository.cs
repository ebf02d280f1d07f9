/*
 * Reads and writes address books and the contact links inside them in SQL Server through Dapper.
 * Book rows come from UserAddressBooks through the shared _select text, and link rows come from
 * UserAddressBookLinks through _selectLinks. Each method appends its own WHERE, ORDER BY or paging
 * text and runs a single command on a new connection, which is disposed before the method returns.
 * Save and SaveLink follow the same pattern: an Id of 0 inserts a row and takes the new identity,
 * and any other Id updates the row. The only state the methods share is the two static SQL
 * prefixes.
 */
using Storage.Server.Dal.Addresses;
using Storage.Server.Dal.Addresses.Entities;
using Storage.Server.Dal.Impl.Calendars;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Dapper;
using System.Data;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Helpers;

namespace Storage.Server.Dal.Impl.Calendars
{
    public sealed class UserAddressBookRepository : RepositoryBase, IUserAddressBookRepository
    {
        /// <summary>
        /// Get, GetByIds and GetUser write their WHERE text against the alias entity. The
        /// with(nolock) hint makes these reads take no shared locks, so they can see uncommitted
        /// rows.
        /// </summary>
        private static readonly string _select = "SELECT [Id] ,[Color]  ,[Name], [OwnerId],[Type] FROM [dbo].[UserAddressBooks] entity with(nolock) ";
        /// <summary>
        /// The alias ua is what GetLinks joins Contacts onto. SaveLink writes BirthDate and
        /// OwnerId, but this column list does not select them, so objects read through it do not
        /// get those values from the row.
        /// </summary>
        private static readonly string _selectLinks = "SELECT ua.[LocalPhone],ua.[Surname],ua.[MiddleName],ua.[FirstName],ua.[Company],ua.[PhoneNumbers] ,ua.[Email] ,ua.[About] ,ua.[Address] ,ua.[Position] ,ua.[Department] ,ua.[Id],ua.[AddressBookId],ua.[ContactId],ua.[Name]  FROM [dbo].[UserAddressBookLinks] as ua ";

        /// <summary>
        /// The base class receives the connection name from the constants and supplies
        /// GetConnection.
        /// </summary>
        public UserAddressBookRepository() : base(ConstsRepositories.StorageServerConnection)
        {
        }

        public void Delete(long id)
        {
            // Both statements run in one batch, links first. The book row is deleted only when its
            // Type is not 0, so for a type-0 book the links are removed and the book row stays.
            var sql = @"DELETE FROM [dbo].[UserAddressBookLinks] WHERE [AddressBookId]=@id;
							DELETE FROM [dbo].[UserAddressBooks] WHERE [Id]=@id  AND [Type]<>0;";

            using (var connection = GetConnection())
                connection.Execute(sql, new { id }, commandType: CommandType.Text);
        }

        public UserAddressBook? Get(long id)
        {
            // With a single condition, the OR separator has no effect. The id is written into the
            // SQL text as a number.
            var where = SqlHelper.GetWhere(new List<string> { $"entity.[Id]={id}" }, " OR ");
            var sql = _select + " " + where;
            using (var connection = GetConnection())
                return connection.Query<UserAddressBook>(sql, commandType: CommandType.Text).FirstOrDefault();
        }

        public List<UserAddressBook> GetByIds(ICollection<long> ids)
        {
            // An empty id set returns early, so no IN() with an empty list, which SQL Server
            // rejects as a syntax error, is ever sent.
            if (!ids.FastAny())
                return new List<UserAddressBook>();

            // For example, ids {3, 7} produce entity.[Id] IN(3,7).
            var where = SqlHelper.GetWhere(new List<string> { "entity.[Id] IN(" + string.Join(",", ids) + ")" }, " AND ");
            var sql = _select + " " + where;
            using (var connection = GetConnection())
                return connection.Query<UserAddressBook>(sql, commandType: CommandType.Text).ToList();
        }

        public UserAddressBookLink SaveLink(UserAddressBookLink item)
        {
            ArgumentNullException.ThrowIfNull(item, nameof(item));
            // This guard turns the insert into a no-op when the book already links this contact.
            // Inserts through this method therefore keep one link per AddressBookId and ContactId
            // pair.
            var whereInsert = "WHERE NOT EXISTS(SELECT top 1 1 FROM [dbo].[UserAddressBookLinks] as c WHERE c.[AddressBookId]=@AddressBookId AND c.[ContactId]=@ContactId ) ";
            // INSERT ... SELECT is used so the NOT EXISTS guard can be attached. @@ROWCOUNT then
            // shows whether a row went in, and SCOPE_IDENTITY returns its Id.
            var insertSql = @"INSERT INTO [dbo].[UserAddressBookLinks]
							   ([OwnerId],[LocalPhone],[BirthDate],[Surname],[MiddleName],[FirstName],[Company] ,[PhoneNumbers] ,[Email] ,[About] ,[Address] ,[Position] ,[Department],[Name] ,[AddressBookId], [ContactId])
						 SELECT
							   @OwnerId,@LocalPhone,@BirthDate,@Surname,@MiddleName,@FirstName,@Company,@PhoneNumbers ,@Email ,@About ,@Address ,@Position ,@Department,@Name ,@AddressBookId  ,@ContactId "
+ whereInsert + @";
			        SELECT CASE WHEN @@ROWCOUNT > 0 THEN SCOPE_IDENTITY() ELSE 0 END;";

            // The row is matched by Id. OwnerId and ContactId are not in the SET list, so an
            // update never changes them.
            var updateSql = @"UPDATE [dbo].[UserAddressBookLinks]
					   SET [LocalPhone]=@LocalPhone,[BirthDate]=@BirthDate,[Surname]=@Surname,[MiddleName]=@MiddleName,[FirstName]=@FirstName,[AddressBookId]=@AddressBookId,[Company] = @Company,[Name] = @Name,[PhoneNumbers]=@PhoneNumbers ,[Email]=@Email ,[About]=@About ,[Address]=@Address ,[Position]=@Position ,[Department]=@Department
					 WHERE [Id]=@Id";
			
			// PhoneNumbers is built from the contact's work phones, then its mobile phones, with
			// blank entries dropped. For example, work ["111", " "] and mobile ["222"] give
			// "111,222". Without a Contact the value is an empty string, and an update then stores
			// that empty string.
			var phonesAll = new List<string>();
            var contactDetails = item.Contact;
            if (contactDetails != null)
            {
                if (contactDetails.WorkPhone.FastAny())
                {
                    phonesAll.AddRange(contactDetails.WorkPhone.Where(x => !string.IsNullOrWhiteSpace(x)));
                }

                if (contactDetails.MobilePhone.FastAny())
                {
                    phonesAll.AddRange(contactDetails.MobilePhone.Where(x => !string.IsNullOrWhiteSpace(x)));
                }
            }

            // Dapper binds each property to the @ parameter of the same name. The insert uses
            // ContactId and the update uses Id.
            var param = new
			{
                item.LocalPhone,
                item.BirthDate,
				item.Id,
                item.Name,
				item.ContactId,					
                item.About,				
                item.Department,
                item.Email,
                item.Position,
                item.Company,
                item.Address,
                item.Surname,
                item.FirstName,				
                item.MiddleName,
                PhoneNumbers = string.Join(",",phonesAll),
                AddressBookId = item.AddressBookId,
                OwnerId = item.OwnerId
			};

            using (var connection = GetConnection())
            {
                // Id 0 means a new row. If the NOT EXISTS guard stops the insert, the trailing SELECT
                // gives 0, so the returned item keeps Id 0.
                if (item.Id == 0)
                    item.Id = connection.ExecuteScalar<long>(insertSql, param, commandType: CommandType.Text);
                else
                    connection.Execute(updateSql, param, commandType: CommandType.Text);
            }
            // The same instance is returned, with Id filled in after an insert.
            return item;
        }

        public List<UserAddressBookLink> GetLinks(UserAddressBookRequest request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));

            // Without address book ids the method returns nothing, so a search never runs across
            // all books.
            if (!request.AddressBookIds.FastAny())
                return new List<UserAddressBookLink>(0);

            var whereItems = new List<string>();

            // The contact id filter is optional and narrows the result only when ids are given.
            if (request.Ids.FastAny())
                whereItems.Add("ua.[ContactId] IN(" + string.Join(",", request.Ids) + ")");

            whereItems.Add("[AddressBookId] IN(" + string.Join(",", request.AddressBookIds) + ")");

            // Free-text values go through parameters, while numeric ids are written into the SQL
            // text.
            var dp = new DynamicParameters();

            if (!string.IsNullOrEmpty(request.Query))
            {
                if (request.UseLike)
                {
                    // Wrapping the query in % makes it a contains match across link and contact
                    // fields. For example, "ann" matches "Joanna".
                    dp.Add("@query", "%" + request.Query + "%");
                    whereItems.Add("(ua.[Name] LIKE @query OR ua.[Email] LIKE @query OR ua.[Department] LIKE @query OR c.[FullName] LIKE @query OR c.[Email] LIKE @query)");
                }
                else
                {
                    // Without LIKE, only the link email and the contact email are compared, and
                    // they must match exactly.
                    dp.Add("@query", request.Query);
                    whereItems.Add("(ua.[Email] = @query OR c.[Email] = @query)");
                }
            }

            var contactWhereParams = new List<string>();

            if (!string.IsNullOrWhiteSpace(request.Email))
            {
                dp.Add("@email", request.Email);
                contactWhereParams.Add("c.[Email]=@email");
            }

            if (!string.IsNullOrWhiteSpace(request.Phone))
            {
                dp.Add("@phone", request.Phone);
                contactWhereParams.Add("c.[PhoneNumber]=@phone");
            }

            // Email and phone are ORed with each other, then ANDed with the other filters. With
            // both set, this gives (c.[Email]=@email OR c.[PhoneNumber]=@phone).
            if (contactWhereParams.Any())
                whereItems.Add("(" + string.Join(" OR ", contactWhereParams) + ")");

            // When SortOrderField holds a value the switch does not list, the sort falls back to
            // the contact's full name. When SortOrderField is null the rows are ordered by the link's
            // Id, since SQL Server accepts OFFSET only after an ORDER BY.
            var orderBy = "c.[FullName]";
            var orderBlock = "ORDER BY ua.[Id]";
            if (request.SortOrderField.HasValue)
            {
                switch (request.SortOrderField.Value)
                {
                    case Storage.Server.Dal.Auth.Entities.UserSortField.City:
                        orderBy = "c.[City]";
                        break;
                    case Storage.Server.Dal.Auth.Entities.UserSortField.Department:
                        orderBy = "c.[Department]";
                        break;
                    case Storage.Server.Dal.Auth.Entities.UserSortField.Company:
                        orderBy = "c.[Company]";
                        break;
                    case Storage.Server.Dal.Auth.Entities.UserSortField.Email:
                        orderBy = "c.[Email]";
                        break;
                    case Storage.Server.Dal.Auth.Entities.UserSortField.Surname:
                        orderBy = "c.[Surname]";
                        break;
                    case Storage.Server.Dal.Auth.Entities.UserSortField.Login:
                        orderBy = "c.[Login]";
                        break;
                }

                // SortOrder Desc is placed into the SQL text as DESC; any other value sorts ascending.
                orderBlock = $"ORDER BY {orderBy} {(request.SortOrder == SortMode.Desc ? "DESC" : "")}";
            }

            // OFFSET skips Offset rows and FETCH returns at most Size rows. For example, Offset 20
            // and Size 10 return rows 21 to 30 in the chosen order.
            var offset = request.Offset;
            var offsetBlock = string.Empty;

            if (offset == 0)
                offsetBlock = $" OFFSET {offset} ROWS FETCH NEXT {request.Size} ROWS ONLY";
            else
                offsetBlock = $" OFFSET {offset} ROWS FETCH NEXT {request.Size} ROWS ONLY";


            // The INNER JOIN drops any link whose ContactId has no row in Contacts.
            var sql = $"{_selectLinks} " +
                $" INNER JOIN  [dbo].[Contacts] AS c ON c.[Id]=ua.[ContactId]" +
                $" {SqlHelper.GetWhere(whereItems, " AND ")} {orderBlock} {offsetBlock}";

            using (var connection = GetConnection())
                return connection.Query<UserAddressBookLink>(sql, dp, commandType: CommandType.Text).ToList();
        }

        public List<UserAddressBookLink> GetLinkByIds(List<long> ids)
        {
            // An empty id list returns an empty list without querying.
            if (!ids.FastAny())
                return new List<UserAddressBookLink>(0);

            var sql = _selectLinks + " WHERE ua.[Id] IN(" + string.Join(",", ids) + ")";
            using (var connection = GetConnection())
                return connection.Query<UserAddressBookLink>(sql, commandType: CommandType.Text).ToList();
        }

        public List<UserAddressBookLink> GetLinkByContactIds(ICollection<long> ids, ICollection<long> addressBookIds)
        {
            if (!ids.FastAny())
                return new List<UserAddressBookLink>(0);

            // A link is returned only when both its contact id and its book id are in the given
            // sets.
            var sql = _selectLinks + $" WHERE ua.[ContactId] IN({string.Join(",", ids)}) AND ua.[AddressBookId] IN ({string.Join(",", addressBookIds)})";
            using (var connection = GetConnection())
                return connection.Query<UserAddressBookLink>(sql, commandType: CommandType.Text).ToList();
        }

        public UserAddressBookLink GetLink(long id)
        {
            // FirstOrDefault returns null when no link has this Id.
            var sql = $"{_selectLinks} WHERE [Id]={id}";
            using (var connection = GetConnection())
                return connection.Query<UserAddressBookLink>(sql, commandType: CommandType.Text).FirstOrDefault();
        }

        public void DeleteLinks(List<long> ids)
        {
            // With no ids there is nothing to delete, and no command is sent.
            if (!ids.FastAny())
                return;

            var sql = "DELETE FROM [dbo].[UserAddressBookLinks] WHERE [Id] IN(" + string.Join(",", ids) + ");";
            using (var connection = GetConnection())
                connection.Execute(sql, commandType: CommandType.Text);
        }

        public List<UserAddressBook> GetUser(User user)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            // Rows owned by the user are always included. The access-rights condition from
            // SqlHelper is ORed in, so books shared with the user are returned as well.
            var whereItems = new List<string>
            {
                $"entity.[OwnerId]={user.Id}"
            };

            var conditionSql = SqlHelper.GetConditionAccessRightsExists(user, EntityTypes.AddressBook);

            // When the helper returns no condition, only the user's own books are returned.
            if (!string.IsNullOrEmpty(conditionSql))
                whereItems.Add(conditionSql);

            var where = SqlHelper.GetWhere(whereItems, " OR ");
            var sql = _select + " " + where;
            using (var connection = GetConnection())
                return connection.Query<UserAddressBook>(sql, commandType: CommandType.Text).ToList();
        }

        public UserAddressBook Save(UserAddressBook item)
        {
            ArgumentNullException.ThrowIfNull(item, nameof(item));

            string whereInsert = string.Empty;
            // A Private, Compromised, Chat or Spam book is allowed once per owner: the insert is
            // skipped when the owner already has a book of that type. Other types get no guard.
            if (item.Type == UserAddressBookType.Private
                || item.Type == UserAddressBookType.Compromised
                || item.Type == UserAddressBookType.Chat
                || item.Type == UserAddressBookType.Spam)
                whereInsert = "WHERE NOT EXISTS(SELECT top 1 1 FROM [dbo].[UserAddressBooks] as c WHERE c.[OwnerId]=@OwnerId AND c.[Type]=@Type ) ";

            var insertSql = @"INSERT INTO [dbo].[UserAddressBooks]
							   ([Name] ,[Color], [OwnerId],[Type])
						 SELECT
							   @Name ,@Color  ,@OwnerId,@Type " + whereInsert + @";
			        SELECT CASE WHEN @@ROWCOUNT > 0 THEN SCOPE_IDENTITY() ELSE 0 END;";

            // The update changes Name, Color and Type only. The owner of an existing book stays as
            // it is.
            var updateSql = @"UPDATE [dbo].[UserAddressBooks]
					   SET [Name] = @Name  ,[Color]=@Color , [Type]=@Type
					 WHERE [Id]=@Id";
            // Type is passed as its integer value, which is the value the NOT EXISTS guard
            // compares against.
            var param = new
            {
                item.Id,
                item.Name,
                item.OwnerId,
                item.Color,
                Type = (int)item.Type
            };

            using (var connection = GetConnection())
            {
                // The same rule applies here as in SaveLink: a skipped insert leaves item.Id at 0.
                if (item.Id == 0)
                    item.Id = connection.ExecuteScalar<long>(insertSql, param, commandType: CommandType.Text);
                else
                    connection.Execute(updateSql, param, commandType: CommandType.Text);
            }
            return item;
        }

        public void UpdateLinks(long contactId, long newContactId)
        {
            // Every link that points at contactId is repointed to newContactId, across all books.
            var sql = $"UPDATE [dbo].[UserAddressBookLinks] SET [ContactId] = @newId WHERE [ContactId] = @id";
            using (var connection = GetConnection())
                connection.Query(sql, new { newId = newContactId, id = contactId }, commandType: CommandType.Text, buffered:true);
        }
    }
}
