/*
 * Reads and writes user address books and the links that place contacts into them, using Dapper
 * over a PostgreSQL connection opened per call through the base class. Two shared SELECT prefixes
 * are reused: one for books, and one for links joined to their contact, where link values override
 * contact values. Filters are built as lists of SQL condition strings, with id lists joined into
 * the text, and SqlHelper.GetWhere turns such a list into the WHERE clause. Save and SaveLink
 * choose insert or update by whether Id is zero, then write the generated Id back onto the object
 * passed in.
 */
using System.Data;
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Addresses;
using Storage.Server.Dal.Addresses.Entities;
using Storage.Server.Dal.Auth.Entities;

namespace Storage.Dal.Postgre.Impl.Calendars;

/// <summary>Реализует интерфейс <seealso cref="IUserAddressBookRepository"/>.<inheritdoc cref="IUserAddressBookRepository"/>.</summary>
public sealed class UserAddressBookRepository : RepositoryBase, IUserAddressBookRepository
{
	/// <summary>
	/// Links are inner-joined to Contacts, so a link whose ContactId has no Contacts row is never
	/// returned. For most personal fields the link's own value wins and the contact's value fills
	/// in when the link column is null; for example, a link with Name null whose contact has
	/// FullName "A B" comes back with Name "A B". LocalPhone, PhoneNumbers, About and Position come
	/// only from the link.
	/// </summary>
	const string SelectLinks =
		"""
		SELECT  coalesce(ua."BirthDate",c."BirthDate") as "BirthDate",ua."LocalPhone",coalesce(ua."FirstName",c."FirstName") as "FirstName" ,coalesce(ua."MiddleName",c."MiddleName") as "MiddleName", coalesce(ua."Surname",c."Surname") as "Surname", coalesce(ua."Company",c."Company") as "Company",coalesce(ua."Department",c."Department") as "Department",coalesce(ua."Name",c."FullName") as "Name",coalesce(ua."Email",c."Email") as "Email",coalesce(ua."Address",c."Address") as "Address",ua."PhoneNumbers" ,ua."About" ,ua."Position" ,ua."Id",ua."AddressBookId",ua."ContactId",ua."OwnerId",ua."Timestamp",ua."CreatedAt" FROM public."UserAddressBookLinks" ua  INNER JOIN  public."Contacts" AS c ON c."Id"=ua."ContactId"
		""";

	/// <summary>
	/// The alias entity is required because the conditions added by GetById, GetByIds and GetUser
	/// are written as entity."Id" or entity."OwnerId".
	/// </summary>
	const string SelectAddressBooks = """SELECT "Id", "Color", "Name", "OwnerId", "Type", "Uid", "Timestamp", "ChangedAt" FROM public."UserAddressBooks" entity """;


	/// <summary>Initializes a new instance of the <see cref="UserAddressBookRepository"/> class.</summary>
	/// <param name="connectionProvider">The connection provider.</param>
	public UserAddressBookRepository(IConnectionProvider connectionProvider)
		: base(connectionProvider, ConstsRepositories.StorageServerConnection)
	{
	}

	#region методы IUserAddressBookRepository

	/// <summary>Удаление записей по идентификаторам<inheritdoc cref="IUserAddressBookRepository.Delete" />.</summary>
	public void Delete(long id)
	{
		// Both statements run in one Execute call, links first. The book row is removed only when
		// its Type is not 0, while its links are removed either way, so for a Type 0 book the call
		// empties it but keeps the book itself.
		const string sql =
			"""
			DELETE FROM public."UserAddressBookLinks" WHERE "AddressBookId"=:id;
			DELETE FROM public."UserAddressBooks" WHERE "Id"=:id AND "Type"<>0;
			""";

		using var c = GetConnection();
		c.Execute(sql, new { id });
	}

	#region private

	/// <summary>
	/// With a single condition the " OR " separator has no effect. Returns the first matching book,
	/// or null when none exists.
	/// </summary>
	UserAddressBook? GetById(long id)
	{
		var where = SqlHelper.GetWhere([$"entity.\"Id\"={id}"], " OR ");
		var sql =
			$"""
			{SelectAddressBooks} {where}
			""";
		using var c = GetConnection();
		return c.Query<UserAddressBook>(sql, commandType: CommandType.Text)
			.FirstOrDefault();
	}

	#endregion

	/// <summary>Получение списка адресных книг<inheritdoc cref="IUserAddressBookRepository.GetByIds" />.</summary>
	public List<UserAddressBook> GetByIds(ICollection<long> ids)
	{
		// An empty list returns an empty result without opening a connection, which also keeps an
		// empty IN() out of the SQL.
		if (!ids.FastAny())
		{
			return [];
		}

		// Ids are written into the SQL text as a comma-separated list; for example, {3, 7} becomes
		// entity."Id" IN(3,7). Result order is whatever the database returns.
		var where = SqlHelper.GetWhere([
			$"entity.\"Id\" IN({string.Join(",", ids)})"
		]);

		var sql = $"""
		           {SelectAddressBooks} {where}
		           """;
		using var c = GetConnection();
		return c.Query<UserAddressBook>(sql, commandType: CommandType.Text)
			.ToList();
	}

	/// <summary>Сохраняет <inheritdoc cref="IUserAddressBookRepository.SaveLink" />.</summary>
	public UserAddressBookLink SaveLink(UserAddressBookLink link)
	{
		ArgumentNullException.ThrowIfNull(link);

		// The SELECT ... WHERE NOT EXISTS form inserts only when no link already joins the same
		// AddressBookId and ContactId. When one does, no row comes back, and Dapper's
		// ExecuteScalar<long> yields 0, so link.Id stays 0.
		const string insertQuery =
			"""
			INSERT INTO public."UserAddressBookLinks"("OwnerId","LocalPhone","BirthDate","FirstName" ,"MiddleName" ,"Surname","Company" ,"PhoneNumbers" ,"Email" ,"About" ,"Address" ,"Position" ,"Department" ,"Name" ,"AddressBookId", "ContactId") SELECT :OwnerId,:LocalPhone,:BirthDate,:FirstName,:MiddleName,:Surname,:Company ,:PhoneNumbers ,:Email ,:About ,:Address ,:Position ,:Department ,:Name ,:AddressBookId,:ContactId WHERE NOT EXISTS(SELECT c."ContactId" FROM public."UserAddressBookLinks" as c WHERE c."AddressBookId"=:AddressBookId AND c."ContactId"=:ContactId )   RETURNING "Id";
			""";
		// Every editable field is rewritten and Timestamp is set to the server's current UTC time.
		// OwnerId and CreatedAt are not changed by an update.
		const string updateQuery =
			"""
			UPDATE public."UserAddressBookLinks" SET "ContactId"=:ContactId,"LocalPhone"=:LocalPhone,"BirthDate"=:BirthDate,"FirstName"=:FirstName ,"MiddleName"=:MiddleName ,"Surname"=:Surname,"AddressBookId"=:AddressBookId,"Name" = :Name,"PhoneNumbers"=:PhoneNumbers ,"Email"=:Email ,"About"=:About ,"Address"=:Address ,"Position"=:Position ,"Company"=:Company,"Department"=:Department,"Timestamp"=timezone('utc', now())  WHERE "Id"=:Id
			""";
		using var c = GetConnection();
		// Id 0 marks a link that has not been stored yet.
		if (link.Id == 0)
		{
			link.Id = c.ExecuteScalar<long>(insertQuery,
				new
				{
					link.LocalPhone,
					link.BirthDate,
					link.Id,
					link.Name,
					link.ContactId,
					link.About,
					link.Department,
					link.Company,
					link.Email,
					link.Position,
					link.Address,
					link.FirstName,
					link.MiddleName,
					link.Surname,
					link.PhoneNumbers,
					link.AddressBookId,
					link.OwnerId
				});
		}
		else
		{
			c.Execute(updateQuery,
				new
				{
					link.LocalPhone,
					link.BirthDate,
					link.Id,
					link.Name,
					link.ContactId,
					link.About,
					link.Department,
					link.Company,
					link.Email,
					link.Position,
					link.Address,
					link.FirstName,
					link.MiddleName,
					link.Surname,
					link.PhoneNumbers,
					link.AddressBookId,
					link.OwnerId
				});
		}

		// The same instance is returned, with Id filled in after an insert.
		return link;
	}

	/// <summary>Получает все связи которые находятся в списке для всех адресных книг<inheritdoc cref="IUserAddressBookRepository.GetLinkByContactIds" />.</summary>
	public List<UserAddressBookLink> GetLinkByContactIds(ICollection<long> ids, ICollection<long> addressBookIds)
	{
		// Only the contact id list is checked for emptiness before the query is built.
		if (!ids.FastAny())
		{
			return new List<UserAddressBookLink>(0);
		}

		// A link matches only when its contact is in ids and its book is in addressBookIds.
		var query =
			$"{SelectLinks} WHERE ua.\"ContactId\" IN({string.Join(",", ids)}) AND ua.\"AddressBookId\" IN({string.Join(",", addressBookIds)})";

		using var c = GetConnection();
		return c.Query<UserAddressBookLink>(query, commandType: CommandType.Text)
			.ToList();
	}

	/// <summary>Получение списка страниц адресной книги<inheritdoc cref="IUserAddressBookRepository.GetLinks" />.</summary>
	public List<UserAddressBookLink> GetLinks(UserAddressBookRequest request)
	{
		ArgumentNullException.ThrowIfNull(request);
		// At least one of book ids, contact ids, group ids or user is needed; a request carrying
		// only Query, Email or Phone returns an empty list without touching the database.
		if (!request.AddressBookIds.FastAny() && !request.Ids.FastAny() && !request.GroupIds.FastAny() &&
		    request.User == null)
		{
			return new List<UserAddressBookLink>(0);
		}

		var wheres = new List<string>();
		if (request.Ids.FastAny())
		{
			wheres.Add($"""ua."ContactId" IN({string.Join(",", request.Ids)})""");
		}

		var parameters = new DynamicParameters();
		if (request.User != null)
		{
			// The owner id is bound as a parameter rather than written into the text.
			wheres.Add("ua.\"OwnerId\"=:ownerId");
			parameters.Add("ownerId", request.User.Id);
		}

		if (request.AddressBookIds.FastAny())
		{
			// Book ids and group membership are ORed together and the pair is parenthesized so it
			// still ANDs with the other conditions. For example, AddressBookIds {1} and GroupIds
			// {5} give (ua."AddressBookId" IN(1) OR (c."Id" IN (SELECT ... IN(5)))), so a link in
			// book 1 or a contact in group 5 passes.
			var w = new List<string>
			{
				$"""ua."AddressBookId" IN({string.Join(",", request.AddressBookIds)})"""
			};

			// идентификаторы групп контактов
			if (request.GroupIds.FastAny())
			{
				var iin = string.Join(",", request.GroupIds);
				w.Add($"""(c."Id" IN (SELECT "EntityId"  FROM public."GroupEntityRelations" ger WHERE ger."GroupId" IN({iin})))""");
			}

			wheres.Add("(" + string.Join(" OR ", w) + ")");
		}
		else if (request.GroupIds.FastAny())
		{
			// Without book ids, membership in one of the groups becomes a required condition on
			// its own.
			var iin = string.Join(",", request.GroupIds);
			wheres.Add($"""c."Id" IN (SELECT "EntityId"  FROM public."GroupEntityRelations" ger WHERE ger."GroupId" IN({iin}))""");
		}

		if (!string.IsNullOrEmpty(request.Query))
		{
			// UseLike wraps the text in % for a case-insensitive substring match over the link's
			// name, email and department and the contact's full name and email, so "ann" becomes
			// "%ann%". Otherwise only an exact match on the link or contact email passes.
			if (request.UseLike)
			{
				// DynamicParameters strips the leading colon from the name, so this value binds to
				// :query in the SQL.
				parameters.Add(":query", $"%{request.Query}%");
				wheres.Add("(ua.\"Name\" ILIKE :query OR ua.\"Email\" ILIKE :query OR ua.\"Department\" ILIKE :query OR c.\"FullName\" ILIKE :query OR c.\"Email\" ILIKE :query)");
			}
			else
			{
				parameters.Add(":query", request.Query);
				wheres.Add("(ua.\"Email\" = :query OR c.\"Email\" = :query)");
			}
		}

		// Email and phone are ORed together, then ANDed with the rest, so a contact matching
		// either one is kept.
		var filter = new List<string>();
		if (!string.IsNullOrWhiteSpace(request.Email))
		{
			parameters.Add(":email", request.Email);
			filter.Add("c.\"Email\"=:email");
		}

		if (!string.IsNullOrWhiteSpace(request.Phone))
		{
			parameters.Add(":phone", request.Phone);
			filter.Add("c.\"PhoneNumber\"=:phone");
		}

		// Contacts in the Deleted state are always excluded. Because this condition is always
		// added, the WHERE clause is never empty.
		wheres.Add($"c.\"State\" <> {(int)Storage.Server.Contracts.Entities.ContactState.Deleted}");
		if (filter.FastAny())
		{
			wheres.Add("(" + string.Join(" OR ", filter) + ")"); //оба условия
		}

		var limit = string.Empty;

		// поле по которму будет выполняться сортировка
		var sortField = "c.\"FullName\"";
		var order = string.Empty;
		// Without SortOrderField no ORDER BY is emitted, so the rows in a page follow no order set
		// by the query. Enum values not listed in the switch keep sorting by FullName.
		if (request.SortOrderField.HasValue)
		{
			switch (request.SortOrderField.Value)
			{
				case UserSortField.City:
					sortField = "c.\"City\"";
					break;
				case UserSortField.Department:
					sortField = "c.\"Department\"";
					break;
				case UserSortField.Company:
					sortField = "c.\"Company\"";
					break;
				case UserSortField.Email:
					sortField = "c.\"Email\"";
					break;
				case UserSortField.Surname:
					sortField = "c.\"Surname\"";
					break;
				case UserSortField.Login:
					sortField = "c.\"Login\"";
					break;
				case UserSortField.Timestamp:
					sortField = "c.\"Timestamp\"";
					break;
			}

			// SortOrder Desc is written into the SQL as DESC; any other value sorts ascending.
			order = $"ORDER BY {sortField} {(request.SortOrder == SortMode.Desc ? "DESC" : "")}";
		}

		// для обрезки результатов
		var offset = request.Offset;
		var count = request.Size;
		// Offset 0 omits OFFSET. Size 20 with Offset 40 gives LIMIT(20) OFFSET 40, and Size 0
		// gives LIMIT(0), which returns no rows.
		if (offset == 0)
		{
			limit = $" LIMIT({count})";
		}
		else
		{
			limit = $" LIMIT({count}) OFFSET {offset}";
		}

		var where = SqlHelper.GetWhere(wheres);

		var sql = $"""
		           {SelectLinks} {where}  {order} {limit}
		           """;
		using var c = GetConnection();
		return c.Query<UserAddressBookLink>(sql, parameters, commandType: CommandType.Text)
			.ToList();
	}

	/// <summary>Получение связи по идентификатору<inheritdoc cref="IUserAddressBookRepository.GetLinkByIds" />.</summary>
	public List<UserAddressBookLink> GetLinkByIds(List<long> ids)
	{
		if (!ids.FastAny())
		{
			return new List<UserAddressBookLink>(0);
		}

		// Uses the same columns and join as SelectLinks, filtered by link ids, so contacts without
		// a Contacts row are dropped here too.
		var query =
			$"""
			SELECT  coalesce(ua."BirthDate",c."BirthDate") as "BirthDate",ua."LocalPhone",coalesce(ua."FirstName",c."FirstName") as "FirstName" ,coalesce(ua."MiddleName",c."MiddleName") as "MiddleName", coalesce(ua."Surname",c."Surname") as "Surname", coalesce(ua."Company",c."Company") as "Company",coalesce(ua."Department",c."Department") as "Department",coalesce(ua."Name",c."FullName") as "Name",coalesce(ua."Email",c."Email") as "Email",coalesce(ua."Address",c."Address") as "Address",ua."PhoneNumbers" ,ua."About" ,ua."Position" ,ua."Id",ua."AddressBookId",ua."ContactId",ua."OwnerId",ua."Timestamp",ua."CreatedAt" FROM public."UserAddressBookLinks" ua  INNER JOIN  public."Contacts" AS c ON c."Id"=ua."ContactId" WHERE ua."Id" IN({string.Join(",", ids)})
			""";

		using var c = GetConnection();
		return c.Query<UserAddressBookLink>(query, commandType: CommandType.Text)
			.ToList();
	}

	/// <summary>Удаление связей из Адресной книги<inheritdoc cref="IUserAddressBookRepository.DeleteLinks" />.</summary>
	public void DeleteLinks(List<long> ids)
	{
		if (!ids.FastAny())
		{
			return;
		}

		// Only link rows are removed; the books and contacts they referred to stay.
		var query = $"DELETE FROM public.\"UserAddressBookLinks\" WHERE \"Id\" IN({string.Join(",", ids)});";
		using var c = GetConnection();
		c.Execute(query, commandType: CommandType.Text);
	}

	/// <summary>Адресная книга<inheritdoc cref="IUserAddressBookRepository.GetUser" />.</summary>
	public List<UserAddressBook> GetUser(User user)
	{
		ArgumentNullException.ThrowIfNull(user);

		var wheres = new List<string>();
		// The owner condition is ORed with the access-rights condition from SqlHelper for address
		// books. The result holds the books the user owns plus those the rights condition admits,
		// or only owned books when that condition is empty.
		wheres.Add($"entity.\"OwnerId\"={user.Id}");

		var rights = SqlHelper.GetConditionAccessRightsExists(user, EntityTypes.AddressBook);
		if (!string.IsNullOrEmpty(rights))
		{
			wheres.Add(rights);
		}

		var where = SqlHelper.GetWhere(wheres, " OR ");
		var sql = $"""
		           {SelectAddressBooks} {where}
		           """;

		using var c = GetConnection();
		return c.Query<UserAddressBook>(sql, commandType: CommandType.Text)
			.ToList();
	}

	/// <summary>Получение связи по идентификатору<inheritdoc cref="IUserAddressBookRepository.GetLink" />.</summary>
	public UserAddressBookLink? GetLink(long id)
	{
		// QueryFirstOrDefault returns null when the link is missing or its contact row is absent.
		var sql = $"""
		           {SelectLinks} WHERE ua."Id"={id} LIMIT 1
		           """;
		using var c = GetConnection();
		return c.QueryFirstOrDefault<UserAddressBookLink>(sql, commandType: CommandType.Text);
	}


	/// <summary>Сохраняет <inheritdoc cref="IUserAddressBookRepository.Save" />.</summary>
	public UserAddressBook Save(UserAddressBook item)
	{
		ArgumentNullException.ThrowIfNull(item);

		// A blank Uid is replaced with a new GUID string. The update statement does not write Uid,
		// so for an existing book the new value lives only on the returned object.
		if (string.IsNullOrWhiteSpace(item.Uid))
		{
			item.Uid = Guid.NewGuid().ToString();
		}

		var s = string.Empty;
		// For Phone, Email, System and Portal books, each owner may hold one book per type: the
		// insert is skipped when one already exists, and item.Id then receives 0 from
		// ExecuteScalar.
		if (item.Type == UserAddressBookType.Phone || item.Type == UserAddressBookType.Email ||
		    item.Type == UserAddressBookType.System || item.Type == UserAddressBookType.Portal)
		{
			s = "WHERE NOT EXISTS(SELECT c.\"OwnerId\" FROM public.\"UserAddressBooks\" as c WHERE c.\"OwnerId\"=:OwnerId AND c.\"Type\"=:Type ) ";
		}

		var insert =
			$"""
			INSERT INTO public."UserAddressBooks"("Uid" ,"Name" ,"Color", "OwnerId","Type")SELECT :Uid,:Name ,:Color  ,:OwnerId,:Type {s}  RETURNING "Id";
			""";
		// An update changes only Name, Color and Type; OwnerId and Uid stay as stored.
		const string update =
			"""
			UPDATE public."UserAddressBooks" SET "Name" = :Name  ,"Color"=:Color , "Type"=:Type WHERE "Id"=:Id
			""";

		var parameters = new
		{
			item.Id,
			item.Name,
			item.OwnerId,
			item.Color,
			Uid = item.Uid,
			item.Type
		};
		using var c = GetConnection();
		if (item.Id == 0)
		{
			item.Id = c.ExecuteScalar<long>(insert, parameters);
		}
		else
		{
			c.Execute(update, parameters);
		}


		return item;
	}

	/// <summary>Обновляет значение ContactId в связях<inheritdoc cref="IUserAddressBookRepository.UpdateLinks" />.</summary>
	public void UpdateLinks(long contactId, long newContactId)
	{
		var query =
			"""UPDATE public."UserAddressBookLinks" SET "ContactId" = :newId WHERE "ContactId" = :id""";
		using var c = GetConnection();
		// Moves every link of contactId onto newContactId in one statement. The UPDATE returns no
		// rows, so the Query result is discarded.
		c.Query(query, new { newId = newContactId, id = contactId }, commandType: CommandType.Text);
	}

	#endregion
}
