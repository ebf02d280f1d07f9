/*
 * Stores named search filters as JSON per user in ExternalLinkSearchFilters. Reads, updates and
 * deletes are filtered by user id as well as filter id. Save picks insert or update depending on
 * whether Id is zero.
 */
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using System.Data;

namespace Storage.Dal.Postgre.Impl.Files;

public sealed class ExternalLinkSearchFiltersRepository : RepositoryBase, IExternalLinkSearchFiltersRepository
{
    public ExternalLinkSearchFiltersRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    public List<ExternalLinkSearchFilterRecord> GetList(long userId)
    {
        using IDbConnection connection = GetConnection();
        // Newest first by Timestamp, which each update refreshes.
        const string sql =
            "SELECT \"Id\", \"UserId\", \"Name\", \"Json\" " +
            "FROM public.\"ExternalLinkSearchFilters\" " +
            "WHERE \"UserId\" = :userId " +
            "ORDER BY \"Timestamp\" DESC";
        return connection.Query<ExternalLinkSearchFilterRecord>(sql, new { userId }, commandType: CommandType.Text).ToList();
    }

    public long Save(ExternalLinkSearchFilterRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        // An Id of 0 inserts a row and returns the generated id; Timestamp is left to the table.
        if (record.Id == 0)
        {
            using IDbConnection connection = GetConnection();
            const string sql =
                "INSERT INTO public.\"ExternalLinkSearchFilters\" (\"UserId\", \"Name\", \"Json\") " +
                "VALUES (:userId, :name, :json) RETURNING \"Id\"";
            return connection.ExecuteScalar<long>(sql, new { record.UserId, record.Name, record.Json }, commandType: CommandType.Text);
        }

        using IDbConnection connection2 = GetConnection();
        // Setting Timestamp to UTC now moves the filter to the top of GetList. When the id belongs
        // to another user, no row changes, yet record.Id is still returned.
        const string sql2 =
            "UPDATE public.\"ExternalLinkSearchFilters\" " +
            "SET \"Name\" = :name, \"Json\" = :json, \"Timestamp\" = timezone('utc', now()) " +
            "WHERE \"Id\" = :id AND \"UserId\" = :userId";
        connection2.Execute(sql2, new { record.Id, record.UserId, record.Name, record.Json }, commandType: CommandType.Text);
        return record.Id;
    }

    public void Delete(long id, long userId)
    {
        using IDbConnection connection = GetConnection();
        // Affects nothing, without an error, when the id and user do not match.
        const string sql =
            "DELETE FROM public.\"ExternalLinkSearchFilters\" " +
            "WHERE \"Id\" = :id AND \"UserId\" = :userId";
        connection.Execute(sql, new { id, userId }, commandType: CommandType.Text);
    }
}
