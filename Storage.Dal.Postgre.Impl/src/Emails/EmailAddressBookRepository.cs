/*
 * Keeps each owner's e-mail address book in PostgreSQL through Dapper, opening and disposing a
 * fresh connection per call. Save writes one row per distinct hash and writes the resulting Id
 * back onto each item; Get reads an owner's rows, optionally filtered by address pattern; Delete
 * removes listed rows belonging to one owner.
 */
using System.Data;
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;

namespace Storage.Dal.Postgre.Impl.Emails;

public sealed class EmailAddressBookRepository:RepositoryBase, IEmailAddressBookRepository
{
    public EmailAddressBookRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    public void Save(List<EmailAddressBook> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        using (var connection = GetConnection())
        {
            // The existence check looks at Hash alone, so for a hash already stored the returned
            // Id is the lowest Id with that Hash.
            var insertSql =
                @" INSERT INTO public.""EmailAddressBook""
                    (""Address"",""Hash"",""OwnerId"")
                    SELECT :Address,:Hash,:OwnerId 
                    WHERE NOT EXISTS(SELECT ""Id"" FROM public.""EmailAddressBook"" AS c
                        WHERE c.""Hash""=:hash);
                    SELECT ""Id"" FROM public.""EmailAddressBook"" WHERE ""Hash""=:hash ORDER BY ""Id"" LIMIT 1;";
            
            foreach (var i in items)
            {
                // Items with no address get no hash and keep their current Id.
                if (string.IsNullOrEmpty(i.Address))
                    continue;
                
                // The hash must be set before the query because the query binds it as the :hash
                // parameter.
                i.Hash = i.CalcHash();
                // When the hash already exists, the insert is skipped and the trailing SELECT
                // gives the existing row's Id.
                i.Id = connection.ExecuteScalar<long>(insertSql ,new {hash=i.Hash,i.Address,i.Id,i.OwnerId},commandType:CommandType.Text);
            }
        }
    }

    public List<EmailAddressBook> Get(long ownerId, string? like)
    {
        var parameters=new DynamicParameters();
        parameters.Add(":ownerId",ownerId);
        // The owner condition is always in the list, so every query is limited to one owner.
        List<string> where = ["\"OwnerId\" = :ownerId"];

        // The pattern is bound as given, so the caller supplies its own wildcards, e.g. "%mail%";
        // ILIKE ignores case.
        if (!string.IsNullOrEmpty(like))
        {
            where.Add("\"Address\" ILIKE :like");
            parameters.Add(":like",like);
        }

        var sql = $@"SELECT ""Id"",""Address"",""Hash"",""OwnerId"" FROM public.""EmailAddressBook"" {SqlHelper.GetWhere(where," AND ")}";

        using (var connection = GetConnection())
        {
            return connection
                .Query<EmailAddressBook>(sql, parameters,commandType:CommandType.Text)
                .ToList();
        }
    }

    public void Delete(ICollection<long> ids, long userId)
    {
        // A null or empty collection returns early, so no connection is opened and no empty "IN
        // ()" list is built.
        if (ids == null)
            return;
        
        if(ids.Count==0)
            return;
        
        // Ids are written inline, e.g. [3,7] gives IN (3,7); the OwnerId condition leaves other
        // owners' rows untouched.
        var sql = $@"DELETE FROM  public.""EmailAddressBook"" WHERE ""OwnerId""=:userId AND ""Id"" IN ({String.Join<long>(",",ids)});";

        using (var connection = GetConnection())
        {
            connection.Execute(sql, new { userId },commandType:CommandType.Text);
        }        
    }
}
