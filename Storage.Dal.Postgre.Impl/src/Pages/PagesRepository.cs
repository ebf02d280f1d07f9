/*
 * Writes to a separate pages database that is reached by rewriting the storage server's connection
 * string. The constructor passes the pages connection name and the UpdateConnectionString callback
 * to the base class. UpdateEmail then sets a user's email in that database's users table.
 */
using System.Data;
using Dapper;
using Microsoft.Extensions.Configuration;
using Storage.Server.Dal;
using Storage.Server.Dal.Pages;
using System.Text.RegularExpressions;

namespace Storage.Dal.Postgre.Impl.Pages;

public sealed class PagesRepository : RepositoryBase, IPagesRepository
{
    public PagesRepository(IConnectionProvider connectionProvider)
        : base(
            connectionProvider,
            ConstsRepositories.PagesConnection,
            UpdateConnectionString)
    {
    }
    
    /// <summary>
    /// Copies the storage server connection string and changes its database. For example,
    /// "Host=h;Database=storage;Port=5432" becomes "Host=h;Database=pagesdb;Port=5432". A missing
    /// or blank string gives an empty string.
    /// </summary>
    private static string UpdateConnectionString(IConfiguration root)
    {
        var connectionString = root.GetConnectionString(ConstsRepositories.StorageServerConnection);
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return string.Empty;
        }

        return ReplaceRegex.Replace(connectionString, "Database=pagesdb");
    }
        
    /// <summary>
    /// Matches the key together with its value up to the next semicolon. Replace rewrites every
    /// match, and the match is case-sensitive.
    /// </summary>
    private static readonly Regex ReplaceRegex = new("Database=[^;]*");

    public void UpdateEmail(string email, long userId)
    {
        const string sql = "UPDATE public.users SET email = :email WHERE s_user_id = :userId";

        using IDbConnection connection = GetConnection();
        // The user id is turned into a string before it is bound as the s_user_id parameter.
        connection.Query(sql, new
        {
            email,
            userId = userId.ToString()
        }, commandType: CommandType.Text);
    }
}
