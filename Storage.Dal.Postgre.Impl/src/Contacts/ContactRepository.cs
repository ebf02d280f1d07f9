/*
 * Reads and writes contact rows in PostgreSQL through Dapper, each method opening and disposing
 * its own connection from GetConnection. Every read starts from SelectQuery, which adds the linked
 * user's Id and PhotoId, and appends a WHERE that skips contacts whose State is the deleted value.
 * Delete only sets that state, so the row is kept and then hidden from reads. Save inserts or
 * updates by Id and keys inserts on ExternalId, while Search assembles its filters, sort and
 * paging from a request object. GetNewJidNumber draws random identifiers and checks them with
 * ExistJid until one is unused.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth.Entities;
using Storage.Server.Dal.Contacts;

namespace Storage.Dal.Postgre.Impl.Contacts;
/// <summary>
/// The base class receives the connection provider and the StorageServerConnection name, and
/// GetConnection is called on it here, optionally with a session context.
/// </summary>
public sealed class ContactRepository(IConnectionProvider connectionProvider) : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection), IContactRepository
{
    /// <summary>
    /// Callers append their own WHERE to this text, which ends with a trailing space, so every
    /// filter sits after the join. Because of the LEFT JOIN a contact with no user still comes back
    /// with a null UserId, and a contact referenced by several Users rows comes back once per user.
    /// </summary>
    private const string SelectQuery = """
        SELECT c."City", c."Company", c."Department",c."Id", c."Type", c."Jid", c."BirthDate",c."Email",c."IsConfirmed",c."ImportedByUserId", c."ImageId", c."Login", c."Notes", c."ArchivedDate", c."State", c."ExternalId", c."PhoneNumber", u."Id" as "UserId", u."PhotoId" as "PhotoId",c."FullName",c."FirstName",c."Surname",c."MiddleName",c."Json",c."Address",c."CreatedAt",c."Timestamp" FROM public."Contacts" AS c 
        LEFT JOIN public."Users" AS u 
        ON u."ContactId"=c."Id" 
        """;


    /// <summary>
    /// Sets or clears (with null) the contact's image; it matches by Id only, so deleted contacts
    /// are updated too, and Timestamp is left unchanged.
    /// </summary>
    public void UpdateAvatar(long id, long? imageId)
    {
        using var connect = GetConnection();

        var query = $"""
                     update public."Contacts" 
                     set "ImageId"=:ImageId WHERE "Id"= :id
                     """;


        connect.Execute(query, new { id, imageId });

    }

    public List<Contact> GetAll(long? offset = null, int? size = null)
    {
        var where = string.Empty;
        // ORDER BY is added only with a size, so size 50 and offset 100 give ORDER BY c."Id" LIMIT
        // 50 OFFSET 100, while an offset alone gives OFFSET 100 with no ordering of rows.
        if (size != null)
        {
            where += $"""ORDER BY c."Id"  LIMIT {size}""";
        }

        if (offset != null)
        {
            where += $" OFFSET {offset}";
        }

        var query = SelectQuery + $"""
         WHERE c."State" <> :deleted {where}
         """;

        using var connection = GetConnection();
        return connection.Query<Contact>(query, new { deleted = ContactStateConstants.Deleted }).ToList();
    }

    /// <summary>
    /// Soft delete: the row stays in the table but all reads here filter it out by State.
    /// </summary>
    public void Delete(long id)
    {
        using var connect = GetConnection();
        var query = $""" UPDATE public."Contacts" SET "State"={ContactStateConstants.Deleted} WHERE "Id"=:id""";

        connect.Execute(query, new { id }, commandType: CommandType.Text);
    }


    /// <summary>
    /// Returns null both when no row has this Id and when the row is marked deleted.
    /// </summary>
    public Contact? Get(long id, ISessionContext? sessionContext = null)
    {
        using var connect = GetConnection(sessionContext);
        var query = SelectQuery + $"""
                 where c."Id" =:id AND c."State" <> :deleted
                 """;
        var sqlParams = new DynamicParameters();
        sqlParams.Add(":id", id);
        sqlParams.Add(":deleted", ContactStateConstants.Deleted);
        return connect.Query<Contact>(query, sqlParams, commandType: CommandType.Text).FirstOrDefault();
    }

    public List<Contact> Get(List<long> ids, ISessionContext? sessionContext = null)
    {
        // An empty list returns at once without opening a connection.
        if (!ids.FastAny()) return new List<Contact>(0);
        using var connect = GetConnection(sessionContext);
        // The ids are written into the SQL text, so [3, 7] becomes IN(3,7); rows come back in
        // database order, not in the order of the list, and repeated ids yield one row each.
        var query = SelectQuery + $"""
             where c."Id" IN({string.Join(",", ids)}) AND c."State" <>  :deleted
             """;
        var sqlParams = new DynamicParameters();
        sqlParams.Add("deleted", ContactStateConstants.Deleted);

        return connect.Query<Contact>(query, sqlParams, commandType: CommandType.Text).ToList();
    }

    public List<Contact> GetUsersByPhones(List<string> phones)
    {
        // Duplicate phones are dropped before they are sent as an array that the statement reads as the
        // table "ids" (PostgreSQL has no table-valued parameters). The query matches the phone text exactly,
        // with no normalization here.
        var ids = phones.Distinct().ToArray();
        // The CTE has to stand before SelectQuery so that the WITH clause leads the statement.
        var query = """WITH ids AS (SELECT unnest(@ids) AS "Id") """ + SelectQuery + $"""
             where c."PhoneNumber" IN (SELECT "Id" FROM ids)
             AND c."State" <> @deleted
             """;

        using var connect = GetConnection();
        var sqlParams = new DynamicParameters();
        sqlParams.Add("ids", ids);
        sqlParams.Add("deleted", ContactStateConstants.Deleted);
        return connect.Query<Contact>(query, sqlParams, commandType: CommandType.Text).ToList();
    }

    public List<Contact> Save(List<Contact> items)
    {
        ArgumentNullException.ThrowIfNull(items, nameof(items));
        // The insert runs only when no row, of any state, already has this ExternalId, and the
        // trailing SELECT then returns the Id of the row with that ExternalId, new or existing.
        var queryInsert = """ INSERT INTO public."Contacts"  ("City" , "Company" , "Department","Type" ,"FullName","FirstName","Surname","MiddleName","Json" ,"Email","IsConfirmed","Jid","ImportedByUserId" ,"BirthDate" ,"ImageId" ,"Login" ,"Notes" ,"ArchivedDate" ,"State" ,"ExternalId" ,"PhoneNumber","AddressId","Address") SELECT :City,:Company,:Department,:Type,:FullName,:FirstName,:Surname,:MiddleName,:Json,:Email,:IsConfirmed,:Jid,:ImportedByUserId ,:BirthDate ,:ImageId ,:Login ,:Notes ,:ArchivedDate ,:State ,:ExternalId  ,:PhoneNumber, :AddressId, :Address  WHERE NOT EXISTS(SELECT "Id" FROM public."Contacts" AS c  WHERE c."ExternalId"=:ExternalId); SELECT "Id" FROM public."Contacts" AS c   WHERE c."ExternalId"=:ExternalId""";
        // The update refreshes Timestamp and returns the supplied Id through its SELECT so both
        // paths yield an Id.
        var queryUpdate = """UPDATE public."Contacts"  SET "City"=:City , "Company"=:Company , "Department"=:Department, "Type"=:Type ,"FullName"=:FullName,"FirstName"=:FirstName,"Surname"=:Surname,"MiddleName"=:MiddleName,"Json"=:Json ,"BirthDate"=:BirthDate ,"ImageId"=:ImageId ,"Login"=:Login,"Email"=:Email,"IsConfirmed"=:IsConfirmed,"Jid"=:Jid,"ImportedByUserId"=:ImportedByUserId ,"Notes"=:Notes ,"ArchivedDate"=:ArchivedDate ,"State"=:State,"ExternalId"=:ExternalId ,"PhoneNumber"=:PhoneNumber, "AddressId"=:AddressId, "Address"=:Address, "Timestamp"=NOW()  WHERE "Id"=:Id; SELECT :Id """;


        using var connect = GetConnection();
        foreach (var item in items)
        {
            // Null entries are skipped and stay in the returned list.
            if (item == null) continue;
            if (string.IsNullOrEmpty(item.Jid))
            {
                item.Jid = GetNewJidNumber();
            }
            item.OriginalType = item.Type;
            // Email is stored lowercased, which the lookups by Email compare against exactly.
            item.Email = item.Email?.ToLowerInvariantLocal();
            var query = queryInsert;
            if (item.Id > 0)
            {
                query = queryUpdate;
            }
            item.FullName = item.GetFullName();
            var externalId = item.ExternalId ?? item.Email ?? item.Login;
            if (string.IsNullOrWhiteSpace(externalId) && !string.IsNullOrWhiteSpace(item.Email))
            {
                externalId = item.Email;
            }
            if (string.IsNullOrWhiteSpace(externalId) && !string.IsNullOrWhiteSpace(item.Login))
            {
                externalId = item.Login;
            }

            if (string.IsNullOrWhiteSpace(externalId))
            {
                externalId = Guid.NewGuid().ToString();
            }


            // State is always written as Active whatever the item holds, Notes comes from Comment,
            // FullName falls back to Login, and the phone is stored through NormalizePhone.
            var result = connect.ExecuteScalar<long>(query, new
            {
                Type = (int)item.Type, item.ImportedByUserId, item.Jid, item.Email, item.IsConfirmed, item.MiddleName, item.FirstName, item.Json, item.Surname, FullName = item.FullName ?? item.Login, item.BirthDate, item.ImageId, item.Login, Notes = item.Comment, item.ArchivedDate, State = ContactStateConstants.Active, item.UserId, ExternalId = externalId, item.Id, PhoneNumber = item.PhoneNumber.NormalizePhone(), item.AddressId, item.Address, item.Company, item.City, item.Department
            }, commandType: CommandType.Text);
            // Only new items get the Id back; on an insert whose ExternalId already existed this
            // is the existing row's Id.
            if (item.Id == 0)
            {
                item.Id = result;
            }
        }

        // The items are changed in place and the same list is returned.
        return items;
    }

    public List<Contact> Search(ContactSearchRequest request)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));
        var query = SelectQuery;

        var where = new List<string>();

        var whereExt = request.Query;
        // Conditions on u."CustomerId" are false for contacts without a user, so these filters
        // drop them.
        if (request.AllCustomerIds.FastAny())
        {
            var ids = string.Join(",", request.AllCustomerIds);

            where.Add($"""(u."CustomerId" IN ({ids}))""");
        }
        // The customer scope admits contacts whose user is in one of the customers, contacts in
        // the given groups, or whose user has a non-Deny access right on one of those customers.
        if (request.CustomerIds.FastAny())
        {
            // во всех кастомерс где есть хоть чтото
            var customerIds = string.Join(",", request.CustomerIds);
            //пользователи из источников кастомерс
            string userIds = $"""u."Id" IN (SELECT DISTINCT uar."UserId" FROM public."UserAccessRights" AS  uar  WHERE uar."EntityId" IN ({customerIds}) AND uar."EntityType"={(int)EntityTypes.Customer} AND  uar."Type">{(int)AccessType.Deny})""";

            var groups = string.Empty;
            if (request.GroupIds.FastAny())
            {
                var groupIds = string.Join(",", request.GroupIds);
                groups = $""" OR c."Id" IN (SELECT "EntityId"  FROM public."GroupEntityRelations" ger WHERE ger."GroupId" IN({groupIds})) """;
            }

            string or = $"""(u."CustomerId" IN ({customerIds}) {groups} OR {userIds})""";


            if (request.Ids.FastAny())
            {
                var conjunction = " OR ";
                // With IsConcut and a non-blank Query the Ids widen the scope (OR); otherwise they
                // narrow it (AND). For example Ids [5], CustomerIds [2], IsConcut and Query "ann"
                // give (c."Id" IN (5) OR (...)).
                if (!request.IsConcut || string.IsNullOrWhiteSpace(request.Query))
                {
                    conjunction = " AND ";
                }
                where.Add($"""(c."Id" IN ({string.Join(",", request.Ids)}) {conjunction} {or})""");
            }
            else
            {
                where.Add(or);
            }
        }
        else
        {
            // Without customer ids, Ids and GroupIds become separate conditions and are both
            // required.
            if (request.Ids.FastAny())
            {
                where.Add("""c."Id" IN (""" + string.Join(",", request.Ids) + ")");
            }

            if (request.GroupIds.FastAny())
            {
                var groupIds = string.Join(",", request.GroupIds);
                where.Add($"""c."Id" IN (SELECT "EntityId"  FROM public."GroupEntityRelations" ger WHERE ger."GroupId" IN({groupIds}))""");
            }
        }

        if (request.RoleIds.FastAny())
        {
            var roleIds = string.Join(",", request.RoleIds);
            where.Add($"""u."Id" IN (SELECT rur."UserId" FROM public."RoleUserRelations" rur WHERE rur."RoleId" IN({roleIds}))""");
        }

        var sqlParams = new DynamicParameters();
        // Email and phone are collected apart so that they form a single OR group: a match on
        // either one is enough.
        var secondWhere = new List<string>();
        if (request.Timestamp != null)
        {
            sqlParams.Add(":Timestamp", request.Timestamp.Value);
            where.Add("c.\"Timestamp\">=:Timestamp");
        }

        if (!string.IsNullOrWhiteSpace(request.Email))
        {
            sqlParams.Add(":email", request.Email);
            secondWhere.Add("c.\"Email\"=:email");
        }

        if (!string.IsNullOrWhiteSpace(request.Phone))
        {
            sqlParams.Add(":phone", request.Phone);
            secondWhere.Add("c.\"PhoneNumber\"=:phone");
        }

        // Because deleted rows are always excluded below, asking for the deleted state returns no
        // rows.
        if (request.State != null)
        {
            where.Add($"""c."State"=:state""");
            sqlParams.Add(":state", (int)request.State);
        }

        if (secondWhere.FastAny()) where.Add("(" + string.Join(" OR ", secondWhere) + ")");

        if (!string.IsNullOrEmpty(whereExt))
        {
            if (request.UseLike)
            {
                // Short text matches as a prefix and longer text anywhere, case-insensitively:
                // "ann" becomes "ann%", "anna" becomes "%anna%". Any % or _ in the text acts as a
                // wildcard.
                if (whereExt.Length < 4)
                {
                    sqlParams.Add(":query", whereExt + "%");
                }
                else
                {
                    sqlParams.Add(":query", "%" + whereExt + "%");
                }
                where.Add($"""(c."FullName" ILIKE :query OR c."Email" ILIKE :query)""");
            }
            else
            {
                // Without UseLike the text must equal one of the name fields or Email exactly.
                sqlParams.Add(":query", whereExt ?? "");
                where.Add($"""(c."MiddleName" = :query OR c."Surname" = :query OR c."FirstName" = :query OR c."FullName" = :query OR c."Email" = :query)""");
            }
        }

        where.Add("c.\"State\" <> :deleted");
        sqlParams.Add(":deleted", ContactStateConstants.Deleted);

        string fieldName = "c.\"FullName\"";
        string orderDirection = string.Empty;
        // Without a sort field no ORDER BY is written at all, so the FullName default applies only
        // once a field is set.
        if (request.SortOrderField != null)
        {
            switch (request.SortOrderField)
            {
                case UserSortField.City:
                    fieldName = "c.\"City\"";
                    break;
                case UserSortField.Department:
                    fieldName = "c.\"Department\"";

                    break;
                case UserSortField.Company:
                    fieldName = "c.\"Company\"";

                    break;
                case UserSortField.Email:
                    fieldName = "c.\"Email\"";
                    break;
                case UserSortField.Surname:
                    fieldName = "c.\"Surname\"";
                    break;
                case UserSortField.Login:
                    // Login sorts by the user's login, so contacts without a user sort as nulls.
                    fieldName = "u.\"Login\"";
                    break;
                case UserSortField.Timestamp:
                    fieldName = "c.\"Timestamp\"";
                    break;
                default:
                    fieldName = "c.\"FullName\"";
                    break;
            }

            // Any mode other than Desc leaves the direction empty, which PostgreSQL takes as
            // ascending.
            orderDirection = $"ORDER BY {fieldName} {(request.SortOrder == SortMode.Desc ? "DESC" : "")}";
        }

        var offset = request.Offset;
        var take = request.Size;
        // A size of zero or below falls back to pages of 20.
        if (take <= 0)
        { take = 20; }
        string limitOffset = string.Empty;
        if (offset == 0)
        {
            limitOffset = $" LIMIT({take});";
        }
        else
        {
            limitOffset = $" LIMIT({take}) OFFSET {offset};";
        }
        using var connect = GetConnection();

        // The conditions are joined with AND by SqlHelper.GetWhere, after which the ordering and
        // the LIMIT or OFFSET are appended.
        query += $" {SqlHelper.GetWhere(where, " AND ")} {orderDirection} {limitOffset}";
        return connect.Query<Contact>(query, sqlParams, commandType: CommandType.Text).ToList();
    }

    /// <summary>
    /// The phone is compared as given against both Login and PhoneNumber; Save stores PhoneNumber
    /// after NormalizePhone, so a match needs that same form. With several matches, LIMIT 1 without
    /// ORDER BY picks any one of them.
    /// </summary>
    public Contact? GetByPhone(string phone)
    {
        using var connect = GetConnection();
        var query = SelectQuery + """ where (c."Login"=:phone OR c."PhoneNumber"=:phone) AND c."State" <> :deleted LIMIT 1""";

        return connect.QueryFirstOrDefault<Contact>(query, new { phone, deleted = ContactStateConstants.Deleted }, commandType: CommandType.Text);
    }

    public Contact? GetByJid(string jid)
    {
        using var connect = GetConnection();
        var query = SelectQuery + """ where (c."Jid"=:jid) AND c."State" <> :deleted LIMIT 1""";

        return connect.QueryFirstOrDefault<Contact>(query, new { jid, deleted = ContactStateConstants.Deleted }, commandType: CommandType.Text);
    }

    /// <summary>
    /// The comparison is case-sensitive and Save stores Email lowercased, so a mixed-case argument
    /// does not match the Email column.
    /// </summary>
    public Contact? GetByEmail(string email)
    {
        using var connect = GetConnection();
        var query = SelectQuery + """ where (c."Login"=:email OR c."Email"=:email) AND c."State" <> :deleted LIMIT 1""";
        var sqlParams = new DynamicParameters();
        sqlParams.Add(":email", email);
        sqlParams.Add(":deleted", ContactStateConstants.Deleted);

        return connect.QueryFirstOrDefault<Contact>(query, sqlParams, commandType: CommandType.Text);
    }

    /// <summary>
    /// Moves every reference from deleteId to id, then removes the deleteId row and copies its
    /// PhoneNumber and Jid, where set, onto the kept contact. A recommendation for the removed contact is
    /// dropped when the same owner already has one for the kept contact, so the move creates no
    /// duplicate per owner. The removed row is physically deleted here, not soft-deleted.
    /// </summary>
    public void Union(long id, long deleteId)
    {
        // All statements go as one command, and their order matters: duplicate recommendations are
        // deleted before the remaining ones are re-pointed, and the contact row is deleted only
        // after every reference has moved. In the last statement COALESCE prefers the removed
        // row's values, so a removed phone "555" replaces the kept one, a removed null phone keeps
        // the kept value, and a missing deleteId row changes nothing.
        using var connect = GetConnection();
        var query = $"""
                    UPDATE public."Users" SET "ContactId" = @id WHERE "ContactId" = @from;

                    DELETE
                    FROM public."ChatUserRecommendations" rec 
                    WHERE rec."ContactId" = @from 
                    AND EXISTS(SELECT "Id" FROM public."ChatUserRecommendations" r WHERE r."ContactId" = @id AND rec."OwnerId" = r."OwnerId");


                    UPDATE public."ChatUserRecommendations"
                    SET "ContactId" = @id
                    WHERE "ContactId" = @from;  

                    UPDATE public."ChatContactPhones"
                    SET "ChatContactId" = @id
                    WHERE "ChatContactId" = @from;  

                    UPDATE public."ChatGeolocation"
                    SET "ContactId" = @id
                    WHERE "ContactId" = @from; 

                    UPDATE public."ChatUserRelations"
                    SET "ContactId" = @id
                    WHERE "ContactId" = @from;

                    UPDATE public."ChatContactEmails"
                    SET "ChatContactId" = @id
                    WHERE "ChatContactId" = @from; 

                    UPDATE public."ChatContactLocations"
                    SET "ContactId" = @id
                    WHERE "ContactId" = @from; 

                    WITH removed AS (
                    DELETE FROM public."Contacts"
                    WHERE "Id" = @from
                    RETURNING "PhoneNumber", "Jid")
                    UPDATE public."Contacts"
                    SET "PhoneNumber" = COALESCE((SELECT "PhoneNumber" FROM removed LIMIT 1), "PhoneNumber"),
                    "Jid" = COALESCE((SELECT "Jid" FROM removed LIMIT 1), "Jid")
                    WHERE "Id" = @id;
                    """;
        connect.Execute(query, new { id, from = deleteId }, commandType: CommandType.Text);
    }

    /// <summary>
    /// Repeats until ExistJid finds no contact with the candidate, so the result is unused at the
    /// moment of the check.
    /// </summary>
    public string GetNewJidNumber()
    {
        using var csp = System.Security.Cryptography.RandomNumberGenerator.Create();
        byte[] bytes = new byte[8];

        ulong result;
        string resultString;
        do
        {
            csp.GetBytes(bytes);
            // Eight random bytes give a 64-bit number whose largest value has 20 digits.
            result = BitConverter.ToUInt64(bytes, 0);
            // Padding to 20 digits makes every Jid the same width, so 42 becomes
            // "00000000000000000042".
            resultString = result.ToString(CultureInfo.InvariantCulture).PadLeft(20, '0') ?? "";
        }
        while (ExistJid(resultString));
        return resultString;
    }


    /// <summary>
    /// Counts rows of every state, so a Jid held by a deleted contact is also treated as taken;
    /// each call opens its own connection.
    /// </summary>
    private bool ExistJid(string jid)
    {
        using var connect = GetConnection();
        return connect.Query("""SELECT "Jid" FROM public."Contacts"  WHERE "Jid" = :Jid""", new { Jid = jid }).Any();
    }
}
