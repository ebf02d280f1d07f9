/*
 * Stores contacts in Postgres through Dapper and reads them back with their linked user's id and
 * photo. Reads share SelectQuery and leave out rows whose State is Deleted, and Delete only sets
 * that state, so rows are never removed except by Union. Save picks an insert or an update for
 * each item, fills in a missing Jid from GetNewJidNumber, and uses the computed login as the
 * ExternalId insert key. Search turns a request into a list of conditions joined with AND, then
 * adds sorting and paging. Union moves all links from one contact to another and then drops the
 * first one.
 */
using Dapper;
using Npgsql;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth.Entities;
using Storage.Server.Dal.Contacts;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System;
using System.Data;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Common.Extensions;

namespace Storage.Dal.Postgre.Impl.Contacts;

/// <summary>
/// Every public read leaves out contacts whose State is ActivityState.Deleted, and the deleted
/// value is always passed as a parameter. Each method opens and disposes its own connection.
/// </summary>
public sealed class ContactRepository : RepositoryBase, IContactRepository
{
    #region Queries

    /// <summary>
    /// The LEFT JOIN keeps contacts that have no user, returning null UserId and PhotoId for them.
    /// A contact linked from several user rows comes back once per user. Callers append their own
    /// WHERE, ORDER BY and LIMIT text.
    /// </summary>
    private const string SelectQuery = "SELECT c.\"City\", c.\"Company\", c.\"Department\",c.\"Id\", c.\"Type\", c.\"Jid\", c.\"BirthDate\",c.\"Email\",c.\"IsConfirmed\",c.\"ImportedByUserId\", c.\"ImageId\", c.\"Login\", c.\"Notes\", c.\"ArchivedDate\", c.\"State\", c.\"ExternalId\", c.\"PhoneNumber\", u.\"Id\" as \"UserId\", u.\"PhotoId\" as \"PhotoId\",c.\"FullName\",c.\"FirstName\",c.\"Surname\",c.\"MiddleName\",c.\"Json\",c.\"Address\",c.\"CreatedAt\",c.\"Timestamp\" FROM public.\"Contacts\" AS c  LEFT JOIN public.\"Users\" AS u  ON u.\"ContactId\"=c.\"Id\" ";

    #endregion

    #region Constructors

    public ContactRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    #endregion
    #region Implementation of IRepository

    /// <summary>
    /// A null imageId clears the avatar. The row's State and Timestamp are left as they are, so a
    /// deleted contact can still be changed here.
    /// </summary>
    public void UpdateAvatar(long id, long? imageId)
    {
        using IDbConnection conn = GetConnection();
        conn.Execute("update public.\"Contacts\"  set \"ImageId\"=:ImageId WHERE \"Id\"= :id", new { imageId, id });
    }

    /// <summary>
    /// Paging is built only from the given values. For example, size 50 and offset 100 give the Id
    /// ordering with LIMIT 50 and then OFFSET 100. An offset without a size gives OFFSET with no
    /// ORDER BY, so the rows are skipped in no set order.
    /// </summary>
    public List<Contact> GetAll(long? offset = null, int? size = null)
    {
        var limitPart = string.Empty;
        if (size.HasValue)
        {
            limitPart = "ORDER BY c.\"Id\" EVBERA LIMIT " + size;
        }


        if (offset.HasValue)
        {
            limitPart += " OFFSET " + offset;
        }

        var sql = SelectQuery + " WHERE c.\"State\" <> :deleted " + limitPart;
                
        using IDbConnection conn = GetConnection();
        
        return conn.Query<Contact>(sql, new
        {
            deleted = (int) ActivityState.Deleted
        }, buffered: true).ToList();
    }

    /// <summary>
    /// The row stays in place with its Timestamp unchanged, and all later reads skip it.
    /// </summary>
    public void Delete(long id)
    {
        var sql = " UPDATE public.\"Contacts\"" +
            $" SET \"State\"={(int)ActivityState.Deleted}" +
            " WHERE \"Id\"=:id";
        using IDbConnection conn = GetConnection();
        conn.Execute(sql, new { id = id }, commandType: CommandType.Text);
    }

    /// <summary>
    /// Returns null when the id is missing or its contact is deleted. The sessionContext goes only
    /// to GetConnection.
    /// </summary>
    public Contact Get(long id, ISessionContext sessionContext = null)
    {
        var p = new DynamicParameters();
        p.Add(":id", id);
        p.Add(":deleted", (int)ActivityState.Deleted);
        using var connection = GetConnection(sessionContext);
        return connection.Query<Contact>("SELECT c.\"City\", c.\"Company\", c.\"Department\",c.\"Id\", c.\"Type\", c.\"Jid\", c.\"BirthDate\",c.\"Email\",c.\"IsConfirmed\",c.\"ImportedByUserId\", c.\"ImageId\", c.\"Login\", c.\"Notes\", c.\"ArchivedDate\", c.\"State\", c.\"ExternalId\", c.\"PhoneNumber\", u.\"Id\" as \"UserId\", u.\"PhotoId\" as \"PhotoId\",c.\"FullName\",c.\"FirstName\",c.\"Surname\",c.\"MiddleName\",c.\"Json\",c.\"Address\",c.\"CreatedAt\",c.\"Timestamp\" FROM public.\"Contacts\" AS c  LEFT JOIN public.\"Users\" AS u  ON u.\"ContactId\"=c.\"Id\"  where c.\"Id\" =:id AND c.\"State\" <> :deleted", p, commandType: CommandType.Text).FirstOrDefault();
    }

    /// <summary>
    /// A null or empty list returns an empty list without a query. The long ids are written
    /// straight into the SQL, so [3, 7] becomes IN(3,7), and duplicates do no harm.
    /// </summary>
    public List<Contact> Get(List<long> ids, ISessionContext sessionContext = null)
    {
        if (!ids.FastAny())
        {
            return new List<Contact>(0);
        }
        var p = new DynamicParameters();
        var filter = string.Join(",", ids);
        var sql = SelectQuery + " where c.\"Id\" IN(" + filter +") AND c.\"State\" <>  :deleted";
        p.Add("deleted", (int)ActivityState.Deleted);
        using var connection = GetConnection(sessionContext);
        return connection.Query<Contact>(sql, p, commandType: CommandType.Text).ToList();
    }

    /// <summary>
    /// The phones are sent as one array parameter and unnested, then compared exactly as passed.
    /// Save stores PhoneNumber through NormalizePhone, so a match needs the phone in that same
    /// stored form.
    /// </summary>
    public List<Contact> GetUsersByPhones(List<string> phones)
    {
        var p = new DynamicParameters();
        p.Add("ids", phones);
        p.Add("deleted", (int)ActivityState.Deleted);
        var sql = SelectQuery + " where c.\"PhoneNumber\" IN (SELECT unnest(:ids))" +
            " AND c.\"State\" <> @deleted";
        using IDbConnection conn = GetConnection();
        return conn.Query<Contact>(sql, p, commandType: CommandType.Text).ToList();
    }


    /// <summary>
    /// Returns the same list, in which each new item now carries its id. A null list throws, but
    /// null entries are skipped and stay null.
    /// </summary>
    public List<Contact> Save(List<Contact> items)
    {
        ArgumentNullException.ThrowIfNull(items, nameof(items));
        // The insert is skipped when any contact, deleted or not, already has this ExternalId. The
        // trailing SELECT then returns that row's id, so a duplicate login yields the existing id,
        // and none of the new values are written.
        const string InsertSql = " INSERT INTO public.\"Contacts\"" +
                " (\"City\" , \"Company\" , \"Department\",\"Type\" ,\"FullName\",\"FirstName\",\"Surname\",\"MiddleName\",\"Json\" ,\"Email\",\"IsConfirmed\",\"Jid\",\"ImportedByUserId\"" +
                " ,\"BirthDate\" ,\"ImageId\" ,\"Login\" ,\"Notes\" ,\"ArchivedDate\" ,\"State\" ,\"ExternalId\" ,\"PhoneNumber\",\"AddressId\",\"Address\")" +
                " SELECT :City,:Company,:Department,:Type,:FullName,:FirstName,:Surname,:MiddleName,:Json,:Email,:IsConfirmed,:Jid,:ImportedByUserId" +
                " ,:BirthDate ,:ImageId ,:Login ,:Notes ,:ArchivedDate ,:State ,:ExternalId  ,:PhoneNumber, :AddressId, :Address " +
                " WHERE NOT EXISTS(SELECT \"Id\" FROM public.\"Contacts\" AS c  WHERE c.\"ExternalId\"=:ExternalId);" +
                " SELECT \"Id\" FROM public.\"Contacts\" AS c   WHERE c.\"ExternalId\"=:ExternalId";

        // The update sets Timestamp to NOW() and returns the passed Id whether or not a row
        // matched.
        const string UpdateSql = "UPDATE public.\"Contacts\"" +
            " SET \"City\"=:City , \"Company\"=:Company , \"Department\"=:Department, \"Type\"=:Type ,\"FullName\"=:FullName,\"FirstName\"=:FirstName,\"Surname\"=:Surname,\"MiddleName\"=:MiddleName,\"Json\"=:Json" +
            " ,\"BirthDate\"=:BirthDate ,\"ImageId\"=:ImageId ,\"Login\"=:Login,\"Email\"=:Email,\"IsConfirmed\"=:IsConfirmed,\"Jid\"=:Jid,\"ImportedByUserId\"=:ImportedByUserId" +
            " ,\"Notes\"=:Notes ,\"ArchivedDate\"=:ArchivedDate ,\"State\"=:State,\"ExternalId\"=:ExternalId" +
            " ,\"PhoneNumber\"=:PhoneNumber, \"AddressId\"=:AddressId, \"Address\"=:Address, \"Timestamp\"=NOW() " +
            " WHERE \"Id\"=:Id; SELECT :Id ";

        // One connection serves the whole list. Each item runs as its own command, so items saved
        // before a failing one stay saved.
        using var conn = GetConnection();
        foreach (Contact item in items)
        {
            if (item == null)
            {
                continue;
            }
            if (string.IsNullOrEmpty(item.Jid))
            {
                item.Jid = GetNewJidNumber();
            }
            // OriginalType records the Type that the item had when it was saved.
            item.OriginalType = item.Type;
            item.Email = item.Email?.ToLowerInvariantLocal();
            string sql = InsertSql;
            // Only a positive Id updates; an Id of 0 or below inserts.
            if (item.Id > 0)
            {
                sql = UpdateSql;
            }
            item.FullName = item.GetFullName();
            string login = item.ExternalId ?? item.Email ?? item.Login;
            if (string.IsNullOrWhiteSpace(login) && !string.IsNullOrWhiteSpace(item.Email))
            {
                login = item.Email;
            }

            if (string.IsNullOrWhiteSpace(login) && !string.IsNullOrWhiteSpace(item.Login))
            {
                login = item.Login;
            }
            if (string.IsNullOrWhiteSpace(login))
            {
                login = Guid.NewGuid().ToString();
            }
            // State is always Active, so an update brings a deleted contact back. Notes comes from
            // Comment, and ExternalId is the login computed above rather than item.ExternalId.
            long id = conn.ExecuteScalar<long>(sql, new
            {
                Type          = (int) item.Type,
                item.ImportedByUserId,
                item.Jid,
                item.Email,
                item.IsConfirmed,
                item.MiddleName,
                item.FirstName,
                item.Json,
                item.Surname,
                FullName     = item.FullName ?? item.Login,
                item.BirthDate,
                item.ImageId,
                item.Login,
                Notes        = item.Comment,
                item.ArchivedDate,
                State        = (int)ActivityState.Active,
                item.UserId,
                ExternalId   = login,
                item.Id,
                PhoneNumber  = item.PhoneNumber.NormalizePhone(),
                item.AddressId,
                item.Address,
                item.Company,
                item.City,
                item.Department
            }, commandType: CommandType.Text);
            // Only new items take the returned id. On an insert skipped for a duplicate login,
            // that is the existing contact's id.
            if (item.Id == 0)
            {
                item.Id = id;
            }
        }
        return items;
    }

    /// <summary>
    /// Each request field that is set adds one condition, and all of them are joined with AND. The
    /// deleted filter is always added.
    /// </summary>
    public List<Contact> Search(ContactSearchRequest request)
    {
        var sql = SelectQuery;
        ArgumentNullException.ThrowIfNull(request, nameof(request));
        
        var whereParts = new List<string>();

        string query = request.Query;
        // These conditions test u."CustomerId" or u."Id", so contacts without a user never match
        // them.
        if (request.AllCustomerIds.FastAny())
        {
            var customerIds = string.Join(",", request.AllCustomerIds);
            string partSql = "(u.\"CustomerId\" IN (" + customerIds + "))";
            whereParts.Add(partSql);
        }

        // A contact matches if its user is in these customers, if its contact is a member of any
        // of the given groups, or if its user holds a user-type access right above Deleted on
        // these customers.
        if (request.CustomerIds.FastAny())
        {
            var customerIds = string.Join(",", request.CustomerIds);
            string cr = $"u.\"Id\" IN (SELECT DISTINCT uar.\"UserId\" FROM public.\"UserAccessRights\" AS  uar " +
                $" WHERE uar.\"EntityId\" IN ({customerIds}) AND uar.\"EntityType\"={(int)ContactAccessEntityType.User}" +
                $" AND  uar.\"Type\">{(int)AccessRightType.Deleted})";
            string groupFilter = string.Empty;
            if (request.GroupIds.FastAny())
            {
                var groupIds = string.Join(",", request.GroupIds);
                groupFilter = " OR c.\"Id\" IN (SELECT \"EntityId\" " +
                              " FROM public.\"GroupEntityRelations\" ger" +
                              " WHERE ger.\"GroupId\" IN(" + groupIds + ")) ";
            }

            string dt = $"(u.\"CustomerId\" IN ({customerIds}) {groupFilter} OR {cr})";

            // The ids widen the customer filter with OR only when IsConcut is true and Query is
            // not blank; otherwise they narrow it with AND. For example, Ids [5] with IsConcut
            // true and Query "ann" return contact 5 plus the customer's contacts.
            if (request.Ids.FastAny())
            {
                string or = " OR ";
                if (!request.IsConcut || string.IsNullOrWhiteSpace(request.Query))
                {
                    or = " AND ";
                }

                string filter = $"(c.\"Id\" IN ({string.Join(",", request.Ids)}) {or} {dt})";
                whereParts.Add(filter);
            }
            else
            {
                whereParts.Add(dt);
            }
        }
        else
        {
            // Without customer ids, Ids and GroupIds each add their own condition, so a contact
            // must satisfy both.
            if (request.Ids.FastAny())
            {
                whereParts.Add("c.\"Id\" IN (" + string.Join(",", request.Ids) + ")");
            }
            if (request.GroupIds.FastAny())
            {
                var groupIds = string.Join(",", request.GroupIds);
                string groupFilter = "c.\"Id\" IN (SELECT \"EntityId\" " +
                                     " FROM public.\"GroupEntityRelations\" ger" +
                                     " WHERE ger.\"GroupId\" IN(" + groupIds + "))";
                whereParts.Add(groupFilter);
            }
        }

        if (request.RoleIds.FastAny())
        {
            var roleFilter = string.Join(",", request.RoleIds);
            
            whereParts.Add("u.\"Id\" IN (SELECT rur.\"UserId\" FROM" +
                               " public.\"RoleUserRelations\" rur" +
                               " WHERE rur.\"RoleId\" IN(" + roleFilter + "))");
        }

        var p = new DynamicParameters();

        // Email and phone are collected apart from the other conditions and ORed together, so a
        // contact matching either one passes.
        var list = new List<string>();
        if (request.Timestamp.HasValue)
        {
            p.Add(":Timestamp", request.Timestamp.Value);
            whereParts.Add("c.\"Timestamp\">=:Timestamp");
        }

        if (!string.IsNullOrWhiteSpace(request.Email))
        {
            p.Add(":email", request.Email);
            list.Add("c.\"Email\"=:email");
        }

        if (!string.IsNullOrWhiteSpace(request.Phone))
        {
            p.Add(":phone", request.Phone);
            list.Add("c.\"PhoneNumber\"=:phone");
        }

        if (request.State.HasValue)
        {
            whereParts.Add("c.\"State\"=:state");
            p.Add(":state", (int)request.State.Value);
        }

        if (list.FastAny())
        {
            whereParts.Add("(" + string.Join(" OR ", list) + ")");
        }
        
        // With UseLike, a query under 4 characters is a case-insensitive prefix match, and a
        // longer one matches anywhere. For example, "ann" becomes "ann%" and "anna" becomes
        // "%anna%". Otherwise the query must equal one of five name or email columns exactly.
        if (!string.IsNullOrEmpty(query))
        {
            if (request.UseLike)
            {
                p.Add(":query", query.Length < 4 ? query + "%" : "%" + query + "%");
                whereParts.Add("(c.\"FullName\" ILIKE :query OR c.\"Email\" ILIKE :query)");
            }
            else
            {
                p.Add(":query", query ?? string.Empty);
                whereParts.Add("(c.\"MiddleName\" = :query OR c.\"Surname\" = :query " +
                                 "OR c.\"FirstName\" = :query OR c.\"FullName\" = :query OR c.\"Email\" = :query)");
            }
        }

        // Because of this condition, a request with State set to Deleted returns no rows.
        whereParts.Add("c.\"State\" <> :deleted");
        p.Add(":deleted", (int)ActivityState.Deleted);

        // ORDER BY is added only when SortOrderField is set, and a field outside the switch sorts
        // by FullName. The direction is the SortOrder enum name written into the SQL, or its
        // default value when unset.
        string sortOrderField = "c.\"FullName\"";
        var sortOrder = string.Empty;
        if (request.SortOrderField.HasValue)
        {
            switch (request.SortOrderField.Value)
            {
                case UserSortField.City:
                    sortOrderField = "c.\"City\"";
                    break;
                case UserSortField.Department:
                    sortOrderField = "c.\"Department\"";
                    break;
                case UserSortField.CompanyFullName:
                    sortOrderField = "c.\"Company\"";
                    break;
                case UserSortField.Email:
                    sortOrderField = "c.\"Email\"";
                    break;
                case UserSortField.LastName:
                    sortOrderField = "c.\"Surname\"";
                    break;
                case UserSortField.Login:
                    sortOrderField = "u.\"Login\"";
                    break;
                case UserSortField.Timestamp:
                    sortOrderField = "c.\"Timestamp\"";
                    break;
                default:
                    break;
            }
            SortMode direction = request.SortOrder.GetValueOrDefault();
            sortOrder = $"ORDER BY {sortOrderField} {direction}";
        }

        // A size of 0 or below becomes 20, and offset 0 adds no OFFSET. For example, size 0 with
        // offset 40 gives LIMIT(20) OFFSET 40.
        var offset = request.Offset;
        var size = request.Size;
        if (size <= 0)
        {
            size = 20;
        }

        string limitPart;
        if (offset == 0)
        {
            limitPart = $" LIMIT({size});";
        }
        else
        {
            limitPart = $" LIMIT({size}) OFFSET {offset};";
        }

        string newQuery = sql + " " + SqlHelper.GetWhere(whereParts, " AND ") +
                       " " + sortOrder + " " + limitPart;

        using var conn = GetConnection();
        return conn.Query<Contact>(newQuery, p, commandType: CommandType.Text).ToList();
    }

    /// <summary>
    /// The phone is compared exactly against both Login and PhoneNumber. With no ORDER BY, the
    /// first match of several is arbitrary.
    /// </summary>
    public Contact GetByPhone(string phone)
    {
        var p = new DynamicParameters();
        p.Add("phone", phone);
        p.Add("deleted", (int) ActivityState.Deleted);

        var sql = SelectQuery + " where (c.\"Login\"=:phone OR c.\"PhoneNumber\"=:phone) AND c.\"State\" <> :deleted LIMIT 1";

        using IDbConnection conn = GetConnection();
        return conn.QueryFirstOrDefault<Contact>(sql, p, commandType: CommandType.Text);
    }

    public Contact GetByJid(string jid)
    {
        var p = new DynamicParameters();
        p.Add("jid", jid);
        p.Add("deleted", (int)ActivityState.Deleted);

        var sql = SelectQuery + " where (c.\"Jid\"=:jid) AND c.\"State\" <> :deleted LIMIT 1";

        using IDbConnection conn = GetConnection();
        return conn.QueryFirstOrDefault<Contact>(sql, p, commandType: CommandType.Text);
    }

    /// <summary>
    /// The comparison is exact and case-sensitive. Save stores Email in lower case, but Login is
    /// kept as given.
    /// </summary>
    public Contact GetByEmail(string email)
    {
        var p = new DynamicParameters();
        p.Add(":email", email);
        p.Add(":deleted", (int)ActivityState.Deleted);

        var sql = SelectQuery + " where (c.\"Login\"=:email OR c.\"Email\"=:email) AND c.\"State\" <> :deleted LIMIT 1";

        using IDbConnection conn = GetConnection();
        return conn.QueryFirstOrDefault<Contact>(sql, p, commandType: CommandType.Text);
    }

    /// <summary>
    /// Moves users, recommendations, phones, e-mails, locations, geolocation and relations from
    /// deleteId to id, then removes the deleteId contact and copies its phone number and Jid, where
    /// set, onto id. Recommendations are dropped first where the same owner already has one for id, so the
    /// move creates no duplicates.
    /// </summary>
    public void Union(long id, long deleteId)
    {
        using IDbConnection conn = GetConnection();
        // Users are moved first. The CTE then deletes the old contact and passes its PhoneNumber
        // and Jid to the update. COALESCE keeps id's own values where the removed ones are null,
        // and when deleteId does not exist the subqueries are null and id is left unchanged.
        conn.Execute(
            "UPDATE public.\"Users\" SET \"ContactId\" = @id WHERE \"ContactId\" = @from ;" +
            "DELETE " +
            " FROM public.\"ChatUserRecommendations\" rec " +
            "  WHERE \"ContactId\"= @from AND " +
            "EXISTS(SELECT \"Id\" FROM public.\"ChatUserRecommendations\" r " +
            " WHERE r.\"ContactId\" = @id AND rec.\"OwnerId\" = r.\"OwnerId\");  " +
            "UPDATE public.\"ChatUserRecommendations\" SET \"ContactId\" = @id WHERE \"ContactId\" = @from;   " +
            "UPDATE public.\"ChatContactPhones\" SET \"ChatContactId\" = @id WHERE \"ChatContactId\" = @from;   " +
            "UPDATE public.\"ChatGeolocation\" SET \"ContactId\" = @id WHERE \"ContactId\" = @from;  " +
            "UPDATE public.\"ChatUserRelations\" SET \"ContactId\" = @id WHERE \"ContactId\" = @from; " +
            "UPDATE public.\"ChatContactEmails\" SET \"ChatContactId\" = @id WHERE \"ChatContactId\" = @from;  " +
            "UPDATE public.\"ChatContactLocations\" SET \"ContactId\" = @id WHERE \"ContactId\" = @from;  " +
            "WITH removed AS (  " +
            "DELETE FROM public.\"Contacts\" " +
            " WHERE \"Id\" = @from " +
            " RETURNING \"PhoneNumber\", \"Jid\") " +
            "   " +
            "UPDATE public.\"Contacts\" SET \"PhoneNumber\" = COALESCE((SELECT \"PhoneNumber\" FROM removed LIMIT 1), \"PhoneNumber\"),  " +
            " \"Jid\" = COALESCE((SELECT \"Jid\" FROM removed LIMIT 1), \"Jid\") " +
            " WHERE \"Id\" = @id ",
        new { id = id, from = deleteId}, commandType: CommandType.Text);
    }


    /// <summary>
    /// The 8 random bytes form a ulong of up to 20 digits, which is left-padded with zeros to
    /// exactly 20. For example, 42 becomes "00000000000000000042". A new number is drawn while
    /// ExistJid finds the value already used.
    /// </summary>
    public string GetNewJidNumber()
    {
        using var rnd = RandomNumberGenerator.Create();
        byte[] rand = new byte[8];
        string r;
        do
        {
            rnd.GetBytes(rand);
            ulong number = BitConverter.ToUInt64(rand, 0);
            r = number.ToString(CultureInfo.InvariantCulture).PadLeft(20, '0');
        }
        while (ExistJid(r));
        return r;
    }

    /// <summary>
    /// Deleted contacts are counted too, so their Jids are not handed out again.
    /// </summary>
    private bool ExistJid(string jid)
    {
        using IDbConnection conn = GetConnection();
        return conn.Query("SELECT \"Jid\" FROM public.\"Contacts\"  WHERE \"Jid\" = :Jid",
            new { Jid = jid }).Any();
    }

    #endregion
}
