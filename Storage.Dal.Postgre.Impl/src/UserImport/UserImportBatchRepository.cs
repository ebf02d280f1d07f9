/*
 * Creates a batch of users with their contacts and per-user setup inside one PostgreSQL
 * transaction. AddUsers numbers the users, serializes them as JSON, and a single statement expands
 * that JSON, inserts contacts, inserts users linked to those contacts, and returns the new ids per
 * row number, which are written back into the caller's User objects. It then reads the directory
 * patterns and the customer's existing shared directory types, builds directory rows with
 * CreateDirectories, and runs a second multi-statement command that adds settings, directories,
 * event categories and quota links. The transaction commits only after both commands succeed.
 */
using System.Data;
using System.Text.Json;
using System.Collections.Concurrent;
using Dapper;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.UserImport;

namespace Storage.Dal.Postgre.Impl.UserImport
{
	/// <summary>
	/// PostgreSQL-реализация пакетного создания пользователей.
	/// </summary>
	public sealed class UserImportBatchRepository : RepositoryBase, IUserImportBatchRepository
	{
		/// <summary>
		/// jsonb_to_recordset turns the JSON array into rows whose column names must equal the
		/// serialized UserRow property names. Users are linked to their new contacts by ExternalId
		/// and the results to source rows by Login, so both values are expected to be distinct
		/// within a batch. Modified is set to the same value as Timestamp, and the contact's
		/// FullName takes the user's Name.
		/// </summary>
		private const string InsertUsersSql = @"
WITH source AS (
	SELECT * FROM jsonb_to_recordset(CAST(:json AS jsonb)) AS item(
		""RowNumber"" integer,""CustomerId"" integer,""Status"" integer,""Login"" text,""PasswordHash"" text,""Name"" text,
		""Type"" integer,""Gender"" integer,""Timestamp"" timestamp,""Culture"" text,""FirstName"" text,""Surname"" text,
		""MiddleName"" text,""ContactJson"" text,""Email"" text,""IsConfirmed"" boolean,""Jid"" text,""ExternalId"" text,
		""ContactLogin"" text,""ContactState"" integer)),
inserted_contacts AS (
	INSERT INTO public.""Contacts"" (""Type"",""FullName"",""FirstName"",""Surname"",""MiddleName"",""Json"",""Email"",""IsConfirmed"",""Jid"",""Login"",""State"",""ExternalId"")
	SELECT ""Type"",""Name"",""FirstName"",""Surname"",""MiddleName"",""ContactJson"",""Email"",""IsConfirmed"",""Jid"",""ContactLogin"",""ContactState"",""ExternalId"" FROM source
	RETURNING ""Id"",""ExternalId""),
inserted_users AS (
	INSERT INTO public.""Users"" (""CustomerId"",""Status"",""Login"",""ContactId"",""PasswordHash"",""Name"",""Type"",""Gender"",""Timestamp"",""Modified"",""Culture"")
	SELECT source.""CustomerId"",source.""Status"",source.""Login"",contacts.""Id"",source.""PasswordHash"",source.""Name"",source.""Type"",source.""Gender"",source.""Timestamp"",source.""Timestamp"",source.""Culture""
	FROM source JOIN inserted_contacts contacts ON contacts.""ExternalId""=source.""ExternalId""
	RETURNING ""Id"",""ContactId"",""Login"")
SELECT source.""RowNumber"", users.""Id"" AS ""UserId"", users.""ContactId"" FROM inserted_users users JOIN source ON source.""Login""=users.""Login"" ORDER BY source.""RowNumber"";";

		/// <summary>
		/// Four statements share the one :json parameter, each reparsing it. Settings JSON gets a
		/// Timezone object only when TimeZoneId is present. Directories are skipped when one with
		/// the same OwnerId and Hash already exists. Every event category with no UserId is copied
		/// to each user, so 3 users and 4 such categories give 12 rows. Each user gets one quota
		/// relation.
		/// </summary>
		private const string InitializeUsersSql = @"
WITH payload AS (SELECT CAST(:json AS jsonb) AS data), users AS (
	SELECT * FROM jsonb_to_recordset((SELECT data->'Users' FROM payload)) AS item(""Id"" bigint,""CustomerId"" integer))
INSERT INTO public.""UserSettings"" (""UserId"",""Json"")
SELECT ""Id"", jsonb_build_object(
	'Id',1,'CustomerId',""CustomerId"",'UserId',""Id"",'Timezone',
	CASE WHEN (SELECT data->>'TimeZoneId' FROM payload) IS NULL THEN NULL ELSE jsonb_build_object('Id',(SELECT data->>'TimeZoneId' FROM payload)::bigint) END,
	'ShowFolderStructureOnNavigation',(SELECT (data->>'ShowFolderStructure')::boolean FROM payload))::text
FROM users;
WITH payload AS (SELECT CAST(:json AS jsonb) AS data), directories AS (
	SELECT * FROM jsonb_to_recordset((SELECT data->'Directories' FROM payload)) AS item(
		""AuthorId"" bigint,""Name"" text,""Hash"" text,""Description"" text,""Order"" integer,""IconId"" bigint,
		""CustomerId"" integer,""Type"" integer,""PatternId"" bigint,""OwnerId"" bigint))
INSERT INTO public.""DocumentDirectories"" (""AuthorId"",""Name"",""Hash"",""Description"",""ParentId"",""Order"",""IconId"",""CustomerId"",""SendNotification"",""Type"",""PatternId"",""OwnerId"",""HasRights"",""SourceParentId"",""Date"")
SELECT ""AuthorId"",""Name"",""Hash"",""Description"",NULL,""Order"",""IconId"",""CustomerId"",false,""Type"",""PatternId"",""OwnerId"",false,NULL,timezone('utc',now()) FROM directories
WHERE NOT EXISTS (SELECT 1 FROM public.""DocumentDirectories"" existing WHERE existing.""OwnerId""=directories.""OwnerId"" AND existing.""Hash""=directories.""Hash"");
WITH payload AS (SELECT CAST(:json AS jsonb) AS data), users AS (
	SELECT * FROM jsonb_to_recordset((SELECT data->'Users' FROM payload)) AS item(""Id"" bigint,""CustomerId"" integer))
INSERT INTO public.""EventCategories"" (""Name"",""IconId"",""Order"",""Color"",""CustomerId"",""UserId"")
SELECT pattern.""Name"",pattern.""IconId"",pattern.""Order"",pattern.""Color"",NULL,users.""Id"" FROM public.""EventCategories"" pattern CROSS JOIN users WHERE pattern.""UserId"" IS NULL;
WITH payload AS (SELECT CAST(:json AS jsonb) AS data), users AS (
	SELECT * FROM jsonb_to_recordset((SELECT data->'Users' FROM payload)) AS item(""Id"" bigint,""CustomerId"" integer))
INSERT INTO public.""QuotaEntityRelations"" (""QuotaId"",""EntityId"",""EntityType"")
SELECT (SELECT (data->>'QuotaId')::bigint FROM payload),""Id"",:userEntityType FROM users;";

		/// <summary>
		/// Создаёт репозиторий пакетного импорта пользователей.
		/// </summary>
		/// <param name="connectionProvider">Поставщик подключений PostgreSQL.</param>
		public UserImportBatchRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
		{
		}

		/// <inheritdoc />
		public IReadOnlyCollection<User> AddUsers(IReadOnlyCollection<User> users, long quotaId,
			bool? showFolderStructure, long? timeZoneId)
		{
			// A null collection throws; an empty one returns at once without opening a connection.
			ArgumentNullException.ThrowIfNull(users);
			if(users.Count == 0)
				return Array.Empty<User>();

			// RowNumber is the zero-based position in enumeration order, so it also indexes rows
			// when the results are mapped back.
			UserRow[] rows = users.Select((user, index) => new UserRow(index, user)).ToArray();
			string json = JsonSerializer.Serialize(rows);
			using IDbConnection db = GetConnection();
			// A transaction can only be started on an open connection, so a closed one from
			// GetConnection is opened first.
			if(db.State != ConnectionState.Open)
				db.Open();
			using IDbTransaction transaction = db.BeginTransaction();
			// One round trip inserts every contact and user. The insert and the following setup
			// command share one transaction and commit together.
			List<InsertedUser> inserted = db.Query<InsertedUser>(InsertUsersSql, new { json }, transaction).ToList();
			// A count mismatch means some rows were dropped or duplicated by the value joins. The
			// uncommitted transaction is rolled back when it is disposed.
			if(inserted.Count != rows.Length)
				throw new InvalidOperationException("Не удалось пакетно создать всех пользователей импорта.");

			// Ids are copied into the caller's objects; the contact's Jid is also copied onto the
			// user.
			foreach(InsertedUser row in inserted)
			{
				User user = rows[row.RowNumber].User;
				user.Id = row.UserId;
				user.ContactId = row.ContactId;
				user.Jid = user.Contact.Jid;
				user.Contact.Id = row.ContactId;
				user.Contact.UserId = row.UserId;
			}

			// The customer of the first user is used for every directory lookup and row in the
			// batch.
			int customerId = users.First().CustomerId;
			// Patterns are read in "Order" sequence, which is the order CreateDirectories emits
			// rows in.
			List<DirectoryPattern> patterns = db.Query<DirectoryPattern>(
				"SELECT \"Id\",\"Name\",\"Description\",\"Order\",\"Type\",\"IconId\" FROM public.\"DirectoryPatterns\" ORDER BY \"Order\"",
				transaction: transaction).ToList();
			// Shared directories are owned by the negated customer id, so customer 42 looks for
			// OwnerId -42.
			HashSet<int> existingSharedTypes = db.Query<int>(
				"SELECT \"Type\" FROM public.\"DocumentDirectories\" WHERE \"CustomerId\"=:customerId AND \"OwnerId\"=:ownerId",
				new { customerId, ownerId = -customerId }, transaction).ToHashSet();
			IReadOnlyCollection<DirectoryRow> directories = CreateDirectories(users, patterns, customerId, existingSharedTypes);
			// Property names become the JSON keys Users, Directories, QuotaId, ShowFolderStructure
			// and TimeZoneId read by the setup SQL; a null ShowFolderStructure becomes false,
			// while a null TimeZoneId serializes as JSON null and yields a null Timezone.
			var setup = new
			{
				Users = users.Select(user => new { user.Id, user.CustomerId }).ToArray(),
				Directories = directories,
				QuotaId = quotaId,
				ShowFolderStructure = showFolderStructure ?? false,
				TimeZoneId = timeZoneId
			};
			// userEntityType is passed separately and stored as the EntityType of every quota
			// relation.
			db.Execute(InitializeUsersSql, new
			{
				json = JsonSerializer.Serialize(setup),
				userEntityType = 5
			}, transaction);
			// Nothing is committed unless both commands complete; an exception before this leaves
			// the transaction to be rolled back on disposal.
			transaction.Commit();
			// The same collection is returned, now carrying the new user and contact ids.
			return users;
		}

		/// <summary>
		/// Shared pattern types get one directory per customer, authored by the first user and
		/// owned by the negated customer id, and only when that type is not already present; all
		/// other patterns get one directory per user, owned by that user. Two users with one
		/// missing shared pattern and one ordinary pattern give 1 + 2 = 3 rows.
		/// </summary>
		private static IReadOnlyCollection<DirectoryRow> CreateDirectories(IReadOnlyCollection<User> users,
			IReadOnlyCollection<DirectoryPattern> patterns, int customerId, IReadOnlySet<int> existingSharedTypes)
		{
			var result = new List<DirectoryRow>(users.Count * patterns.Count);
			// Reads the first user's Id, so this must run after the inserted ids are written back.
			long adminId = users.First().Id;
			foreach(DirectoryPattern pattern in patterns)
			{
				switch((Storage.Server.Contracts.Files.DirectoryType)pattern.Type)
				{
				case Storage.Server.Contracts.Files.DirectoryType.SharedAccess:
				case Storage.Server.Contracts.Files.DirectoryType.Shareds:
				case Storage.Server.Contracts.Files.DirectoryType.SharedsInbox:
					if(!existingSharedTypes.Contains(pattern.Type))
						result.Add(new DirectoryRow(pattern, adminId, -customerId, customerId));
					break;
				default:
					result.AddRange(users.Select(user => new DirectoryRow(pattern, user.Id, user.Id, customerId)));
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Flattens a user and its contact into properties named exactly as the recordset columns,
		/// converting enums to int for the integer columns.
		/// </summary>
		private sealed class UserRow
		{
			public UserRow(int rowNumber, User user)
			{
				RowNumber = rowNumber;
				User = user;
			}
			public int RowNumber { get; }
			public User User { get; }
			public int CustomerId => User.CustomerId;
			public int Status => (int)User.Status;
			public string Login => User.Login;
			public string PasswordHash => User.PasswordHash;
			public string Name => User.Name;
			public int Type => (int)User.Type;
			public int Gender => (int)User.Gender;
			public DateTime Timestamp => User.DateOfCreate;
			public string Culture => User.Culture;
			public string FirstName => User.Contact.FirstName;
			public string Surname => User.Contact.Surname;
			public string MiddleName => User.Contact.MiddleName;
			public string ContactJson => User.Contact.Json;
			public string Email => User.Contact.Email;
			public bool IsConfirmed => User.Contact.IsConfirmed;
			public string Jid => User.Contact.Jid;
			public string ExternalId => User.Contact.ExternalId;
			public string ContactLogin => User.Contact.Login;
			public int ContactState => (int)User.Contact.State;
		}

		/// <summary>
		/// Target of the first query's result columns, matched by the aliases RowNumber, UserId and
		/// ContactId.
		/// </summary>
		private sealed class InsertedUser
		{
			public int RowNumber { get; set; }
			public long UserId { get; set; }
			public long ContactId { get; set; }
		}

		private sealed class DirectoryPattern
		{
			public long Id { get; set; }
			public string Name { get; set; }
			public string Description { get; set; }
			public int Order { get; set; }
			public int Type { get; set; }
			public long? IconId { get; set; }
		}

		/// <summary>
		/// Hash is computed from the pattern name and, together with OwnerId, is what the setup SQL
		/// uses to skip existing directories; a null Description is stored as an empty string.
		/// </summary>
		private sealed class DirectoryRow
		{
			public DirectoryRow(DirectoryPattern pattern, long authorId, long ownerId, int customerId)
			{
				AuthorId = authorId;
				Name = pattern.Name;
				Hash = Storage.Server.Common.StringHelper.GetSha1Hash(pattern.Name);
				Description = pattern.Description ?? string.Empty;
				Order = pattern.Order;
				IconId = pattern.IconId;
				CustomerId = customerId;
				Type = pattern.Type;
				PatternId = pattern.Id;
				OwnerId = ownerId;
			}
			public long AuthorId { get; }
			public string Name { get; }
			public string Hash { get; }
			public string Description { get; }
			public int Order { get; }
			public long? IconId { get; }
			public int CustomerId { get; }
			public int Type { get; }
			public long PatternId { get; }
			public long OwnerId { get; }
		}
	}
}
