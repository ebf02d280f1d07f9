/*
 * Stores avatar files and their links to entities in PostgreSQL. Each avatar row goes into
 * ChatAvatars, and rows in ChatAvatarRelations tie it to an entity id under an integer type. The
 * read methods join the two tables and return AvatarEntity objects, mapping the relation's
 * EntityId into ContactId. Where a single result is wanted, the highest avatar Id wins. Every
 * method opens its own connection through GetConnection and disposes it before returning.
 */
using Dapper;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Dal.Avatars;
using AvatarType = Storage.Server.Contracts.Chat.V2.Users.AvatarType;
using AvatarEntity = Storage.Server.Contracts.V2.Users.AvatarEntity;

namespace Storage.Dal.Postgre.Impl.Avatars;

public class AvatarsRepository : RepositoryBase, IAvatarsRepository
{
    /// <summary>
    /// Passes the StorageServerConnection name to the base class, so every GetConnection call in
    /// this class uses that connection.
    /// </summary>
    public AvatarsRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, Server.Dal.ConstsRepositories.StorageServerConnection)
    {
    }
    
    public long Add(AvatarsData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // The column list and the placeholder list must stay in the same order, because VALUES
        // binds by position. The nameof placeholders follow renames of AvatarsData properties, and
        // the anonymous object below must keep members with matching names.
        const string collumns = "\"FileName\",\"ExternalId\",\"MimeType\",\"FileSize\",\"Created\",\"Json\"";
        const string parameters = $":{nameof(AvatarsData.FileName)}, :{nameof(AvatarsData.ExternalId)}, :{nameof(AvatarsData.MimeType)}, " +
                                  $":{nameof(AvatarsData.FileSize)}, :Created, :{nameof(AvatarsData.Json)}";
        // RETURNING "Id" makes the insert yield the generated key, which ExecuteScalar<long>
        // returns to the caller.
        var query = $"INSERT INTO public.\"ChatAvatars\"({collumns})" +
                    $"VALUES ({parameters}) RETURNING \"Id\"; ";

        using var c = GetConnection();
        return c.ExecuteScalar<long>(query, new
        {
            data.EntityId,
            Type = (int)data.Type,
            data.FileName,
            data.ExternalId,
            data.MimeType,
            data.FileSize,
            Created = DateTime.UtcNow,
            data.Json
        }, commandType: System.Data.CommandType.Text);
    }

    /// <summary>
    /// Links an existing avatar to an entity and returns the new relation row's Id. The enum Type
    /// is cast to int because the column is stored as a number.
    /// </summary>
    public long AddRelation(AvatarsDataRelation data)
    {
        ArgumentNullException.ThrowIfNull(data);

        var query = "INSERT INTO public.\"ChatAvatarRelations\" " +
                    "(\"AvatarId\",\"EntityId\",\"Type\") VALUES(" +
                    ":AvatarId, :EntityId, :Type)" +
                    " RETURNING \"Id\";";

        using var c = GetConnection();
        return c.ExecuteScalar<long>(query, new
        {
            data.EntityId,
            Type = (int)data.Type,
            data.AvatarId
        }, commandType: System.Data.CommandType.Text);

    }

    /// <summary>
    /// Looks the avatar up by its own Id. Because of the inner join, an avatar with no relation row
    /// yields null instead of a result.
    /// </summary>
    public AvatarEntity Get(long id)
    {
        using var c = GetConnection();
        const string query =
            "SELECT  ca.\"Id\", ca.\"MimeType\", ca.\"FileName\", ca.\"Json\"," +
            "car.\"EntityId\" as \"ContactId\", ca.\"FileSize\" " +
            "FROM public.\"ChatAvatars\" ca " +
            " INNER JOIN public.\"ChatAvatarRelations\" car   " +
            " ON car.\"AvatarId\"=ca.\"Id\"" +
            " WHERE ca.\"Id\" = :Id  " +
            "ORDER BY ca.\"Id\" DESC LIMIT(1)";

        return c.QueryFirstOrDefault<AvatarEntity>(query, new { Id = id });
    }
    
    /// <summary>
    /// Resolves a Users Id to that user's ContactId through a subquery. It then returns the newest
    /// avatar, meaning the one with the highest avatar Id, whose relation type is 0 for that
    /// contact, or null if there is none.
    /// </summary>
    public AvatarEntity GetByUser(long id)
    {
        var query = "SELECT  ca.\"Id\", ca.\"MimeType\", ca.\"FileName\", ca.\"Json\",car.\"EntityId\" as \"ContactId\", ca.\"FileSize\" " +
                    " FROM public.\"ChatAvatars\" AS ca " +
                    "  INNER JOIN public.\"ChatAvatarRelations\" car   " +
                    " ON car.\"AvatarId\"=ca.\"Id\"  " +
                    "WHERE car.\"EntityId\" IN" +
                    "(SELECT cu.\"ContactId\" FROM \"Users\" cu " +
                    " where cu.\"Id\"=:Id) and car.\"Type\"=:type" +
                    "   ORDER BY ca.\"Id\" DESC LIMIT (1)";

        using var c = GetConnection();
        return c.QueryFirstOrDefault<AvatarEntity>(query, new { Id = id, type = 0 }, commandType: System.Data.CommandType.Text);
    }

    /// <summary>
    /// Works like GetEntity with the relation type fixed at 0. Query followed by FirstOrDefault
    /// gives the same result as QueryFirstOrDefault.
    /// </summary>
    public AvatarEntity GetByContact(long id)
    {
        const string query = "SELECT  ca.\"Id\", ca.\"MimeType\", ca.\"FileName\", ca.\"Json\"," +
                             "car.\"EntityId\" as \"ContactId\", ca.\"FileSize\" " +
                             " FROM public.\"ChatAvatars\" AS ca " +
                             "  INNER JOIN public.\"ChatAvatarRelations\" AS car   " +
                             " ON car.\"AvatarId\"=ca.\"Id\"" +
                             " WHERE car.\"EntityId\"  = :Id  and car.\"Type\"= :Type" +
                             " ORDER BY  ca.\"Id\" DESC LIMIT(1)";

        using var c = GetConnection();
        return c.Query<AvatarEntity>(query, new { Id = id, Type = 0 }, commandType: System.Data.CommandType.Text).FirstOrDefault();
    }

    /// <summary>
    /// Returns the newest avatar for one entity and relation type. ORDER BY Id DESC with LIMIT 1
    /// picks the highest avatar Id, or null if nothing matches.
    /// </summary>
    public AvatarEntity GetEntity(long id, AvatarType avatarType)
    {
        const string query = "SELECT ca.\"Id\", ca.\"MimeType\", ca.\"FileName\", ca.\"Json\"," +
                             "car.\"EntityId\" as \"ContactId\", ca.\"FileSize\" " +
                             "  FROM public.\"ChatAvatars\"  ca " +
                             "  INNER JOIN public.\"ChatAvatarRelations\"  car   " +
                             " ON car.\"AvatarId\"=ca.\"Id\"" +
                             " WHERE car.\"EntityId\"  = :Id  and car.\"Type\"= :Type" +
                             " ORDER BY ca.\"Id\" DESC LIMIT(1)";

        using var c = GetConnection();
        return c.Query<AvatarEntity>(query, new { Id = id, Type = (int)avatarType }, commandType: System.Data.CommandType.Text).FirstOrDefault();
    }


    /// <summary>
    /// Returns every avatar of the given type for the entity, newest first, with no limit.
    /// </summary>
    public IEnumerable<AvatarEntity> GetEntities(long id, AvatarType avatarType)
    {
        const string query = "SELECT ca.\"Id\", ca.\"MimeType\", ca.\"FileName\", ca.\"Json\"," +
                             "car.\"EntityId\" as \"ContactId\", ca.\"FileSize\" " +
                             "  FROM public.\"ChatAvatars\"  ca " +
                             "  INNER JOIN public.\"ChatAvatarRelations\" car   " +
                             " ON car.\"AvatarId\"=ca.\"Id\"" +
                             " WHERE car.\"EntityId\"  = :Id  and car.\"Type\" = :Type ORDER BY ca.\"Id\" DESC ";

        using var c = GetConnection();
        return c.Query<AvatarEntity>(query, new { Id = id, Type = (int)avatarType }, commandType: System.Data.CommandType.Text);
    }

    /// <summary>
    /// Builds the IN list from the distinct ids, so for example 5, 5, 7 becomes "5,7". Only
    /// relations of type 0 are matched, and the result has no ordering.
    /// </summary>
    public IEnumerable<AvatarEntity> GetByContact(IEnumerable<long> ids)
    {
        var readyIds = string.Join(",", ids.Distinct());
        const string query = "SELECT ca.\"Id\", ca.\"MimeType\", ca.\"FileName\", ca.\"Json\"," +
                             "car.\"EntityId\" as \"ContactId\", ca.\"FileSize\" " +
                             " FROM public.\"ChatAvatars\"  AS ca " +
                             "  INNER JOIN public.\"ChatAvatarRelations\" AS car   " +
                             " ON car.\"AvatarId\"=ca.\"Id\"" +
                             " WHERE car.\"EntityId\" IN ({0}) and car.\"Type\" = :Type";
        
        using (var c = GetConnection())
        {
            // The id list is placed into the {0} slot by string.Format, while the relation type
            // goes in as a bound parameter.
            return c.Query<AvatarEntity>(string.Format(query, readyIds), new { Type = 0 }, commandType: System.Data.CommandType.Text);
        }
    }
    
    /// <summary>
    /// Matches the avatar's ExternalId and returns the first joined row found, or null if none
    /// matches.
    /// </summary>
    public AvatarEntity GetByExternalId(string externalId)
    {
        using (var c = GetConnection())
        {
            return c.Query<AvatarEntity>("SELECT  ca.\"Id\", ca.\"MimeType\", ca.\"FileName\", ca.\"Json\"," +
                                           "car.\"EntityId\" as \"ContactId\", ca.\"FileSize\" " +
                                                                     " FROM public.\"ChatAvatars\" AS ca " +
                                                                     "  INNER JOIN public.\"ChatAvatarRelations\" AS car   " +
                                                                     " ON car.\"AvatarId\"=ca.\"Id\"" +
                                        "WHERE \"ExternalId\" = :ExternalId LIMIT 1", new { ExternalId = externalId }).FirstOrDefault();

        }
    }

    /// <summary>
    /// Unlike GetByContact, this joins the ids as given without removing duplicates, so 5, 5, 7
    /// becomes "5,5,7". The query orders the rows newest avatar first.
    /// </summary>
    public IEnumerable<AvatarEntity> GetEntities(IEnumerable<long> ids, AvatarType avatarType)
    {
        using (var c = GetConnection())
        {
            string query = "SELECT ca.\"Id\", ca.\"MimeType\", ca.\"FileName\", ca.\"Json\"," +
                           "car.\"EntityId\" as \"ContactId\", ca.\"FileSize\" " +
                           "  FROM public.\"ChatAvatars\"  ca " +
                           "  INNER JOIN public.\"ChatAvatarRelations\"  car   " +
                           " ON car.\"AvatarId\"=ca.\"Id\"" +
                           " WHERE car.\"EntityId\"  IN (" + string.Join(",", ids) + ") " +
                           " and car.\"Type\"= :Type ORDER BY ca.\"Id\" DESC";

            return c.Query<AvatarEntity>(query, new { Type = (int)avatarType });
        }
    }

    /// <summary>
    /// Removes every relation of the given type for the entity, where data.Id is taken as the
    /// entity id. The avatar rows themselves stay in ChatAvatars, and DeleteAvatars removes those
    /// separately.
    /// </summary>
    public void DeleteRelation(PersistAvatarEntity data)
    {
        ArgumentNullException.ThrowIfNull(data);

        var query = $"DELETE FROM public.\"ChatAvatarRelations\" WHERE \"Type\" = :type AND \"EntityId\" = :entityId";
        using (var c = GetConnection())
        {
            c.Execute(query, new { type = data.Type, entityId = data.Id });
        }
    }
    
    /// <summary>
    /// Deletes ChatAvatars rows whose Id is in the joined list. Relation rows are not touched by
    /// this query.
    /// </summary>
    public void DeleteAvatars(IEnumerable<long> ids)
    {
        var query = $"DELETE FROM public.\"ChatAvatars\" WHERE \"Id\" IN ({string.Join(",", ids)})";
        using var connection = GetConnection();
        connection.Execute(query, commandType: System.Data.CommandType.Text);
    }
}
